/*
 * Decides which manifest files must be downloaded by checking the local copies under a root folder
 * in parallel. Each entry lands in one of three bags: to fetch, already valid, or skipped because
 * its hash is not checked. Progress is reported per entry, and the bags become an UpdatePlan whose
 * byte total sizes the download.
 */
using System.Collections.Concurrent;
using Updater.Shared.IO;
using Updater.Shared.Models;

namespace Updater.Shared.Pipeline;

// Строит план обновления: какие файлы нужно скачать (отсутствуют/неверный хеш),
// какие уже валидны, а какие пропущены без проверки хеша.
public sealed class UpdatePlanner
{
    public enum CheckMode
    {
        Quick,
        Full,
    }

    public async Task<UpdatePlan> BuildAsync(
        Manifest                    manifest,
        string                      rootPath,
        CheckMode                   mode,
        IProgress<UpdatePlanProgress>? progress = null,
        CancellationToken           ct = default)
    {
        var toFetch = new ConcurrentBag<FileEntry>();
        var ok      = new ConcurrentBag<FileEntry>();
        var skipped = new ConcurrentBag<FileEntry>();
        var total   = manifest.Files.Count;

        var done    = 0;

        var checker = new LocalFileChecker();

        await Parallel.ForEachAsync(
            manifest.Files,
            new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) },
            async (entry, token) =>
            {
                // The counter rises when an entry starts, not when it finishes, so Checked can run
                // ahead of completed work and reports may arrive out of order.
                var check = Interlocked.Increment(ref done);
                progress?.Report(new UpdatePlanProgress(entry.Path, check, total));

                // Entries with CheckHash off are not validated; only a missing one is fetched.
                if (!entry.CheckHash)
                {
                    if (File.Exists(SafePath.ResolveUnderRoot(rootPath, entry.Path)))
                        skipped.Add(entry);
                    else
                        toFetch.Add(entry);
                    return;
                }

                // In Quick mode, entries without QuickCheck count as valid without touching the
                // disk, even if the file is missing.
                if (mode == CheckMode.Quick && !entry.QuickCheck)
                {
                    ok.Add(entry);
                    return;
                }

                var valid = await checker.CheckAsync(rootPath, entry, mode, token).ConfigureAwait(false);
                // Any false result, whatever its cause, puts the entry in the fetch list.
                if (valid)
                    ok.Add(entry);
                else
                    toFetch.Add(entry);
            }
        ).ConfigureAwait(false);

        // Bag order is not defined, so list order can differ from manifest order between runs.
        return new UpdatePlan(
            manifest,
            rootPath,
            mode,
            toFetch.ToList(),
            ok.ToList(),
            skipped.ToList()
        );
    }
}

// Прогресс построения плана — идёт по FileEntry.Path.
public sealed record UpdatePlanProgress(string CurrentFile, int Checked, int Total)
{
    public double Percent => Total == 0 ? 0 : Checked * 100.0 / Total;
}

// План: FilesToFetch — файлы, которые нужно скачать;
// _filesOk — присутствуют и валидны; _filesSkipped — без проверки хеша.
public sealed class UpdatePlan
{
    private readonly Manifest _manifest;

    private readonly UpdatePlanner.CheckMode _checkMode;

    private readonly IReadOnlyList<FileEntry> _filesOk;

    private readonly IReadOnlyList<FileEntry> _filesSkipped;

    public string RootPath { get; }

    public IReadOnlyList<FileEntry> FilesToFetch { get; }

    /// <summary>
    /// Prefers the source size when it is positive: a source size of 0 with Size 500 counts as 500
    /// bytes.
    /// </summary>
    public long TotalBytesToFetch =>
        FilesToFetch.Sum(f => f.Source.FileSize > 0 ? f.Source.FileSize : f.Size);

    public bool HasWork => FilesToFetch.Count > 0;

    public UpdatePlan(
        Manifest manifest,
        string rootPath,
        UpdatePlanner.CheckMode mode,
        IReadOnlyList<FileEntry> filesToFetch,
        IReadOnlyList<FileEntry> filesOk,
        IReadOnlyList<FileEntry> filesSkipped)
    {
        _manifest = manifest;
        RootPath = rootPath;
        _checkMode = mode;
        FilesToFetch = filesToFetch;
        _filesOk = filesOk;
        _filesSkipped = filesSkipped;
    }
}
