namespace DrabeRel.Core.Tests;

/// <summary>Where the repository, its shipped content and PowerShell 7 are.</summary>
internal static class TestPaths
{
    public static string Root { get; } = FindRoot();

    public static string AppSource => Path.Combine(Root, "DrabeRel.App", "src");

    public static string Content => Path.Combine(Root, "DrabeRel.App", "content");

    public static string Scripts => Path.Combine(Content, "scripts");

    /// <summary>pwsh from .ci/run's .tools folder, else the one on PATH.</summary>
    public static string PowerShell
    {
        get
        {
            var local = Path.Combine(Root, ".tools", OperatingSystem.IsWindows() ? "pwsh.exe" : "pwsh");
            return File.Exists(local) ? local : "pwsh";
        }
    }

    /// <summary>The files under <paramref name="folder"/> that match <paramref name="pattern"/>, build output (obj) left out.</summary>
    public static IEnumerable<string> SourceFiles(string folder, string pattern) =>
        Directory.GetFiles(folder, pattern, SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"));

    /// <summary>A new empty folder under the temp folder.</summary>
    public static string NewTempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "drabe-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "DrabeRel.slnx")))
        {
            dir = dir.Parent;
        }
        return dir?.FullName ?? throw new DirectoryNotFoundException("DrabeRel.slnx not found above the test folder.");
    }
}
