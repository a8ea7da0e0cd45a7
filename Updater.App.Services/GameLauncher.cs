using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Updater.App.Configuration;
using Updater.Shared.IO;
using Updater.Shared.Net;

namespace Updater.App.Services;

// Starts the game client for the selected language, resolving its folder from the update config
// and keeping the executable path inside the game directory.
public sealed class GameLauncher : IGameLauncher
{
    private readonly AppPaths _paths;
    private readonly ConfigLoader _config;
    private readonly ILogger<GameLauncher> _log;

    public GameLauncher(AppPaths paths, ConfigLoader config, ILogger<GameLauncher> log)
    {
        _paths = paths;
        _config = config;
        _log = log;
    }

    // Returns the started process id, or -1 when the game could not be launched.
    public async Task<int> LaunchGameAsync(bool isRussian, string? arguments = null)
    {
        var http = HttpClientFactory.DownloadClient;
        // Config load errors are not caught here; unlike the path and start failures, they
        // propagate to the caller instead of returning -1.
        var cfg = await _config.LoadAsync(http).ConfigureAwait(false);
        var startPath = isRussian ? cfg.GameStartPathRu : cfg.GameStartPathEng;

        string exePath;
        try
        {
            // Trailing slashes are trimmed so "bin/" and "bin" both yield "bin/l2.exe". A path the
            // resolver rejects is logged and reported as -1 instead of throwing.
            exePath = SafePath.ResolveUnderRoot(_paths.GameDir, startPath.TrimEnd('/', '\\') + "/l2.exe");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Invalid game executable path from config: {Path}.", startPath);
            return -1;
        }

        if (!File.Exists(exePath))
        {
            _log.LogWarning("Game executable not found at {Exe}.", exePath);
            return -1;
        }

        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? _paths.GameDir,
            UseShellExecute = true,
            // Off Windows .NET refuses every verb but "open".
            Verb = OperatingSystem.IsWindows() ? "runas" : "open",
            Arguments = arguments ?? string.Empty
        };

        Process? proc;
        try
        {
            proc = Process.Start(psi);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Process.Start failed for {Exe}.", exePath);
            return -1;
        }

        if (proc is null)
        {
            _log.LogError("Process.Start returned null for {Exe}.", exePath);
            return -1;
        }

        // Only the handle is released; the game keeps running.
        using (proc)
        {
            _log.LogInformation("Launched game pid={Pid} from {Exe}.", proc.Id, exePath);
            return proc.Id;
        }
    }
}
