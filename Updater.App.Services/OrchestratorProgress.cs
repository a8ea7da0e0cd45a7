namespace Updater.App.Services;

// Progress payload from the orchestrator to the UI layer.
public sealed record OrchestratorProgress(string Phase, long BytesDone, long BytesTotal, string? CurrentItem = null, string? DownloadSpeed = null);

// Orchestrator's single return value.
public sealed record UpdateResult(
    bool Ok,
    int FilesUpdated,
    long BytesTransferred,
    Updater.Shared.Models.Manifest Manifest,
    string? ErrorMessage = null,
    // True once the launcher self-update has been started.
    bool SelfUpdateInitiated = false);
