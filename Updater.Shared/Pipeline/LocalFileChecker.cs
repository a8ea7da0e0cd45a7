/*
 * Decides whether a file under a root folder matches a manifest entry, checking existence and size
 * first and hashing the content only when the entry has a hash.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Updater.Shared.Hashing;
using Updater.Shared.IO;
using Updater.Shared.Models;

namespace Updater.Shared.Pipeline;

public sealed class LocalFileChecker
{
    public async Task<bool> CheckAsync(string rootPath, FileEntry entry, UpdatePlanner.CheckMode mode, CancellationToken ct)
    {
        string abs;
        // Any failure to resolve the path counts as a mismatch.
        try { abs = SafePath.ResolveUnderRoot(rootPath, entry.Path); }
        catch { return false; }
        var fi = new FileInfo(abs);
        if (!fi.Exists) return false;
        if (fi.Length != entry.Size) return false;
        // With no recorded hash, the size alone decides.
        if (string.IsNullOrEmpty(entry.Xxh3)) return true;
        var h = await HashUtilities.Xxh3HexAsync(abs, ct).ConfigureAwait(false);
        return string.Equals(h, entry.Xxh3, StringComparison.OrdinalIgnoreCase);
    }
}
