/*
 * Keeps undo information for the files a stage replaces or creates. Backup copies an existing file
 * before it is overwritten, and TrackCreated notes new paths. Rollback then undoes both, or Commit
 * discards the copies. Concurrent bags let parallel workers record entries at the same time.
 */
using System.Collections.Concurrent;

namespace Updater.Shared.Pipeline;

// Бэкапит заменяемые файлы и умеет вернуть стейджинг к состоянию до старта.
internal sealed class RollbackManager
{
    private readonly string _backupDir;
    private readonly ConcurrentBag<(string BackupPath, string OriginalPath)> _backups = new();
    private readonly ConcurrentBag<string> _createdFiles = new();

    public RollbackManager(string backupDir) => _backupDir = backupDir;

    public void Backup(string destPath)
    {
        Directory.CreateDirectory(_backupDir);
        // A GUID name keeps backups of same-named files from colliding while keeping the
        // extension; call this before overwriting destPath, since it copies the current content.
        var backupPath = Path.Combine(_backupDir, Guid.NewGuid().ToString("N") + Path.GetExtension(destPath));
        File.Copy(destPath, backupPath);
        _backups.Add((backupPath, destPath));
    }

    public void TrackCreated(string destPath) => _createdFiles.Add(destPath);

    public void Rollback()
    {
        // Created files are removed first; read-only is cleared so Delete can succeed, and each
        // failure is swallowed so the rest still run.
        foreach (var created in _createdFiles)
        {
            try
            {
                if (File.Exists(created))
                {
                    if (File.GetAttributes(created).HasFlag(FileAttributes.ReadOnly))
                        File.SetAttributes(created, File.GetAttributes(created) & ~FileAttributes.ReadOnly);
                    File.Delete(created);
                }
            }
            catch
            {
            }
        }

        foreach (var (backup, original) in _backups)
        {
            try
            {
                if (File.Exists(original) && File.GetAttributes(original).HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(original, File.GetAttributes(original) & ~FileAttributes.ReadOnly);
                // Overwrites the current file with the saved copy; backups stay on disk until
                // Commit removes them.
                File.Copy(backup, original, true);
            }
            catch
            {
            }
        }
    }

    public void Commit()
    {
        foreach (var (backup, _) in _backups)
        {
            try
            {
                if (File.Exists(backup)) File.Delete(backup);
            }
            catch
            {
            }
        }

        // Removes the whole backup folder, including anything the per-file deletes left behind.
        try
        {
            if (Directory.Exists(_backupDir))
                Directory.Delete(_backupDir, true);
        }
        catch
        {
        }
    }
}
