/*
 * Applies an update plan through a three-stage channel pipeline: a producer queues each file
 * entry, download workers fetch its package into a per-run scratch folder, and unpack workers
 * extract one zip entry, check its XXH3 hash and swap it into place under the plan's root. Every
 * target that is replaced or created is recorded with a RollbackManager, so a failure or
 * cancellation restores them, and success commits. A hash mismatch after extraction deletes the
 * package and downloads it again, up to a retry limit. A lock file guards the run folder until it
 * is deleted, and other scratch folders whose locks can be taken are removed afterwards.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Updater.Shared.Hashing;
using Updater.Shared.IO;
using Updater.Shared.Models;
using Updater.Shared.Net;

namespace Updater.Shared.Pipeline;

public sealed class UpdatePipeline
{
    private readonly DownloadService _download;
    private readonly MultiSourceDownloader _multi;
    private readonly string _scratchDir;
    private readonly ILogger<UpdatePipeline>? _log;

    /// <summary>
    /// Sets both the number of download workers and the download queue capacity: 8 workers and 32
    /// queued entries.
    /// </summary>
    private int _downloadParallelism = 8;
    /// <summary>
    /// Sets both the number of unpack workers and the unpack queue capacity: 4 workers and 16
    /// queued packages.
    /// </summary>
    private int _unpackParallelism = 4;
    /// <summary>
    /// 50 MiB; packages at or above this size are split across mirrors when at least two mirrors
    /// are ranked.
    /// </summary>
    private long _multiSourceThreshold = 50L * 1024 * 1024;
    /// <summary>
    /// With 2, an entry may be extracted three times; the third mismatch gives attempt 3, which is
    /// above 2, and fails the run.
    /// </summary>
    private int _maxPostCheckRetries = 2;

    public UpdatePipeline(
        DownloadService download,
        MultiSourceDownloader multi,
        string scratchDir,
        ILogger<UpdatePipeline>? log = null)
    {
        _download = download;
        _multi = multi;
        _scratchDir = scratchDir;
        _log = log;
    }

    public int DownloadParallelism => _downloadParallelism;
    public int UnpackParallelism => _unpackParallelism;
    public long MultiSourceThreshold => _multiSourceThreshold;
    public int MaxPostCheckRetries => _maxPostCheckRetries;
    public IProgress<PipelineProgress>? Progress { get; set; }

    /// <summary>
    /// Speed is bytes per second, computed by each caller from the download byte total and elapsed
    /// time.
    /// </summary>
    private void Report(string path, int downloaded, int unpacked, int total, double speed)
    {
        Progress?.Report(new PipelineProgress(path, downloaded, unpacked, total, speed));
    }

    public async Task ExecuteAsync(
        UpdatePlan plan,
        IReadOnlyList<ConfigMirror> rankedMirrors,
        string scratchDir,
        CancellationToken ct)
    {
        // Duplicate targets are rejected before any folder is created or any file is touched.
        ValidateTargetPaths(plan);

        var runDir = Path.Combine(scratchDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runDir);
        // The lock file stays open for the run, so the cleanup of a parallel run leaves this folder alone.
        var runLock = new FileStream(Path.Combine(runDir, ".lock"), FileMode.Create, FileAccess.Write, FileShare.None);
        // Backups live inside the run folder, so they are removed by the finally block below; both
        // catch blocks therefore roll back before it runs.
        var rollbackDir = Path.Combine(runDir, ".rollback");
        var rollback = new RollbackManager(rollbackDir);

        // These counters are shared by all workers, so they are only changed through Interlocked.
        int total = plan.FilesToFetch.Count;
        int downloaded = 0;
        int unpacked = 0;
        long downloadBytes = 0;
        long unpackBytes = 0;
        var downloadSw = Stopwatch.StartNew();
        // Keyed by target path and never reset, so the retry limit counts all mismatches for an
        // entry across its re-downloads.
        var retryCounts = new ConcurrentDictionary<string, int>();

        try
        {
            // In Wait mode a full queue makes the producer wait, so entries are not queued far
            // ahead of the workers.
            var downloadQueue = Channel.CreateBounded<FileEntry>(new BoundedChannelOptions(
                _downloadParallelism * 4)
            {
                SingleReader = false,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });

            var unpackQueue = Channel.CreateBounded<(FileEntry entry, string packPath)>(new BoundedChannelOptions(
                _unpackParallelism * 4)
            {
                SingleReader = false,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });

            var producer = Task.Run(async () =>
            {
                try
                {
                    foreach (var f in plan.FilesToFetch)
                    {
                        ct.ThrowIfCancellationRequested();
                        await downloadQueue.Writer.WriteAsync(f, ct).ConfigureAwait(false);
                    }

                    downloadQueue.Writer.TryComplete();
                }
                catch (Exception ex)
                {
                    // Cancellation closes the queue without an error so readers end quietly; any
                    // other error is passed to the readers through ReadAllAsync.
                    if (ex is OperationCanceledException && ct.IsCancellationRequested)
                    {
                        downloadQueue.Writer.TryComplete();
                    }
                    else
                    {
                        downloadQueue.Writer.TryComplete(ex);
                    }

                    throw;
                }
            }, ct);

            // A download worker that throws stops reading, while the others keep draining the
            // queue until the error ends the run.
            var downloadWorkers = Enumerable.Range(0, _downloadParallelism).Select(_ =>
                Task.Run(async () =>
                {
                    await foreach (var entry in downloadQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                    {
                        ct.ThrowIfCancellationRequested();
                        // The package path mirrors the forward-slash source path inside the run
                        // folder, using the platform separator.
                        var packPath = SafePath.ResolveUnderRoot(runDir, entry.Source.FilePath.Replace('/', Path.DirectorySeparatorChar));
                        await DownloadPackageAsync(entry, rankedMirrors, packPath, ct).ConfigureAwait(false);
                        var d = Interlocked.Increment(ref downloaded);
                        Interlocked.Add(ref downloadBytes, entry.Source.FileSize);
                        // Example: 100,000,000 bytes after 4 seconds gives 25,000,000 bytes/s; the
                        // 0.001 s floor avoids dividing by zero right after the start.
                        var speed = downloadBytes / Math.Max(downloadSw.Elapsed.TotalSeconds, 0.001);
                        Report(entry.Path, d, Volatile.Read(ref unpacked), total, speed);
                        // A package reaches the unpack stage only after its download has finished.
                        await unpackQueue.Writer.WriteAsync((entry, packPath), ct).ConfigureAwait(false);
                    }
                }, ct)).ToArray();

            var unpackRunner = Task.Run(async () =>
            {
                try
                {
                    // The unpack queue is closed here once every download worker has stopped
                    // writing (or below, once every unpack worker has stopped reading).
                    await Task.WhenAll(downloadWorkers).ConfigureAwait(false);
                }
                finally
                {
                    // Completing the unpack queue in a finally block lets the unpack workers
                    // finish their loops even when a download worker throws; otherwise they would
                    // wait forever on an open channel. Closing the download queue does the same
                    // for the producer when every download worker has died.
                    unpackQueue.Writer.TryComplete();
                    downloadQueue.Writer.TryComplete();
                }
            }, ct);

            var unpackWorkers = Enumerable.Range(0, _unpackParallelism).Select(_ =>
                Task.Run(async () =>
                {
                    await foreach (var (entry, packPath) in unpackQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                    {
                        ct.ThrowIfCancellationRequested();
                        // The same entry is tried again until it applies or runs out of retries,
                        // so one worker handles all attempts for that entry.
                        while (true)
                        {
                            var applied = await ApplyFileAsync(entry, packPath, plan.RootPath, rollback, ct).ConfigureAwait(false);

                            if (applied == ApplyResult.HashMismatch)
                            {
                                // The first mismatch stores 1 and each later one adds 1.
                                var attempt = retryCounts.AddOrUpdate(entry.Path, 1, (_, v) => v + 1);
                                if (attempt > _maxPostCheckRetries)
                                {
                                    _log?.LogError("Post-check mismatch for {Path} after {Retries} retries.", entry.Path, attempt);
                                    throw new InvalidDataException($"Extracted file XXH3 mismatch for '{entry.Path}' after {attempt} retries.");
                                }

                                _log?.LogWarning("Post-check mismatch for {Path}, retry {Retry}/{Max}.", entry.Path, attempt, _maxPostCheckRetries);
                                // The package must be removed first, because DownloadPackageAsync
                                // skips any path that already exists.
                                try { if (File.Exists(packPath)) File.Delete(packPath); } catch { }
                                await DownloadPackageAsync(entry, rankedMirrors, packPath, ct).ConfigureAwait(false);
                                continue;
                            }

                            // Removing the applied package frees scratch space during the run.
                            try { if (File.Exists(packPath)) File.Delete(packPath); } catch { }
                            var u = Interlocked.Increment(ref unpacked);
                            Interlocked.Add(ref unpackBytes, entry.Size);
                            var speed = downloadBytes / Math.Max(downloadSw.Elapsed.TotalSeconds, 0.001);
                            Report(entry.Path, Volatile.Read(ref downloaded), u, total, speed);
                            break;
                        }
                    }
                }, ct)).ToArray();

            // When every unpack worker has died, closing their queue stops the download workers
            // waiting to write to it. Awaiting the later stages first surfaces the first real
            // error rather than a closed-channel exception it caused upstream.
            var unpackDone = Task.WhenAll(unpackWorkers);
            _ = unpackDone.ContinueWith(_ => unpackQueue.Writer.TryComplete(), TaskScheduler.Default);
            // The run fails as soon as the awaited tasks have finished and any of them has thrown.
            await Task.WhenAll(unpackDone, unpackRunner, producer).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.LogWarning("Update pipeline failed, rolling back changed files...");
            rollback.Rollback();
            throw;
        }
        catch (OperationCanceledException)
        {
            // Files already replaced are restored before the backups go with the run folder.
            rollback.Rollback();
            throw;
        }
        finally
        {
            // The lock handle must be closed before the folder is deleted; on platforms that lock
            // open files, the handle would otherwise stop the delete.
            downloadSw.Stop();
            runLock.Dispose();
            try { Directory.Delete(runDir, recursive: true); } catch { }
        }

        // Commit is reached only when no stage threw and the run was not cancelled.
        rollback.Commit();
        Report("Done", total, total, total, downloadBytes / Math.Max(downloadSw.Elapsed.TotalSeconds, 0.001));
        // Uses the scratch folder passed to this call, and runs only after a successful run.
        CleanupScratch(scratchDir);
    }

    private async Task DownloadPackageAsync(FileEntry entry, IReadOnlyList<ConfigMirror> rankedMirrors, string packPath, CancellationToken ct)
    {
        // An existing file counts as already downloaded.
        if (File.Exists(packPath)) return;

        // Example: a 120 MiB package with three mirrors uses four segments of at least 8 MiB each;
        // a 30 MiB package, or any package with one mirror, uses a single download.
        if (entry.Source.FileSize >= _multiSourceThreshold && rankedMirrors.Count >= 2)
        {
            await _multi.DownloadAsync(
                entry.Source.FilePath,
                rankedMirrors,
                entry.Source.FileSize,
                entry.Source.FileXxh3,
                packPath,
                ct,
                segmentCount: 4,
                minSegmentSize: 8L * 1024 * 1024).ConfigureAwait(false);
            return;
        }

        // Both download paths receive the expected size and XXH3 of the package.
        await _download.DownloadFileAsync(
            entry.Source.FilePath,
            rankedMirrors,
            packPath,
            entry.Source.FileSize,
            entry.Source.FileXxh3,
            ct).ConfigureAwait(false);
    }

    private static void ValidateTargetPaths(UpdatePlan plan)
    {
        // Resolved paths are compared without regard to case, so "Bin/App.dll" and "bin/app.dll"
        // count as one target and the manifest is rejected.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in plan.FilesToFetch)
        {
            var unique = SafePath.ResolveUnderRoot(plan.RootPath, entry.Path);
            if (!seen.Add(unique))
            {
                throw new InvalidDataException($"Manifest contains duplicate target path: '{entry.Path}'.");
            }
        }
    }

    private enum ApplyResult { Ok, HashMismatch }

    private static async Task<ApplyResult> ApplyFileAsync(
        FileEntry entry,
        string downloadedPath,
        string rootPath,
        RollbackManager rollback,
        CancellationToken ct)
    {
        // Directory.CreateDirectory leaves existing folders in place, so it is run on each call
        // without a check.
        var outPath = SafePath.ResolveUnderRoot(rootPath, entry.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);

        if (File.Exists(outPath))
        {
            // The read-only flag is cleared so the later replace can overwrite the file.
            if ((File.GetAttributes(outPath) & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(outPath, File.GetAttributes(outPath) & ~FileAttributes.ReadOnly);
            // The backup is taken before anything is written, so a rollback can restore the old
            // contents.
            rollback.Backup(outPath);
        }
        else
        {
            rollback.TrackCreated(outPath);
        }

        await using (var packageStream = new FileStream(downloadedPath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: false);
            var entryName = Path.GetFileName(entry.Path);
            // The entry is looked up by file name alone; for "data/x.pak" it matches an entry
            // named "x.pak" in any case, or else falls back to the first entry.
            var zipEntry = archive.Entries.FirstOrDefault(e =>
                string.Equals(e.Name, entryName, StringComparison.OrdinalIgnoreCase))
                ?? archive.Entries.FirstOrDefault();
            if (zipEntry is null)
                throw new InvalidDataException($"Zip '{downloadedPath}' is empty for '{entry.Path}'.");

            // The temporary file sits beside the target, so the final replace stays inside one
            // folder.
            var tmpOut = outPath + ".tmp";
            try
            {
                await using (var ms = zipEntry.Open())
                await using (var dest = new FileStream(tmpOut, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, FileOptions.Asynchronous))
                {
                    await ms.CopyToAsync(dest, ct).ConfigureAwait(false);
                }

                // The extracted bytes are hashed, not the package, so the check covers both the
                // download and the extraction.
                var actual = await HashUtilities.Xxh3HexAsync(tmpOut, ct).ConfigureAwait(false);
                if (!string.Equals(actual, entry.Xxh3, StringComparison.OrdinalIgnoreCase))
                {
                    // On a mismatch the target is left untouched and only the temporary file is
                    // removed.
                    File.Delete(tmpOut);
                    return ApplyResult.HashMismatch;
                }

                AtomicFile.Replace(tmpOut, outPath);
                return ApplyResult.Ok;
            }
            catch
            {
                // The temporary file is removed on any error, including cancellation, and the
                // error is passed on.
                try { if (File.Exists(tmpOut)) File.Delete(tmpOut); } catch { }
                throw;
            }
        }
    }

    /// <summary>
    /// Cleanup is best effort. Each subfolder is deleted on its own, so one locked folder does not
    /// stop the rest from being removed; a folder whose .lock another run holds open is in use and stays.
    /// </summary>
    private static void CleanupScratch(string scratchDir)
    {
        try
        {
            foreach (var entry in Directory.GetDirectories(scratchDir))
            {
                try
                {
                    // Opening with FileShare.None fails when another run holds its lock open, and
                    // a folder without a .lock file also throws; in both cases the catch keeps the
                    // folder.
                    using (new FileStream(Path.Combine(entry, ".lock"), FileMode.Open, FileAccess.Write, FileShare.None)) { }
                    // The probe handle is closed before this line, so it does not block the
                    // delete.
                    Directory.Delete(entry, recursive: true);
                }
                catch { }
            }
        }
        catch
        {
            // best-effort
        }
    }
}
