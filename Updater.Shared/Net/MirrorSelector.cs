using Microsoft.Extensions.Logging;
using Updater.Shared.Models;

namespace Updater.Shared.Net;

/// <summary>
/// Picks a mirror list ordered by combined bandwidth + latency score.
/// A caller-supplied "probe relative path" (rooted at the mirror's base URL)
/// is used for the range request — use an existing small blob (e.g. a file that
/// definitely exists in the release).
/// </summary>
public sealed class MirrorSelector
{
    private readonly HttpClient _probeClient;
    private readonly ILogger<MirrorSelector>? _log;

    public MirrorSelector(HttpClient probeClient, ILogger<MirrorSelector>? log = null)
    {
        _probeClient = probeClient;
        _log = log;
    }

    /// <summary>
    /// Rank mirrors. Returns a fully-ordered list: best mirror first, failed ones last.
    /// </summary>
    public async Task<IReadOnlyList<MirrorProbeResult>> RankAsync(
        string probeRelativePath,
        IReadOnlyList<ConfigMirror> mirrors,
        CancellationToken ct,
        TimeSpan? perProbeTimeout = null)
    {
        // An empty mirror list returns an empty result without any network calls.
        if (mirrors.Count == 0) return Array.Empty<MirrorProbeResult>();

        // The probe gets no logger, so its per-failure debug messages are never written here.
        var probe = new MirrorProbe(_probeClient);
        // All mirrors are probed at once, each with its own timeout, which defaults to 5 seconds.
        var tasks = mirrors.Select(
            m => RunWithTimeout(probe, probeRelativePath, m, perProbeTimeout ?? TimeSpan.FromSeconds(5), ct))
            .ToArray();

        var results = await Task.WhenAll(tasks).ConfigureAwait(false);

        // Failed results score negative infinity, so they sort after every successful one.
        var ordered = results
            .OrderByDescending(r => r.Score())
            .ToList();

        _log?.LogInformation(
            "Mirror ranking: {Ranking}",
            string.Join(", ", ordered.Select(r => r.Mirror.Name + "=" + (r.Ok ? r.BandwidthBps.ToString("F0") + "B/s" : "FAIL"))));

        return ordered;
    }

    private static async Task<MirrorProbeResult> RunWithTimeout(
        MirrorProbe probe,
        string probeRelativePath,
        ConfigMirror mirror,
        TimeSpan timeout,
        CancellationToken outerCt)
    {
        // Linked to the outer token, so caller cancellation still stops every probe while the
        // timeout applies to each probe separately.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        timeoutCts.CancelAfter(timeout);

        var url = MirrorProbe.CombineUrl(mirror.BaseUrl, probeRelativePath);
        try
        {
            return await probe.ProbeAsync(url, mirror, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!outerCt.IsCancellationRequested)
        {
            return MirrorProbeResult.Failure(mirror, "timeout", timeout);
        }
    }
}
