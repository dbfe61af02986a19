using System.Text.Json.Serialization;

namespace DrabeRel.Core.Models;

public sealed class AppCatalog
{
    public int SchemaVersion { get; set; } = 1;
    public List<AppCategory> Categories { get; set; } = [];
    public List<AppEntry> Apps { get; set; } = [];
}

public sealed class AppCategory
{
    public string Id { get; set; } = string.Empty;
    public LocalizedText Name { get; set; } = [];
}

/// <summary>
/// Application entry: installed through an automated source (a script, winget, Chocolatey,
/// or a verified direct download). <see cref="Recommended"/> marks the default selection.
/// </summary>
public sealed class AppEntry
{
    /// <summary>
    /// Identifier of the app entry; Category refers to an AppCategory.Id.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public LocalizedText Name { get; set; } = [];
    public LocalizedText Description { get; set; } = [];
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Package id for winget. WingetSource selects which repository it is looked up in.
    /// </summary>
    public string? Winget { get; set; }

    /// <summary>"winget" (default repo) or "msstore" (Microsoft Store). Null means "winget".</summary>
    public string? WingetSource { get; set; }

    /// <summary>Optional Chocolatey package id.</summary>
    public string? Choco { get; set; }

    /// <summary>Optional verified direct download for tools that ship outside package managers.</summary>
    public DirectDownload? Direct { get; set; }

    /// <summary>
    /// When Script is set, these are passed to it as parameters.
    /// </summary>
    public Dictionary<string, string> Args { get; set; } = [];

    /// <summary>
    /// Path to a PowerShell file relative to the scripts folder. When set, the engine
    /// runs this installer script (with its `Args` as parameters) instead of a package-manager install.
    /// </summary>
    public string? Script { get; set; }

    public bool RequiresAdmin { get; set; }
    public bool Recommended { get; set; }

    /// <summary>
    /// Computed and excluded from JSON so it is never read from or written to the catalog file. An
    /// entry is installable if any one source is set, and whitespace-only strings count as unset.
    /// </summary>
    [JsonIgnore]
    public bool HasSource => !string.IsNullOrWhiteSpace(Script) || !string.IsNullOrWhiteSpace(Winget) || !string.IsNullOrWhiteSpace(Choco) || Direct is not null;
}

public sealed class DirectDownload
{
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Expected SHA-256 of the downloaded file, used to verify it. SilentArgs are the installer's
    /// unattended-mode arguments, if any.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
    public string? SilentArgs { get; set; }
}
