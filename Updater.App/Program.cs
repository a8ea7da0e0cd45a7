using Microsoft.Extensions.Logging;
using Updater.App.Configuration;
using Updater.App.Services;

namespace Updater.App;

// The launcher's start: runs one command in the game folder, which is the working folder.
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var command = args.FirstOrDefault();
        if (command is not ("update" or "verify") && !(command == "play" && args.Length > 1 && args[1] is "eng" or "ru"))
        {
            Console.Error.WriteLine("usage: Updater.App update | verify | play eng|ru [game arguments]");
            return 2;
        }

        var paths = new AppPaths(Directory.GetCurrentDirectory(), Environment.ProcessPath!);
        using var loggers = new FileLoggerFactory(new FileLoggerProvider(Path.Combine(paths.GameDir, "updater.log")));
        var config = new ConfigLoader();

        if (command == "play")
        {
            try
            {
                var pid = await new GameLauncher(paths, config, loggers.CreateLogger<GameLauncher>())
                    .LaunchGameAsync(args[1] == "ru", string.Join(' ', args.Skip(2)));
                Console.WriteLine(pid > 0 ? $"Game started, pid {pid}." : "The game could not be started; see updater.log.");
                return pid > 0 ? 0 : 1;
            }
            catch (Exception ex)
            {
                loggers.CreateLogger(nameof(Program)).LogError(ex, "Game launch failed.");
                Console.WriteLine($"Failed: {ex.Message}");
                return 1;
            }
        }

        var selfUpdate = new SelfUpdateService(paths, loggers.CreateLogger<SelfUpdateService>());
        var orchestrator = new UpdateOrchestrator(paths, config, selfUpdate, loggers);
        var mode = command == "verify" ? UpdateMode.FullVerify : UpdateMode.QuickCheck;
        var result = await orchestrator.RunAsync(mode, new ConsoleProgress(), CancellationToken.None);
        Console.WriteLine(result switch
        {
            { SelfUpdateInitiated: true } => "Launcher update started.",
            { Ok: true } => $"Done: {result.FilesUpdated} files, {result.BytesTransferred} bytes fetched.",
            _ => $"Failed: {result.ErrorMessage}",
        });
        return result.Ok ? 0 : 1;
    }

    private sealed class ConsoleProgress : IProgress<OrchestratorProgress>
    {
        public void Report(OrchestratorProgress p) =>
            Console.WriteLine($"{p.Phase} {p.BytesDone}/{p.BytesTotal} {p.CurrentItem} {p.DownloadSpeed}".TrimEnd());
    }
}
