namespace Updater.Shared.IO;

public static class AtomicFile
{
    // One rename over the destination; callers keep source on the same volume as dest.
    public static void Replace(string source, string dest) => File.Move(source, dest, overwrite: true);
}
