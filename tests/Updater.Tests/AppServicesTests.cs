using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Updater.App.Configuration;
using Updater.App.Services;
using Xunit;

namespace Updater.Tests;

public class AppServicesTests
{
    private static async Task<int> Launch(string game, bool isRussian, string? arguments = null)
    {
        // The English start path stays inside the game folder, while the Russian one,
        // "../outside", leads out of it.
        Site.Write("UpdateConfig.json", """{"game_start_path_eng":"bin/","game_start_path_ru":"../outside","current":"a","last":"b"}""");
        var launcher = new GameLauncher(new AppPaths(game, "launcher"), new ConfigLoader(), NullLogger<GameLauncher>.Instance);
        return await launcher.LaunchGameAsync(isRussian, arguments);
    }

    // A stand-in game executable that writes its arguments to args.txt beside itself.
    private static void WriteGame(string folder)
    {
        var exe = Path.Combine(Directory.CreateDirectory(folder).FullName, "l2.exe");
        File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        // SetUnixFileMode throws on Windows, so these launch tests run only on Unix; the execute
        // bit lets the script start.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
    }

    [Fact]
    public async Task LaunchesTheGameWithItsArguments()
    {
        var game = Site.TempDir();
        WriteGame(Path.Combine(game, "bin"));

        Assert.True(await Launch(game, false, "-lang eng") > 0);

        var args = Path.Combine(game, "bin", "args.txt");
        // The game runs on its own, so the test polls up to 50 × 100 ms = 5 s for its output.
        for (var i = 0; i < 50 && !File.Exists(args); i++) await Task.Delay(100);
        Assert.Equal("-lang eng\n", File.ReadAllText(args));
    }

    [Fact]
    public async Task ReturnsMinusOneForAMissingExecutableOrAPathOutsideTheGameFolder()
    {
        var parent = Site.TempDir();
        WriteGame(Path.Combine(parent, "outside"));
        var game = Directory.CreateDirectory(Path.Combine(parent, "game")).FullName;
        Assert.Equal(-1, await Launch(game, false));
        // "outside" beside the game folder holds a working l2.exe, so -1 here means the outside
        // path was refused, not missing.
        Assert.Equal(-1, await Launch(game, true));
    }

    [Fact]
    public void FileLogWritesLevelMessageAndExceptionAndDropsTrace()
    {
        var path = Path.Combine(Site.TempDir(), "logs", "updater.log");
        using (var factory = new FileLoggerFactory(new FileLoggerProvider(path)))
        {
            var log = factory.CreateLogger<AppServicesTests>();
            log.LogTrace("hidden");
            log.LogError(new InvalidOperationException("boom"), "Failed {Item}.", "x");
        }
        var text = File.ReadAllText(path);
        Assert.Contains("[ERR] Failed x.", text);
        Assert.Contains("InvalidOperationException: boom", text);
        Assert.DoesNotContain("hidden", text);
    }
}
