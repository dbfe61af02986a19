using System.Reflection;

namespace DrabeRel.Core.Content;

/// <summary>
/// Locates the content the app runs on: the side of the exe (dev mode and portable use)
/// or extracted from the assembly's embedded resources.
/// </summary>
public static class ContentProvider
{
    /// <summary>Where the bundled files live inside the assembly.</summary>
    public const string ResourcePrefix = "tmwcontent/";

    /// <summary>
    /// The content root to use. Preference order: a <c>content\catalog</c> folder
    /// beside the exe (dev/portable) unless it fails the secure-folder check
    /// (<paramref name="localIgnored"/> reports that case so the caller can say
    /// something useful); otherwise <c>tmwcontent/</c> embedded in
    /// <paramref name="resourceAssembly"/> extracted under <paramref name="secureRoot"/>
    /// (or under <c>content\&lt;version&gt;</c> in the data directory
    /// when there is no secure root).
    /// </summary>
    public static string Resolve(
        string exeDirectory,
        Assembly resourceAssembly,
        string dataDirectory,
        string version,
        string? secureRoot,
        out bool localIgnored)
    {
        localIgnored = false;
        var local = Path.Combine(exeDirectory, "content");
        if (Directory.Exists(Path.Combine(local, "catalog")))
        {
            // With no secure root the local folder is used without any check; with one it must
            // pass a recursive ACL scan on Windows.
            if (secureRoot is null || (OperatingSystem.IsWindows() && SecureFolder.FindProblem(local, recursive: true) is null))
            {
                return local;
            }

            // Falls through to extraction, and the caller is told the local folder was rejected.
            localIgnored = true;
        }

        string target;
        if (secureRoot is null)
        {
            // Dev fallback: overwritten every run.
            target = Path.Combine(dataDirectory, "content", version);
        }
        else
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException();
            }

            // Runs before extraction, so content is only written under a root that has passed the
            // admin-only check.
            SecureFolder.EnsureAdminOnly(secureRoot);
            // One folder per version keeps versions apart; extraction still overwrites it on every
            // run.
            target = Path.Combine(secureRoot, "content", version); // pinned per version
        }

        Extract(resourceAssembly, target);
        return target;
    }

    /// <summary>
    /// Writes every <c>tmwcontent/…</c> resource under <paramref name="targetDirectory"/>,
    /// recreating the folder layout. Idempotent: existing files are overwritten.
    /// </summary>
    public static void Extract(Assembly assembly, string targetDirectory)
    {
        var root = Path.GetFullPath(targetDirectory);
        // The trailing separator stops a sibling such as "root2" from passing the prefix test for
        // "root".
        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;

        foreach (var resource in assembly.GetManifestResourceNames())
        {
            // Backslashes are normalised first so resource names with either separator match the
            // prefix.
            var name = resource.Replace('\\', '/');
            if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var relative = name[ResourcePrefix.Length..].Replace('/', Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(root, relative));
            // Resources whose name resolves outside the root, e.g. through "..", are skipped.
            if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            {
                continue; // never write outside the target
            }

            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream is null)
            {
                continue;
            }

            // File.Create truncates any existing file, which makes repeated extraction overwrite.
            using var file = File.Create(full);
            stream.CopyTo(file);
        }
    }

    /// <summary>
    /// The data directory: a <c>data</c> folder beside the exe when it exists (portable use),
    /// otherwise <c>DrabeRel</c> under the local application data folder.
    /// </summary>
    public static string ResolveDataDirectory(string exeDirectory)
    {
        var portable = Path.Combine(exeDirectory, "data");
        // The mere presence of the data folder switches to portable mode; it is never created
        // here.
        if (Directory.Exists(portable))
        {
            return portable;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrabeRel");
    }
}
