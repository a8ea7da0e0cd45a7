using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Updater.App.Configuration;
using Updater.App.Services;
using Updater.Shared.Models;
using Xunit;

namespace Updater.Tests;

/// <summary>
/// The test class collects phases itself; a ConcurrentBag takes reports that may come from several
/// threads.
/// </summary>
public class OrchestratorTests : IProgress<OrchestratorProgress>
{
    private readonly ConcurrentBag<string> _phases = new();

    void IProgress<OrchestratorProgress>.Report(OrchestratorProgress value) => _phases.Add(value.Phase);

    // The server's config (a dead mirror first) and manifest; "launcher" is the name the tests' launcher runs under.
    private static void Publish(string current, params FileEntry[] files)
    {
        Site.Write("UpdateConfig.json", $$"""
            {"game_start_path_eng":"bin","game_start_path_ru":"bin","current":"{{current}}","last":"old",
             "mirrors":[{"name":"dead","base_url":"{{Site.Url}}/dead","weight":100},{"name":"main","base_url":"{{Site.Url}}","weight":100}]}
            """);
        Site.Write("manifest.json", JsonSerializer.Serialize(new Manifest { Files = files.ToList() }, ManifestContext.Default.Manifest));
    }

    private Task<UpdateResult> Run(string game, UpdateMode mode, string launcher = "Launcher")
    {
        var paths = new AppPaths(game, launcher);
        var selfUpdate = new SelfUpdateService(paths, NullLogger<SelfUpdateService>.Instance);
        return new UpdateOrchestrator(paths, new ConfigLoader(), selfUpdate, NullLoggerFactory.Instance).RunAsync(mode, this, CancellationToken.None);
    }

    [Fact]
    public async Task AQuickUpdateFillsAnEmptyFolderAndASecondRunFetchesNothing()
    {
        FileEntry[] files = [Site.Pack("a.txt", "alpha"), Site.Pack("sub/b.txt", "beta")];
        Publish("launcher", files);
        var game = Site.TempDir();

        var first = await Run(game, UpdateMode.QuickCheck);
        var second = await Run(game, UpdateMode.QuickCheck);

        Assert.True(first.Ok, first.ErrorMessage);
        // Bytes transferred are the pack sizes, not the extracted sizes.
        Assert.Equal((2, files.Sum(f => f.Source.FileSize)), (first.FilesUpdated, first.BytesTransferred));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(game, "sub", "b.txt")));
        // Every file now matches, so the second run fetches and transfers nothing.
        Assert.Equal((true, 0, 0L), (second.Ok, second.FilesUpdated, second.BytesTransferred));
        Assert.Contains("Checking", _phases);
        Assert.Contains("Updating", _phases);
    }

    [Fact]
    public async Task AFullVerifyRepairsADamagedFileThatAQuickUpdateLeavesAlone()
    {
        // big.dat has QuickCheck off, so the quick run counts it valid and only the full run finds
        // the damage.
        Publish("launcher", Site.Pack("a.txt", "alpha"), Site.Pack("big.dat", "original", quickCheck: false));
        var game = Site.TempDir();
        File.WriteAllText(Path.Combine(game, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(game, "big.dat"), "damaged!");

        Assert.Equal(0, (await Run(game, UpdateMode.QuickCheck)).FilesUpdated);
        Assert.Equal("damaged!", File.ReadAllText(Path.Combine(game, "big.dat")));
        Assert.Equal(1, (await Run(game, UpdateMode.FullVerify)).FilesUpdated);
        Assert.Equal("original", File.ReadAllText(Path.Combine(game, "big.dat")));
    }

    [Fact]
    public async Task AnInvalidConfigComesBackAsAFailureWithItsMessage()
    {
        // Current and last are both "old", which the loader refuses.
        Publish("old");
        var result = await Run(Site.TempDir(), UpdateMode.QuickCheck);
        Assert.False(result.Ok);
        Assert.Contains("must differ", result.ErrorMessage);
    }

    [Fact]
    public void NoSelfUpdateForAMissingConfigOrTheSameLauncherName()
    {
        // Names compare ignoring case and folder: "launcher.exe" matches a launcher at
        // "/opt/Launcher.EXE".
        var service = new SelfUpdateService(new AppPaths("game", "/opt/Launcher.EXE"), NullLogger<SelfUpdateService>.Instance);
        Assert.False(service.IsUpdateAvailable(null));
        Assert.False(service.IsUpdateAvailable(new UpdateConfig { Current = "launcher.exe" }));
    }

    [Fact]
    public async Task ANewerLauncherIsDownloadedBesideTheOldOneAndStarted()
    {
        Site.Write("launcher-2", "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
        Publish("launcher-2", Site.Pack("a.txt", "alpha"));
        var game = Site.TempDir();
        var launcherDir = Site.TempDir();

        // The launcher is named "launcher-1" while the config's current is "launcher-2", so a
        // self-update starts.
        var result = await Run(game, UpdateMode.QuickCheck, Path.Combine(launcherDir, "launcher-1"));

        Assert.True(result.Ok && result.SelfUpdateInitiated, result.ErrorMessage);
        var started = Path.Combine(launcherDir, "started");
        for (var i = 0; i < 50 && !File.Exists(started); i++) await Task.Delay(100);
        Assert.True(File.Exists(started));
        // The self-update ends the run before any game file is fetched.
        Assert.Empty(Directory.GetFileSystemEntries(game));
    }
}
