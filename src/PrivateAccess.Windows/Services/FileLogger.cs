/*
 * Writes timestamped lines to a log file, keeps the latest ones in memory for display, and raises
 * an event for each new line.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace PrivateAccess.Windows.Services;

public sealed class FileLogger
{
    private readonly string _path;
    private readonly ConcurrentQueue<string> _recentEntries = new();

    public FileLogger(string path) => _path = path;

    public event Action<string>? EntryWritten;

    public void Info(string message) => Write("INFO", message);

    public void Error(string message) => Write("ERROR", message);

    public string GetRecentEntries() => string.Join(Environment.NewLine, _recentEntries);

    private void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.Now:u} [{level}] {message}";
        _recentEntries.Enqueue(line);

        // Trims the in-memory queue back to 200 lines, dropping the oldest first. The file keeps
        // every line.
        while (_recentEntries.Count > 200 && _recentEntries.TryDequeue(out _))
        {
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.AppendAllText(_path, line + Environment.NewLine);
        // Subscribers run on the writing thread, after the line has been appended to disk.
        EntryWritten?.Invoke(line);
    }
}
