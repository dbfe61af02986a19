namespace DrabeRel.Core.Models;

/// <summary>A catalog string displayed in multiple languages, keyed by BCP-47 code (e.g. "en-US").</summary>
public sealed class LocalizedText : Dictionary<string, string>
{
    /// <summary>
    /// Language codes match ignoring case, so "en-us" finds "en-US".
    /// </summary>
    public LocalizedText() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>
    /// Fallback order: the requested language, then en-US, then the first non-blank value in
    /// dictionary order. Blank entries count as missing, and an empty string is returned only when
    /// no entry has text.
    /// </summary>
    public string Get(string language)
    {
        if (TryGetValue(language, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (TryGetValue("en-US", out value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return this.Values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
    }
}
