namespace Updater.Shared.Models;

// UpdateConfig.json, read with ManifestCanonicalizer.Options (snake_case: game_start_path_eng, base_url).
public sealed class UpdateConfig
{
    public string GameStartPathEng { get; set; } = "";
    public string GameStartPathRu { get; set; } = "";
    // File name of the newest launcher build, beside UpdateConfig.json; Last names the build it replaced.
    public string Current { get; set; } = "";
    public string Last { get; set; } = "";
    public List<ConfigMirror> Mirrors { get; set; } = new();
}

public sealed class ConfigMirror
{
    public string Name { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    // Percent applied to the probe score; 100 leaves it as measured.
    public int Weight { get; set; }
}
