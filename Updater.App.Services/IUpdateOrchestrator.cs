/*
 * Declares an asynchronous update run that takes a mode, reports progress and accepts
 * cancellation.
 */
namespace Updater.App.Services;

public interface IUpdateOrchestrator
{
    Task<UpdateResult> RunAsync(UpdateMode mode, IProgress<OrchestratorProgress> progress, CancellationToken token);
}

public enum UpdateMode
{
    QuickCheck = 0,
    FullVerify = 1
}
