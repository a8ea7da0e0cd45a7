using System.Text.Json;

namespace Updater.Shared.Models;

public static class ManifestCanonicalizer
{
    // The update server's JSON files use snake_case names.
    public static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
}
