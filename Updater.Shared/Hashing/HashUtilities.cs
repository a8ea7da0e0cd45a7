using System.IO.Hashing;

namespace Updater.Shared.Hashing;

public static class HashUtilities
{
    // XXH3-64 of the file as 16 lower-case hex digits, the form manifest.json lists.
    public static async Task<string> Xxh3HexAsync(string path, CancellationToken ct)
    {
        var hash = new XxHash3();
        await using var stream = File.OpenRead(path);
        await hash.AppendAsync(stream, ct).ConfigureAwait(false);
        return hash.GetCurrentHashAsUInt64().ToString("x16");
    }
}
