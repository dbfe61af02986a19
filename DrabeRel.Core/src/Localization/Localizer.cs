using System.Globalization;
using System.Text.Json;

namespace DrabeRel.Core.Localization;

/// <summary>
/// Plain key -> text lookup over <c>&lt;lang&gt;.json</c> files, with a fallback rule:
/// the active language, then en-US, then (for messages) the caller's fallback text. A missing
/// translation never breaks anything.
/// </summary>
public sealed class Localizer
{
    public const string FallbackLanguage = "en-US";

    /// <summary>The languages that can be loaded.</summary>
    public static readonly IReadOnlyList<string> SupportedLanguages = ["en-US", "pt-PT"];

    /// <summary>
    /// The process-wide localizer for the app itself. Empty defaults until the UI calls
    /// <see cref="LoadFromDirectory"/>, so nothing breaks before content is found.
    /// </summary>
    public static Localizer Current { get; set; } = new(new(), FallbackLanguage);

    private readonly Dictionary<string, Dictionary<string, string>> _tables;

    public Localizer(Dictionary<string, Dictionary<string, string>> tables, string language)
    {
        // The copy makes language lookup case-insensitive whatever comparer the caller's
        // dictionary used, so "pt-pt" finds the "pt-PT" table.
        _tables = new Dictionary<string, Dictionary<string, string>>(tables, StringComparer.OrdinalIgnoreCase);
        // An unsupported or unknown language becomes en-US here, so Language is always one of
        // SupportedLanguages.
        Language = Normalize(language);
    }

    /// <summary>The language actually in use (after normalisation/fallback).</summary>
    public string Language { get; }

    /// <summary>Load every language table found in <paramref name="directory"/>.</summary>
    public static Localizer LoadFromDirectory(string directory, string language)
    {
        var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // Only languages in SupportedLanguages are read; other json files in the folder are
        // ignored, and a missing file just leaves that language without a table.
        foreach (var lang in SupportedLanguages)
        {
            var file = Path.Combine(directory, lang + ".json");
            if (!File.Exists(file))
            {
                continue;
            }

            // A file holding JSON null yields an empty table rather than a null entry.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                         ?? new Dictionary<string, string>();
            // Keys inside a table stay case-sensitive (ordinal), unlike the language names.
            tables[lang] = new Dictionary<string, string>(parsed, StringComparer.Ordinal);
        }

        return new Localizer(tables, language);
    }

    /// <summary>True if <paramref name="key"/> resolves in the active language or the fallback.</summary>
    public bool Has(string key)
        => key is not null && (Lookup(Language, key) is not null || Lookup(FallbackLanguage, key) is not null);

    /// <summary>Translate <paramref name="key"/>; falls back to en-US, then to the key itself.
    /// Formats <paramref name="args"/> into the text ({0}, {1}, ...).</summary>
    public string Translate(string key, params object[] args)
    {
        var text = Lookup(Language, key) ?? Lookup(FallbackLanguage, key);
        if (text is null)
        {
            // Returning the key makes a missing translation visible in the UI instead of failing.
            return key;
        }

        // With no args the text is returned unformatted, so literal braces in it are kept as
        // written.
        if (args.Length == 0)
        {
            return text;
        }

        try
        {
            return string.Format(CultureInfo.CurrentCulture, text, args);
        }
        catch (FormatException)
        {
            return text; // a malformed translation must not break the caller
        }
    }

    /// <summary>
    /// Resolve an action message: translate <paramref name="key"/> with <paramref name="args"/>,
    /// then <paramref name="fallbackText"/>, then the key.
    /// </summary>
    public string Message(string key, IReadOnlyList<string> args, string? fallbackText)
    {
        if (Has(key))
        {
            // The string args are boxed to objects to reach the params overload; a null list
            // counts as no args.
            return Translate(key, args is null ? Array.Empty<string>() : args.Cast<object>().ToArray());
        }

        // A blank fallback is treated as absent; with no key either the result is an empty string.
        return !string.IsNullOrWhiteSpace(fallbackText) ? fallbackText : (key ?? string.Empty);
    }

    /// <summary>All keys loaded for <paramref name="language"/>.</summary>
    public IReadOnlyCollection<string> KeysFor(string language)
        => _tables.TryGetValue(language, out var table) ? table.Keys : Array.Empty<string>();

    private string? Lookup(string language, string key)
        => _tables.TryGetValue(language, out var table) && table.TryGetValue(key, out var text) ? text : null;

    /// <summary>Pick the first-run default from the OS UI culture (pt-* -> pt-PT, else en-US).</summary>
    public static string DetectLanguage(CultureInfo uiCulture)
        => uiCulture.Name.StartsWith("pt", StringComparison.OrdinalIgnoreCase)
            ? "pt-PT"
            : FallbackLanguage;

    /// <summary>Case-insensitive match against the supported list, else en-US.</summary>
    public static string Normalize(string language)
        => SupportedLanguages.FirstOrDefault(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase))
           ?? FallbackLanguage;
}
