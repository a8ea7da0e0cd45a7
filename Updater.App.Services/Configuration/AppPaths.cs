namespace Updater.App.Configuration;

// GameDir: the game folder the updater keeps in step with manifest.json.
// LauncherPath: the running launcher's own file, which the self-update compares with UpdateConfig.current.
public sealed record AppPaths(string GameDir, string LauncherPath);
