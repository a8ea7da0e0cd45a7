/*
 * Writes log entries from any number of category loggers to one append-mode UTF-8 file. The
 * provider owns the single StreamWriter, and after construction every write goes through one lock.
 * FileLogger instances only filter by level and format the message before handing it to the
 * provider. FileLoggerFactory forwards logger creation and disposal to that same provider, so the
 * provider must outlive the loggers it hands out.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Updater.App.Services;

// Minimal file logger.
// Thread-safe: multiple concurrent loggers share the same underlying stream via a lock.
public sealed class FileLoggerProvider : IDisposable
{
    private readonly string _logPath;
    private readonly StreamWriter _writer;
    private readonly object _lock = new();

    public FileLoggerProvider(string logPath)
    {
        _logPath = logPath;
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        // FileShare.Read lets other processes read the log while it is open. AutoFlush pushes each
        // line out immediately, so the file stays current after every entry.
        _writer = new StreamWriter(
            new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.Read),
            Encoding.UTF8)
        { AutoFlush = true };
        WriteEntry("APP", "Started");
    }

    public ILogger CreateLogger(string category) => new FileLogger(this, category);

    public void Dispose()
    {
        // Holding the lock keeps a concurrent Write from using the writer while it is being
        // disposed.
        lock (_lock)
        {
            WriteEntry("APP", "Shutting down");
            _writer.Dispose();
        }
    }

    internal void Write(string category, LogLevel level, string message, Exception? ex)
    {
        // LogLevel.None and any value outside the enum fall to "???".
        var levelStr = level switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???",
        };

        lock (_lock)
        {
            WriteEntry(levelStr, message, ex);
        }
    }

    private void WriteEntry(string level, string message, Exception? ex = null)
    {
        // Each entry is one line holding the local time to the millisecond, the bracketed level
        // tag and the message; the category is not written.
        _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        if (ex is not null)
        {
            // Exception details go on indented lines below the entry. Only the first
            // InnerException is written, and any deeper chain is dropped.
            _writer.WriteLine($"  {ex.GetType().Name}: {ex.Message}");
            if (ex.StackTrace is { } st)
            {
                _writer.WriteLine($"  {st}");
            }
            if (ex.InnerException is not null)
            {
                _writer.WriteLine($"  Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                if (ex.InnerException.StackTrace is { } inner)
                {
                    _writer.WriteLine($"  {inner}");
                }
            }
        }
    }
}

public sealed class FileLogger : ILogger
{
    private readonly FileLoggerProvider _provider;
    private readonly string _category;

    public FileLogger(FileLoggerProvider provider, string category) => (_provider, _category) = (provider, category);

    /// <summary>
    /// Scopes are not supported, so scope state never reaches the file.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Only Trace entries are dropped; Debug through Critical pass.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }
        _provider.Write(_category, logLevel, formatter(state, exception), exception);
    }
}

public sealed class FileLoggerFactory : ILoggerFactory
{
    private readonly FileLoggerProvider _provider;

    public FileLoggerFactory(FileLoggerProvider provider) => _provider = provider;

    /// <summary>
    /// Disposing the factory closes the shared provider and its file for every logger created from
    /// it.
    /// </summary>
    public void Dispose() => _provider.Dispose();

    public ILogger CreateLogger(string category) => _provider.CreateLogger(category);

    /// <summary>
    /// Added providers are ignored, so all output goes to the one file.
    /// </summary>
    public void AddProvider(ILoggerProvider provider) { }
}
