using System.Collections.Generic;
using DrabeRel.Core.Localization;
using DrabeRel.Core.Models;

namespace DrabeRel.App.Services;

/// <summary>Localization shortcuts used by XAML bindings and code-behind.</summary>
public static class L
{
    /// <summary>Active language, for bindings that depend on the selection.</summary>
    public static string Lang => Localizer.Current.Language;

    /// <summary>UI string by key.</summary>
    public static string T(string key, params object[] args) => Localizer.Current.Translate(key, args);

    /// <summary>Localized catalog text for the active language.</summary>
    public static string Get(LocalizedText? text) => text?.Get(Lang) ?? string.Empty;

    /// <summary>Message produced by the script: its key when translated, otherwise the written text.</summary>
    public static string Msg(string key, IReadOnlyList<string> args, string? text) =>
        Localizer.Current.Message(key, args, text);
}
