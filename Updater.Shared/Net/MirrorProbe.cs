using System.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Net;
using Updater.Shared.Models;

namespace Updater.Shared.Net;

/// <summary>
/// Probes mirror reachability + bandwidth on a small range-bounded request.
/// Caller applies the timeout and decides how to rank results.
/// </summary>
public sealed class MirrorProbe
{
    private readonly HttpClient _http;
    private readonly ILogger<MirrorProbe>? _log;

    public MirrorProbe(HttpClient http, ILogger<MirrorProbe>? log = null)
    {
        _http = http;
        _log = log;
    }

    /// <summary>
    /// Probe the mirror by downloading a tiny range from <paramref name="probeUrl"/>.
    /// </summary>
    public async Task<MirrorProbeResult> ProbeAsync(
        string probeUrl,
        ConfigMirror mirror,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, probeUrl);

            // Ask for only the first 256 KiB (bytes 0 through 262143) so a probe stays short even
            // when the file is large.
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 256 * 1024 - 1);

            // ResponseHeadersRead returns once the headers arrive, so the timed body read below
            // covers the transfer itself.
            using var resp = await _http.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            // A 200 is accepted as well as a 206, since a server may ignore Range and send the
            // whole file; the read loop then stops after about 256 KiB.
            if (resp.StatusCode != HttpStatusCode.PartialContent && resp.StatusCode != HttpStatusCode.OK)
            {
                sw.Stop();
                return MirrorProbeResult.Failure(mirror, $"HTTP {(int)resp.StatusCode}", sw.Elapsed);
            }

            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            long bytes = 0;
            var buf = new byte[16384];
            // Stops at 256 KiB or end of stream; the last 16 KiB read can carry the count slightly
            // past the limit.
            while (bytes < 256 * 1024)
            {
                int read = await stream.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false);
                if (read <= 0) break;
                bytes += read;
            }

            sw.Stop();
            // This is the whole probe time in milliseconds (headers plus body); it is stored as the
            // latency.
            double elapsedMs = sw.Elapsed.TotalMilliseconds;
            // Bytes per second: 262144 bytes in 500 ms gives 524288 B/s. A zero elapsed time gives
            // 0 rather than dividing by zero.
            double bps = elapsedMs > 0 ? (bytes * 1000.0 / elapsedMs) : 0;

            return MirrorProbeResult.Success(mirror, elapsedMs, bps);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            sw.Stop();
            return MirrorProbeResult.Failure(mirror, "timeout", sw.Elapsed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            _log?.LogDebug(ex, "Probe failed for {Mirror}", mirror.Name);
            return MirrorProbeResult.Failure(
                mirror, $"{ex.GetType().Name}: {ex.Message}", sw.Elapsed);
        }
    }

    internal static string CombineUrl(string baseUrl, string relativePath)
    {
        // Plain string concat with exactly one '/' between the two parts.
        baseUrl = baseUrl.TrimEnd('/');
        relativePath = relativePath.TrimStart('/');
        return baseUrl + "/" + relativePath;
    }
}
