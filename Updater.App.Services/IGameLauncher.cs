namespace Updater.App.Services;

public interface IGameLauncher
{
    /// <summary>
    /// arguments is optional; callers may omit it or pass null.
    /// </summary>
    Task<int> LaunchGameAsync(bool isRussian, string? arguments = null);
}
