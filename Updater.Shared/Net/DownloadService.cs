using Microsoft.Extensions.Logging;
using Updater.Shared.Hashing;
using Updater.Shared.Models;

namespace Updater.Shared.Net;

/// <summary>
/// Fetches one file whole, trying the mirrors in their ranked order.
/// </summary>
public sealed class DownloadService
{
    private readonly HttpClient _http;
    private readonly ILogger<DownloadService>? _log;

    public DownloadService(HttpClient http, ILogger<DownloadService>? log = null)
    {
        _http = http;
        _log = log;
    }

    // A failed request, a wrong size or a wrong XXH3 deletes the file and moves on to the next
    // mirror; when every mirror has failed, the last error is thrown.
    public async Task DownloadFileAsync(
        string relativePath,
        IReadOnlyList<ConfigMirror> mirrors,
        string destPath,
        long expectedSize,
        string expectedXxh3,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        Exception? lastException = null;
        foreach (var mirror in mirrors)
        {
            try
            {
                using (var resp = await _http.GetAsync(MirrorProbe.CombineUrl(mirror.BaseUrl, relativePath), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    await using var file = File.Create(destPath);
                    await resp.Content.CopyToAsync(file, ct).ConfigureAwait(false);
                }
                await VerifyAsync(destPath, expectedSize, expectedXxh3, ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                lastException = ex;
                _log?.LogWarning(ex, "Download of {Path} from {Mirror} failed.", relativePath, mirror.Name);
                File.Delete(destPath);
            }
        }
        throw new HttpRequestException($"Download of '{relativePath}' failed on every mirror: {lastException?.Message}", lastException);
    }

    internal static async Task VerifyAsync(string path, long expectedSize, string expectedXxh3, CancellationToken ct)
    {
        var size = new FileInfo(path).Length;
        if (size != expectedSize)
        {
            throw new InvalidDataException($"'{path}' has {size} bytes, expected {expectedSize}.");
        }
        var hash = await HashUtilities.Xxh3HexAsync(path, ct).ConfigureAwait(false);
        if (!string.Equals(hash, expectedXxh3, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"'{path}' has XXH3 {hash}, expected {expectedXxh3}.");
        }
    }
}
