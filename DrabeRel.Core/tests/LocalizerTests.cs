/*
 * Tests Localizer against an in-memory table of two languages. English holds every key and
 * Portuguese only one, so lookups show the fallback order. The tests also cover argument
 * formatting, the Message fallback chain and how language names are normalized.
 */
using System.Globalization;
using DrabeRel.Core.Localization;

namespace DrabeRel.Core.Tests;

public class LocalizerTests
{
    private static Localizer Make(string language) => new(new()
    {
        ["en-US"] = new() { ["a"] = "English A", ["b"] = "Only English", ["n"] = "{0} of {1}", ["bad"] = "{0} and {" },
        ["pt-PT"] = new() { ["a"] = "A em português" },
    }, language);

    [Fact]
    public void Lookup_tries_the_language_then_english_then_the_key()
    {
        // The lowercase region is deliberate, because the constructor normalizes it to pt-PT.
        var pt = Make("pt-pt");

        Assert.Equal("pt-PT", pt.Language);
        Assert.Equal("A em português", pt.Translate("a"));
        // b has no Portuguese text, so the English text is used, and a key found in neither table
        // comes back as itself.
        Assert.Equal("Only English", pt.Translate("b"));
        Assert.Equal("missing.key", pt.Translate("missing.key"));
        Assert.False(pt.Has("missing.key"));
    }

    [Fact]
    public void Args_are_formatted_and_a_malformed_text_comes_back_as_written()
    {
        var en = Make("en-US");

        Assert.Equal("3 of 7", en.Translate("n", 3, 7));
        // The text has an unclosed brace, so formatting fails and the raw text is returned
        // unchanged.
        Assert.Equal("{0} and {", en.Translate("bad", 1));
    }

    [Fact]
    public void Message_uses_the_key_then_the_given_text_then_the_key()
    {
        var en = Make("en-US");

        Assert.Equal("1 of 2", en.Message("n", ["1", "2"], "fallback"));
        Assert.Equal("fallback", en.Message("script.own", [], "fallback"));
        // A fallback that is only whitespace counts as empty, so the key itself is returned.
        Assert.Equal("script.own", en.Message("script.own", [], "  "));
    }

    [Fact]
    public void Languages_normalize_to_the_supported_ones()
    {
        Assert.Equal("pt-PT", Localizer.Normalize("PT-pt"));
        Assert.Equal("en-US", Localizer.Normalize("fr-FR"));
        Assert.Equal("en-US", Make("de-DE").Language);
        // pt-BR maps to pt-PT, the only Portuguese table, and unsupported cultures get en-US.
        Assert.Equal("pt-PT", Localizer.DetectLanguage(new CultureInfo("pt-BR")));
        Assert.Equal("en-US", Localizer.DetectLanguage(new CultureInfo("fr-FR")));
    }
}
