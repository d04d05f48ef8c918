/*
 * Streams an update ZIP from its download URL into a uniquely named temp file, hashes the bytes
 * with SHA-256 as they arrive and reports throttled progress. The file path is returned only if
 * the hash matches the expected checksum, and the caller then owns that file. On cancellation the
 * temp file is deleted and the exception is rethrown as is. Other failures delete the file and
 * become UpdateException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Galvoto.Revit.Host.Update;

internal sealed class UpdatePackageDownloader
{
    private readonly HttpClient _httpClient;

    public UpdatePackageDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<string> DownloadAndVerifyAsync(
        UpdateInfo update,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A new Guid per call keeps repeated or concurrent downloads of the same version from
        // sharing one file.
        var tempZipPath = Path.Combine(
            Path.GetTempPath(),
            $"galvoto-pack-{update.Version}-{Guid.NewGuid()}.zip");

        try
        {
        DiagnosticLogger.Log($"DownloadAndVerify: start version={update.Version}, url={update.DownloadUrl}, tempZip={tempZipPath}");

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed in
        // chunks instead of being buffered whole in memory.
        using var response = await _httpClient.GetAsync(
            update.DownloadUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        // Null when the server sends no Content-Length. In that case, or when the length is zero,
        // percentages stay null and the window shows indeterminate progress.
        var totalBytes = response.Content.Headers.ContentLength;
        DiagnosticLogger.Log($"DownloadAndVerify: response status={(int)response.StatusCode} ({response.StatusCode}), contentLength={(totalBytes.HasValue ? totalBytes.Value.ToString() : "unknown")}");

        using var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

        progress?.Report(new UpdateProgress(UpdatePhase.Downloading, 0, "Downloading..."));

        using var sha256 = SHA256.Create();
        using var fileStream = File.Create(tempZipPath);

        var buffer = new byte[81920]; // 80 KB
        long totalRead = 0;
        // Starts at the current time, so the first report inside the loop comes only after 200 ms
        // of downloading.
        var lastReport = DateTimeOffset.UtcNow;

        int bytesRead;
        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
            sha256.TransformBlock(buffer, 0, bytesRead, buffer, 0);

            totalRead += bytesRead;

            // Throttle progress reporting to at most once per 200ms
            var now = DateTimeOffset.UtcNow;
            if (now - lastReport >= TimeSpan.FromMilliseconds(200))
            {
                lastReport = now;

                // For example, 524,288 of 2,097,152 bytes read gives 52,428,800 / 2,097,152 = 25
                // percent. Multiplying in long before dividing keeps the result exact.
                int? percent = totalBytes is > 0
                    ? (int)(totalRead * 100 / totalBytes.Value)
                    : null;

                var message = totalBytes is > 0
                    ? $"Downloading... {FormatBytes(totalRead)} / {FormatBytes(totalBytes.Value)}"
                    : $"Downloading... {FormatBytes(totalRead)}";

                progress?.Report(new UpdateProgress(UpdatePhase.Downloading, percent, message));
            }
        }

        // Finalizes the hash with an empty block, since the loop has already fed every byte
        // through TransformBlock.
        sha256.TransformFinalBlock(buffer, 0, 0);
        // Produces lowercase hex without dashes, and the comparison below ignores case anyway.
        var actualChecksum = BitConverter.ToString(sha256.Hash!).Replace("-", "").ToLowerInvariant();
        DiagnosticLogger.Log($"DownloadAndVerify: complete bytes={totalRead}, expectedSha256={update.Sha256Checksum}, actualSha256={actualChecksum}");

        progress?.Report(new UpdateProgress(UpdatePhase.Downloading, totalBytes is > 0 ? 100 : null, "Download complete."));

        // Verify checksum
        progress?.Report(new UpdateProgress(UpdatePhase.Verifying, null, "Verifying integrity..."));

        if (!string.Equals(actualChecksum, update.Sha256Checksum, StringComparison.OrdinalIgnoreCase))
        {
            // The file stream's using scope lasts until the end of the try block, so it is closed
            // explicitly here, otherwise File.Delete would hit the still-open file.
            fileStream.Dispose();

            try { File.Delete(tempZipPath); } catch { /* ignore cleanup failure */ }

            DiagnosticLogger.Log("DownloadAndVerify: checksum mismatch, temp ZIP deleted.");
            throw new UpdateException(
                $"DownloadAndVerify: SHA-256 checksum mismatch. Expected '{update.Sha256Checksum}', " +
                $"got '{actualChecksum}'. The download may be corrupted or tampered with. Update aborted.");
        }

        DiagnosticLogger.Log($"DownloadAndVerify: verified tempZip={tempZipPath}");
        return tempZipPath;
        }
        catch (UpdateException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            try { File.Delete(tempZipPath); } catch { /* ignore cleanup failure */ }
            throw;
        }
        catch (Exception ex)
        {
            try { File.Delete(tempZipPath); } catch { /* ignore cleanup failure */ }
            throw new UpdateException(
                $"DownloadAndVerify: failed to download or verify the pack ZIP from '{update.DownloadUrl}'. {ex.Message}", ex);
        }
    }

    private static string FormatBytes(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB"];
        double len = bytes;
        int order = 0;
        // For example, 1536 bytes is divided once to 1.5, giving "1.5 KB", while 500 stays "500
        // B". Units stop at GB, so 2 TB shows as "2048.0 GB".
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return order == 0 ? $"{(long)len} {sizes[order]}" : $"{len:F1} {sizes[order]}";
    }
}
