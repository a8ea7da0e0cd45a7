using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Updater.Shared.Models;

namespace Updater.Shared.Net;

/// <summary>
/// Fetches one large file as HTTP Range segments from several mirrors in parallel.
/// </summary>
public sealed class MultiSourceDownloader
{
    private readonly HttpClient _http;
    private readonly ILogger<MultiSourceDownloader>? _log;

    public MultiSourceDownloader(HttpClient http, ILogger<MultiSourceDownloader>? log = null)
    {
        _http = http;
        _log = log;
    }

    // At most segmentCount segments and none under minSegmentSize (a file smaller than that is one
    // segment). Segment i starts on mirror i (wrapping) and moves to the next mirror when it fails.
    // The whole file's XXH3 is checked at the end; on any failure the file is deleted.
    public async Task DownloadAsync(
        string relativePath,
        IReadOnlyList<ConfigMirror> mirrors,
        long totalSize,
        string expectedXxh3,
        string destPath,
        CancellationToken ct,
        int segmentCount,
        long minSegmentSize)
    {
        var count = (int)Math.Clamp(totalSize / Math.Max(minSegmentSize, 1), 1, Math.Max(segmentCount, 1));
        var segmentSize = (totalSize + count - 1) / count;
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        try
        {
            using (var handle = File.OpenHandle(destPath, FileMode.Create, FileAccess.Write, FileShare.None, FileOptions.Asynchronous))
            {
                await Task.WhenAll(Enumerable.Range(0, count).Select(i => FetchSegmentAsync(
                    handle, relativePath, mirrors, i, i * segmentSize, Math.Min(totalSize, (i + 1) * segmentSize) - 1, ct))).ConfigureAwait(false);
            }
            await DownloadService.VerifyAsync(destPath, totalSize, expectedXxh3, ct).ConfigureAwait(false);
        }
        catch
        {
            File.Delete(destPath);
            throw;
        }
    }

    private async Task FetchSegmentAsync(
        SafeFileHandle handle,
        string relativePath,
        IReadOnlyList<ConfigMirror> mirrors,
        int index,
        long from,
        long to,
        CancellationToken ct)
    {
        Exception? lastException = null;
        for (var attempt = 0; attempt < mirrors.Count; attempt++)
        {
            var mirror = mirrors[(index + attempt) % mirrors.Count];
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, MirrorProbe.CombineUrl(mirror.BaseUrl, relativePath));
                req.Headers.Range = new RangeHeaderValue(from, to);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (resp.StatusCode != HttpStatusCode.PartialContent)
                {
                    throw new HttpRequestException($"HTTP {(int)resp.StatusCode} for a range request.");
                }
                await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                var buffer = new byte[81920];
                var offset = from;
                int read;
                while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, read), offset, ct).ConfigureAwait(false);
                    offset += read;
                }
                if (offset != to + 1)
                {
                    throw new HttpRequestException($"Range {from}-{to} ended at byte {offset}.");
                }
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                lastException = ex;
                _log?.LogWarning(ex, "Segment {From}-{To} of {Path} from {Mirror} failed.", from, to, relativePath, mirror.Name);
            }
        }
        throw new HttpRequestException($"Range {from}-{to} of '{relativePath}' failed on every mirror: {lastException?.Message}", lastException);
    }
}
