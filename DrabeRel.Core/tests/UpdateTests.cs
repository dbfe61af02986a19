/*
 * Exercises the update check, version parsing and the download against Server, an in-memory
 * HttpMessageHandler, so no network is used. The check reads its feed address from an environment
 * variable, which the test sets and then clears in finally so other tests are not affected. The
 * download tests serve a fixed 200,000-byte payload. They check the written file and the progress
 * sequence, and that a wrong digest or a cancel leaves no file behind.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DrabeRel.Core.Updates;

namespace DrabeRel.Core.Tests;

/// <summary>The update check, version parsing and download, against an in-process HTTP handler.</summary>
public class UpdateTests
{
    /// <summary>
    /// Answers every request through the given function and records each requested URI.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!);
            return Task.FromResult(answer(request));
        }
    }

    private static HttpResponseMessage Json(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task The_check_reads_the_feed_and_offers_only_a_newer_version()
    {
        // The version has a v prefix, which the check has to strip.
        var manifest = """{ "version": "v1.3.0", "page": "https://example.test/r", "url": "https://example.test/DrabeRel.exe", "sha256": "AB" }""";
        var server = new Server(_ => Json(manifest));
        using var http = new HttpClient(server);
        Environment.SetEnvironmentVariable(UpdateChecker.FeedVariable, "https://feed.test/latest.json");
        try
        {
            var update = await UpdateChecker.CheckAsync(http, new Version(1, 2, 9, 4));
            Assert.Equal(new UpdateInfo(new Version(1, 3, 0), "https://example.test/r", "https://example.test/DrabeRel.exe", "AB"), update);
            Assert.Equal("https://feed.test/latest.json", server.Asked.Single().ToString());

            Assert.Null(await UpdateChecker.CheckAsync(http, new Version(1, 3, 0, 7)));

            using var moved = new HttpClient(new Server(_ => new HttpResponseMessage(HttpStatusCode.Found)));
            // A 302 answer makes the check throw HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => UpdateChecker.CheckAsync(moved, new Version(1, 0, 0)));

            Environment.SetEnvironmentVariable(UpdateChecker.FeedVariable, null);
            // With the variable cleared the check throws, and Asked staying at 2 shows it threw
            // before asking this server.
            await Assert.ThrowsAnyAsync<Exception>(() => UpdateChecker.CheckAsync(http, new Version(1, 0, 0)));
            Assert.Equal(2, server.Asked.Count);
        }
        finally
        {
            // Clears the variable even when an assertion above fails.
            Environment.SetEnvironmentVariable(UpdateChecker.FeedVariable, null);
        }
    }

    /// <summary>
    /// Each form reduces to 1.2.3: the v prefix, a trailing zero part and a + suffix are dropped.
    /// </summary>
    [Theory]
    [InlineData("1.2.3")]
    [InlineData("v1.2.3")]
    [InlineData("1.2.3.0")]
    [InlineData("1.2.3+4f1c2ab")]
    public void Versions_parse_to_major_minor_build(string text)
    {
        Assert.True(UpdateChecker.TryParseVersion(text, out var version));
        Assert.Equal(new Version(1, 2, 3), version);
    }

    [Fact]
    public void Text_that_is_no_version_does_not_parse()
    {
        Assert.False(UpdateChecker.TryParseVersion(null, out _));
        Assert.False(UpdateChecker.TryParseVersion("latest", out _));
    }

    /// <summary>
    /// Bytes cycle through 0 to 255 over 200,000 entries.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();

    private static HttpClient Serving(byte[] body) => new(new Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }));

    [Fact]
    public async Task The_download_streams_to_the_file_and_reports_up_to_one()
    {
        var path = Path.Combine(TestPaths.NewTempFolder(), "DrabeRel.exe.update");
        // The expected digest is the payload's SHA-256 in lowercase hex, so the comparison has to
        // accept lowercase.
        var update = new UpdateInfo(new Version(2, 0, 0), "", "https://example.test/x.exe", Convert.ToHexString(SHA256.HashData(Payload)).ToLowerInvariant());
        var progress = new Collect<double>();
        using var http = Serving(Payload);

        await UpdateDownloader.DownloadAsync(http, update, path, progress, CancellationToken.None);

        Assert.Equal(Payload, File.ReadAllBytes(path));
        // Progress starts at 0, ends at exactly 1 and never goes down, as the sorted copy must
        // equal the original.
        Assert.Equal(0, progress.Items.First());
        Assert.Equal(1, progress.Items.Last());
        Assert.Equal(progress.Items.Order(), progress.Items);
    }

    [Fact]
    public async Task A_hash_mismatch_or_a_cancel_deletes_the_file_and_throws()
    {
        var path = Path.Combine(TestPaths.NewTempFolder(), "DrabeRel.exe.update");
        using var http = Serving(Payload);
        // A Sha256 that does not belong to the payload.
        var wrong = new UpdateInfo(new Version(2, 0, 0), "", "https://example.test/x.exe", new string('0', 64));

        // A mismatch throws InvalidDataException, and the downloaded file is removed.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.DownloadAsync(http, wrong, path, new Collect<double>(), CancellationToken.None));
        Assert.False(File.Exists(path));

        using var cts = new CancellationTokenSource();
        // Cancels as soon as any progress above zero is reported.
        var cancelling = new Progress(fraction => { if (fraction > 0) cts.Cancel(); });
        // With no digest, only the cancel can stop this download, and the file is still removed.
        var unchecked_ = wrong with { Sha256 = null };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdateDownloader.DownloadAsync(http, unchecked_, path, cancelling, cts.Token));
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Calls the delegate synchronously on each report, unlike Progress&lt;T&gt;, which posts to a
    /// captured context. Inside this test class the name Progress refers to this type.
    /// </summary>
    private sealed class Progress(Action<double> onReport) : IProgress<double>
    {
        public void Report(double value) => onReport(value);
    }
}
