namespace Updater.Shared.IO;

public static class SafePath
{
    // Full path of a relative path ('/' or '\' separators) under root; throws when the result would
    // leave root, as "../x" or a rooted path does.
    public static string ResolveUnderRoot(string root, string relative)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('\\', '/')));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Path '{relative}' leaves '{root}'.");
        }
        return full;
    }
}
