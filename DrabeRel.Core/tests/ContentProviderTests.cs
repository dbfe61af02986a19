/*
 * Checks how content embedded in this test assembly is written to disk and how the app picks its
 * content and data folders. Extract is driven with the test assembly itself, whose embedded files
 * the tests expect to read back as "embedded\n". Resolve is asked first with no local content
 * folder and then with one beside the exe. ResolveDataDirectory is asked with and without a data
 * folder beside the exe. Each test works in fresh temp folders from TestPaths, so the tests share
 * no state.
 */
using DrabeRel.Core.Content;

namespace DrabeRel.Core.Tests;

/// <summary>Extraction over this test assembly's own tmwcontent/ resources (see the csproj).</summary>
public class ContentProviderTests
{
    /// <summary>
    /// The assembly passed to Extract and Resolve as the source of embedded content.
    /// </summary>
    private static readonly System.Reflection.Assembly Resources = typeof(ContentProviderTests).Assembly;

    [Fact]
    public void Extract_writes_only_content_resources_inside_the_target_and_overwrites()
    {
        // The target is a child of parent, so the test can require that no escape.txt appears in
        // the parent, outside the target.
        var parent = TestPaths.NewTempFolder();
        var target = Path.Combine(parent, "content");
        Directory.CreateDirectory(Path.Combine(target, "lang"));
        // The seeded text is longer than the embedded text, so the later equality shows the file
        // is replaced to exactly the embedded content, with no leftover tail.
        File.WriteAllText(Path.Combine(target, "lang", "en-US.json"), "old and longer text");

        ContentProvider.Extract(Resources, target);

        Assert.Equal("embedded\n", File.ReadAllText(Path.Combine(target, "scripts", "clean", "temp.ps1")));
        Assert.Equal("embedded\n", File.ReadAllText(Path.Combine(target, "lang", "en-US.json")));
        // Exactly two files: the seeded one was replaced rather than added beside, and nothing but
        // the two expected resources was written.
        Assert.Equal(2, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length);
        Assert.False(File.Exists(Path.Combine(parent, "escape.txt")));
    }

    [Fact]
    public void Resolve_prefers_a_local_catalog_folder_and_extracts_otherwise()
    {
        var exe = TestPaths.NewTempFolder();
        var data = TestPaths.NewTempFolder();

        // With no content/catalog beside the exe, Resolve extracts into data/content/<version>,
        // here data/content/1.2.3, and reports ignored as false.
        var extracted = ContentProvider.Resolve(exe, Resources, data, "1.2.3", null, out var ignored);
        Assert.Equal(Path.Combine(data, "content", "1.2.3"), extracted);
        Assert.True(File.Exists(Path.Combine(extracted, "scripts", "clean", "temp.ps1")));
        Assert.False(ignored);

        // Once content/catalog exists beside the exe, that content folder is chosen over
        // extraction.
        Directory.CreateDirectory(Path.Combine(exe, "content", "catalog"));
        Assert.Equal(Path.Combine(exe, "content"), ContentProvider.Resolve(exe, Resources, data, "1.2.3", null, out ignored));
        Assert.False(ignored);
    }

    [Fact]
    public void A_data_folder_beside_the_exe_makes_the_app_portable()
    {
        var exe = TestPaths.NewTempFolder();
        // Without a data folder beside the exe the result is a path ending in DrabeRel, and the
        // call does not create the data folder.
        Assert.EndsWith("DrabeRel", ContentProvider.ResolveDataDirectory(exe));
        Assert.False(Directory.Exists(Path.Combine(exe, "data")));

        Directory.CreateDirectory(Path.Combine(exe, "data"));
        Assert.Equal(Path.Combine(exe, "data"), ContentProvider.ResolveDataDirectory(exe));
    }
}
