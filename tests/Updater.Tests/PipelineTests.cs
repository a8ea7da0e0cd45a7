using System.Security.Cryptography;
using Updater.Shared.Models;
using Updater.Shared.Net;
using Updater.Shared.Pipeline;
using Xunit;
using static Updater.Shared.Pipeline.UpdatePlanner;

namespace Updater.Tests;

public class PipelineTests
{
    private static readonly HttpClient Http = HttpClientFactory.DownloadClient;

    private static UpdatePipeline Pipeline(string scratch) => new(new DownloadService(Http), new MultiSourceDownloader(Http), scratch);

    private static Task<UpdatePlan> Plan(string game, CheckMode mode, params FileEntry[] files) =>
        new UpdatePlanner().BuildAsync(new Manifest { Files = files.ToList() }, game, mode);

    [Fact]
    public async Task ADeadMirrorRanksLast()
    {
        var pack = Site.Pack("rank.bin", RandomNumberGenerator.GetBytes(1000));
        // The dead mirror is listed first but still ranks after the live one.
        var ranked = await new MirrorSelector(Http).RankAsync(pack.Source.FilePath, [Site.Mirror("dead"), Site.Mirror("")], CancellationToken.None);
        Assert.Equal(["@127.0.0.1", "dead@127.0.0.1"], ranked.Select(r => r.Mirror.Name));
        Assert.Equal([true, false], ranked.Select(r => r.Ok));
    }

    [Fact]
    public async Task QuickChecksOnlyQuickCheckEntriesFullChecksAllAndCheckHashOffIsFetchedOnlyWhenMissing()
    {
        var game = Site.TempDir();
        // In Quick mode damaged.txt is fetched, slow.txt counts as valid, unchecked.txt is skipped
        // and missing.txt is fetched; Full mode also fetches slow.txt.
        FileEntry[] files =
        [
            Site.Pack("good.txt", "good"),
            Site.Pack("damaged.txt", "right"),
            Site.Pack("slow.txt", "right", quickCheck: false),
            Site.Pack("unchecked.txt", "right", checkHash: false),
            Site.Pack("missing.txt", "right", checkHash: false),
        ];
        File.WriteAllText(Path.Combine(game, "good.txt"), "good");
        foreach (var name in new[] { "damaged.txt", "slow.txt", "unchecked.txt" })
        {
            File.WriteAllText(Path.Combine(game, name), "wrong");
        }

        var quick = await Plan(game, CheckMode.Quick, files);
        var full = await Plan(game, CheckMode.Full, files);

        // The plan keeps no manifest order, so paths are sorted before comparing.
        Assert.Equal(["damaged.txt", "missing.txt"], quick.FilesToFetch.Select(f => f.Path).Order());
        Assert.Equal(["damaged.txt", "missing.txt", "slow.txt"], full.FilesToFetch.Select(f => f.Path).Order());
    }

    [Fact]
    public async Task AppliesNewAndChangedFilesFallingBackPastADeadMirror()
    {
        var game = Site.TempDir();
        File.WriteAllText(Path.Combine(game, "changed.txt"), "old");
        var plan = await Plan(game, CheckMode.Full, Site.Pack("data/new.txt", "new file"), Site.Pack("changed.txt", "new content"));

        // The dead mirror comes first, so each download has to fall back to the live one.
        await Execute(plan, Site.Mirror("dead"), Site.Mirror(""));

        Assert.Equal("new file", File.ReadAllText(Path.Combine(game, "data", "new.txt")));
        Assert.Equal("new content", File.ReadAllText(Path.Combine(game, "changed.txt")));
    }

    // More files than the queues and workers hold, so a stage whose workers all die must not leave
    // the stage before it waiting; the time limit turns such a hang into a failure.
    private static Task Execute(UpdatePlan plan, params ConfigMirror[] mirrors) =>
        Pipeline(Site.TempDir()).ExecuteAsync(plan, mirrors, Site.TempDir(), CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));

    [Fact]
    public async Task FilesThatNeverMatchFailAfterTheRetriesAndAreRolledBack()
    {
        var game = Site.TempDir();
        File.WriteAllText(Path.Combine(game, "a.txt"), "old a");
        // The manifest hash is wrong for every b file, so each of them mismatches on every
        // attempt.
        var bad = Enumerable.Range(0, 50).Select(i => Site.Pack($"b{i}.txt", "b")).ToList();
        bad.ForEach(entry => entry.Xxh3 = "0123456789abcdef");
        var plan = await Plan(game, CheckMode.Full, [Site.Pack("a.txt", "new a"), .. bad]);

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Execute(plan, Site.Mirror("")));

        // With the default limit of 2, the third mismatch of one file throws and reports 3.
        Assert.Contains("after 3 retries", ex.Message);
        // The rollback removes every new b file and restores a.txt, whether or not it had been
        // replaced.
        Assert.Equal(["a.txt"], Directory.GetFileSystemEntries(game).Select(Path.GetFileName));
        Assert.Equal("old a", File.ReadAllText(Path.Combine(game, "a.txt")));
    }

    // Calls back on the reporting worker, so a test acts while the run is still going.
    private sealed class OnReport(Action<PipelineProgress> action) : IProgress<PipelineProgress>
    {
        public void Report(PipelineProgress value) => action(value);
    }

    [Fact]
    public async Task CancellingAfterSomeFilesWereReplacedRollsThemBack()
    {
        var game = Site.TempDir();
        var files = Enumerable.Range(0, 20).Select(i => Site.Pack($"e{i}.txt", "new")).ToArray();
        foreach (var file in files) File.WriteAllText(Path.Combine(game, file.Path), "old");
        var plan = await Plan(game, CheckMode.Full, files);
        using var cts = new CancellationTokenSource();
        var pipeline = Pipeline(Site.TempDir());
        // Cancels on the first unpack report, when at least one file has already been replaced.
        pipeline.Progress = new OnReport(p => { if (p.FilesUnpacked > 0) cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pipeline.ExecuteAsync(plan, [Site.Mirror("")], Site.TempDir(), cts.Token));

        Assert.All(files, file => Assert.Equal("old", File.ReadAllText(Path.Combine(game, file.Path))));
    }

    [Fact]
    public async Task ARunEndingInASharedScratchFolderLeavesTheOtherRunsFolderAlone()
    {
        var scratch = Site.TempDir();
        var game = Site.TempDir();
        var other = await Plan(Site.TempDir(), CheckMode.Full, Site.Pack("other.txt", "other"));
        var plan = await Plan(game, CheckMode.Full, Site.Pack("mine.txt", "mine"));
        var pipeline = Pipeline(scratch);
        // The other run starts and ends while this run's pack waits to be unpacked.
        pipeline.Progress = new OnReport(p =>
        {
            // The nested run blocks the reporting worker, so its CleanupScratch runs while this
            // run's folder and lock are still in use.
            if (p.FilesUnpacked == 0) Pipeline(scratch).ExecuteAsync(other, [Site.Mirror("")], scratch, CancellationToken.None).GetAwaiter().GetResult();
        });

        await pipeline.ExecuteAsync(plan, [Site.Mirror("")], scratch, CancellationToken.None);

        // This run's pack survived the other run's cleanup.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(game, "mine.txt")));
    }

    [Fact]
    public async Task FailsWithTheDownloadErrorWhenNoMirrorServesThePacks()
    {
        // Fifty packs on a dead mirror make every download worker fail while the producer still
        // has entries to queue.
        var files = Enumerable.Range(0, 50).Select(i => Site.Pack($"c{i}.txt", "c")).ToArray();
        var plan = await Plan(Site.TempDir(), CheckMode.Full, files);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Execute(plan, Site.Mirror("dead")));

        Assert.Contains("failed on every mirror", ex.Message);
    }

    [Fact]
    public async Task MultiSourceFetchesRangesFromSeveralMirrorsAndChecksTheWhole()
    {
        var pack = Site.Pack("big.bin", RandomNumberGenerator.GetBytes(100_000)).Source;
        var dest = Path.Combine(Site.TempDir(), "big.zip");
        // Segments that start on the dead mirror move on to the live ones.
        ConfigMirror[] mirrors = [Site.Mirror("dead"), Site.Mirror(""), Site.Mirror("", "localhost")];
        var multi = new MultiSourceDownloader(Http);

        await multi.DownloadAsync(pack.FilePath, mirrors, pack.FileSize, pack.FileXxh3, dest, CancellationToken.None, segmentCount: 4, minSegmentSize: 10_000);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Site.Root, pack.FilePath)), File.ReadAllBytes(dest));

        // A wrong whole-file hash throws and leaves no file at the destination.
        await Assert.ThrowsAsync<InvalidDataException>(() => multi.DownloadAsync(
            pack.FilePath, mirrors, pack.FileSize, "0123456789abcdef", dest, CancellationToken.None, segmentCount: 4, minSegmentSize: 10_000));
        Assert.False(File.Exists(dest));
    }
}
