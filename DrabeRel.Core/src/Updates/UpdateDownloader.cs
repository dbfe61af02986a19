using System.Security.Cryptography;

namespace DrabeRel.Core.Updates;

/// <summary>Downloads an update to a file and checks its SHA-256.</summary>
public static class UpdateDownloader
{
    /// <summary>
    /// Streams <see cref="UpdateInfo.Url"/> to <paramref name="path"/>, reporting the fraction done
    /// from 0 to 1. On a hash mismatch, a failure or a cancel the file is deleted and the error thrown.
    /// </summary>
    public static async Task DownloadAsync(HttpClient http, UpdateInfo update, string path, IProgress<double> progress, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(path))
            {
                progress.Report(0);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    if (total > 0)
                    {
                        progress.Report(Math.Min(1, (double)done / total.Value));
                    }
                }
            }

            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.IsNullOrWhiteSpace(update.Sha256) && !actual.Equals(update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"SHA-256 mismatch: expected {update.Sha256}, got {actual}.");
            }
            progress.Report(1);
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }
}
