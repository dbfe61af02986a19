using System.Net.Http.Json;
using System.Text.Json;

namespace DrabeRel.Core.Updates;

/// <summary>A released version: its page, the single-file exe's address and its SHA-256.</summary>
public sealed record UpdateInfo(Version Version, string Page, string Url, string? Sha256);

/// <summary>Reads the update manifest from the address in <see cref="FeedVariable"/>.</summary>
public static class UpdateChecker
{
    /// <summary>Environment variable holding the manifest's address.</summary>
    public const string FeedVariable = "DRABEREL_UPDATE_FEED";

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private sealed record Manifest(string? Version, string? Page, string? Url, string? Sha256);

    /// <summary>The update when the manifest names a version newer than <paramref name="current"/>, otherwise null.</summary>
    public static async Task<UpdateInfo?> CheckAsync(HttpClient http, Version current)
    {
        var feed = Environment.GetEnvironmentVariable(FeedVariable);
        if (string.IsNullOrWhiteSpace(feed))
        {
            throw new InvalidOperationException($"{FeedVariable} is not set.");
        }

        using var response = await http.GetAsync(feed);
        response.EnsureSuccessStatusCode();
        var manifest = await response.Content.ReadFromJsonAsync<Manifest>(Options)
            ?? throw new InvalidDataException("Empty update manifest.");
        if (!TryParseVersion(manifest.Version, out var version) || string.IsNullOrWhiteSpace(manifest.Url))
        {
            throw new InvalidDataException("Update manifest without a version or url.");
        }

        return version > new Version(current.Major, current.Minor, Math.Max(current.Build, 0))
            ? new UpdateInfo(version, manifest.Page ?? string.Empty, manifest.Url, manifest.Sha256)
            : null;
    }

    /// <summary>Reads "1.2.3", "v1.2.3", "1.2.3.0" or "1.2.3+commit" as 1.2.3 (major.minor.build).</summary>
    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        var core = text?.Trim().TrimStart('v', 'V').Split('+')[0];
        if (!Version.TryParse(core, out var parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }
}
