using System.Text.Json.Serialization;

namespace Updater.Shared.Models
{
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true, GenerationMode = JsonSourceGenerationMode.Default)]
    [JsonSerializable(typeof(Manifest))]
    public partial class ManifestContext : JsonSerializerContext
    {
    }
}
