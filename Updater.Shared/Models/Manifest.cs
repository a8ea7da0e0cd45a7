using System.Text.Json.Serialization;

namespace Updater.Shared.Models;

// manifest.json, beside UpdateConfig.json on the update server: every game file and the zip pack on
// the mirrors that carries it. Read with ManifestContext, so the snake_case names are spelled out.
public sealed class Manifest
{
    [JsonPropertyName("files")] public List<FileEntry> Files { get; set; } = new();
}

public sealed class FileEntry
{
    // Relative to the game folder; '/' or '\' separators.
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("xxh3")] public string Xxh3 { get; set; } = "";
    [JsonPropertyName("check_hash")] public bool CheckHash { get; set; }
    [JsonPropertyName("quick_check")] public bool QuickCheck { get; set; }
    [JsonPropertyName("source")] public FileSource Source { get; set; } = new();
}

// The zip pack on the mirrors, relative to each mirror's base URL.
public sealed class FileSource
{
    [JsonPropertyName("file_path")] public string FilePath { get; set; } = "";
    [JsonPropertyName("file_size")] public long FileSize { get; set; }
    [JsonPropertyName("file_xxh3")] public string FileXxh3 { get; set; } = "";
}
