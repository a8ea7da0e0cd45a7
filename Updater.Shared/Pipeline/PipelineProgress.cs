/*
 * Immutable snapshot of download and unpack progress that turns raw file counts into percentages
 * and a speed label for display.
 */
namespace Updater.Shared.Pipeline;

// Прогресс пайплайна download→unpack→atomic stage.
public sealed record PipelineProgress(
    string CurrentFile,
    int    FilesDownloaded,
    int    FilesUnpacked,
    int    FilesTotal,
    double DownloadBytesPerSec)
{
    /// <summary>
    /// A zero total gives 0 instead of dividing by zero; 3 of 12 files gives 25.
    /// </summary>
    public double DownloadedPercent => FilesTotal == 0 ? 0 : FilesDownloaded * 100.0 / FilesTotal;

    public double UnpackedPercent => FilesTotal == 0 ? 0 : FilesUnpacked * 100.0 / FilesTotal;

    public string DownloadSpeedText => FormatSpeed(DownloadBytesPerSec);

    private static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec <= 0) return "";
        // Thresholds are powers of 1024, so 1,572,864 B/s shows as 1.5 MB/s; a speed of zero or
        // less yields empty text.
        return bytesPerSec >= 1024 * 1024 * 1024 ? $"{bytesPerSec / (1024.0 * 1024 * 1024):F1} GB/s"
             : bytesPerSec >= 1024 * 1024        ? $"{bytesPerSec / (1024.0 * 1024):F1} MB/s"
             : bytesPerSec >= 1024               ? $"{bytesPerSec / 1024.0:F1} KB/s"
             : $"{bytesPerSec:F0} B/s";
    }
}
