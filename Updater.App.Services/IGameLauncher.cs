namespace Updater.App.Services;

public interface IGameLauncher
{
    /// <summary>
    /// gameExePath is optional; callers may omit it or pass null.
    /// </summary>
    Task<int> LaunchGameAsync(bool forceL2Path, string? gameExePath = null);
}
