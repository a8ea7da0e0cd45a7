using System.Text.Json;
using Microsoft.Extensions.Logging;
using Updater.App.Configuration;
using Updater.Shared.Models;
using Updater.Shared.Net;
using Updater.Shared.Pipeline;

namespace Updater.App.Services;

// One update run: config, launcher self-update, manifest, local check, mirror ranking, then the
// download/unpack/verify pipeline for what differs.
public sealed class UpdateOrchestrator : IUpdateOrchestrator
{
    private readonly AppPaths _paths;
    private readonly ConfigLoader _config;
    private readonly ISelfUpdateService _selfUpdate;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger<UpdateOrchestrator> _log;

    public UpdateOrchestrator(AppPaths paths, ConfigLoader config, ISelfUpdateService selfUpdate, ILoggerFactory loggers)
    {
        _paths = paths;
        _config = config;
        _selfUpdate = selfUpdate;
        _loggers = loggers;
        _log = loggers.CreateLogger<UpdateOrchestrator>();
    }

    // A failure is logged and returned as Ok false with its message; cancellation by the token propagates.
    public async Task<UpdateResult> RunAsync(UpdateMode mode, IProgress<OrchestratorProgress> progress, CancellationToken token)
    {
        var http = HttpClientFactory.DownloadClient;
        try
        {
            progress.Report(new OrchestratorProgress("Config", 0, 0, ConfigLoader.ConfigUrl));
            var cfg = await _config.LoadAsync(http, token).ConfigureAwait(false);
            if (await _selfUpdate.CheckAndApplyAsync(cfg, http, progress, token).ConfigureAwait(false))
            {
                return new UpdateResult(true, 0, 0, new Manifest(), SelfUpdateInitiated: true);
            }

            var manifestUrl = ConfigLoader.DeriveManifestUrl(ConfigLoader.ConfigUrl);
            progress.Report(new OrchestratorProgress("Manifest", 0, 0, manifestUrl));
            var manifest = JsonSerializer.Deserialize(await http.GetStringAsync(manifestUrl, token).ConfigureAwait(false), ManifestContext.Default.Manifest)
                ?? throw new InvalidDataException("manifest.json deserialized to null.");

            var plan = await new UpdatePlanner().BuildAsync(
                manifest,
                _paths.GameDir,
                mode == UpdateMode.FullVerify ? UpdatePlanner.CheckMode.Full : UpdatePlanner.CheckMode.Quick,
                new Relay<UpdatePlanProgress>(p => progress.Report(new OrchestratorProgress("Checking", p.Checked, p.Total, p.CurrentFile))),
                token).ConfigureAwait(false);

            if (plan.HasWork)
            {
                // The smallest pack is the cheapest probe.
                var probePath = manifest.Files.MinBy(f => f.Source.FileSize)!.Source.FilePath;
                var ranked = await new MirrorSelector(http, _loggers.CreateLogger<MirrorSelector>())
                    .RankAsync(probePath, cfg.Mirrors, token).ConfigureAwait(false);
                var scratch = Path.Combine(_paths.GameDir, ".updater-scratch");
                var pipeline = new UpdatePipeline(
                    new DownloadService(http, _loggers.CreateLogger<DownloadService>()),
                    new MultiSourceDownloader(http, _loggers.CreateLogger<MultiSourceDownloader>()),
                    scratch,
                    _loggers.CreateLogger<UpdatePipeline>())
                {
                    Progress = new Relay<PipelineProgress>(p => progress.Report(
                        new OrchestratorProgress("Updating", p.FilesUnpacked, p.FilesTotal, p.CurrentFile, p.DownloadSpeedText))),
                };
                await pipeline.ExecuteAsync(plan, ranked.Select(r => r.Mirror).ToList(), scratch, token).ConfigureAwait(false);
            }

            _log.LogInformation("Update done: {Files} files, {Bytes} bytes fetched.", plan.FilesToFetch.Count, plan.TotalBytesToFetch);
            return new UpdateResult(true, plan.FilesToFetch.Count, plan.TotalBytesToFetch, manifest);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            _log.LogError(ex, "Update failed.");
            return new UpdateResult(false, 0, 0, new Manifest(), ex.Message);
        }
    }

    // Passes each report on at once, on the reporting thread, so none arrives after RunAsync returns.
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
