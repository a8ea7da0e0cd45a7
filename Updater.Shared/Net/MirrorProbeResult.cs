using Updater.Shared.Models;

namespace Updater.Shared.Net;

/// <summary>
/// Result of a single mirror probe used by <see cref="MirrorSelector"/>.
/// Sorted by combined bandwidth + latency score by the selector.
/// </summary>
public sealed record MirrorProbeResult(
    ConfigMirror Mirror,
    bool Ok,
    double LatencyMs,
    double BandwidthBps,
    string? ErrorReason,
    TimeSpan Elapsed)
{
    public static MirrorProbeResult Success(ConfigMirror mirror, double latencyMs, double bandwidthBps)
        => new(mirror, true, latencyMs, bandwidthBps, null, TimeSpan.FromMilliseconds(latencyMs));

    public static MirrorProbeResult Failure(ConfigMirror mirror, string reason, TimeSpan elapsed)
        => new(mirror, false, double.PositiveInfinity, 0, reason, elapsed);

    /// <summary>
    /// Higher is better. Combines bandwidth (dominant) and latency (tiebreaker).
    /// </summary>
    public double Score()
    {
        // Negative infinity keeps failed mirrors below any successful score.
        if (!Ok) return double.NegativeInfinity;
        double bwScore = BandwidthBps;                          // higher = better
        double latScore = LatencyMs > 0 ? 1.0 / LatencyMs : 0;  // higher = better
        // Latency is scaled so 1 ms scores like 1e6 B/s: 1 MB/s at 100 ms gives (700000 + 3000) ×
        // weight / 100, which is 703000 at weight 100.
        return (bwScore * 0.7 + latScore * 1_000_000 * 0.3) * Mirror.Weight / 100.0;
    }
}
