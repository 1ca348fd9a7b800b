using System.IO;
using System.Text;

namespace CalnoTor.Core.Debug;

/// <summary>
/// In-memory ring buffer of diagnostic log entries. Fires EntryAdded for live
/// subscribers. File logging is opt-in via ConfigureFileLogging.
/// </summary>
public sealed class DebugLogService
{
    public static DebugLogService Instance { get; } = new();

    private const int Capacity = 2000;

    private readonly object _lock = new();
    private readonly Queue<LogEntry> _buffer = new();
    private string? _logDirectory;
    private bool _fileLoggingEnabled;

    public event Action<LogEntry>? EntryAdded;

    private DebugLogService()
    {
    }

    public void ConfigureFileLogging(bool enabled, string logDirectory)
    {
        _fileLoggingEnabled = enabled;
        _logDirectory = logDirectory;
    }

    public void Log(LogCategory category, string message)
    {
        var entry = new LogEntry
        {
            Timestamp = DateTimeOffset.Now,
            Category = category,
            Message = message,
        };

        lock (_lock)
        {
            _buffer.Enqueue(entry);
            while (_buffer.Count > Capacity)
            {
                _buffer.Dequeue();
            }
        }

        EntryAdded?.Invoke(entry);

        if (_fileLoggingEnabled && _logDirectory != null)
        {
            // Serialize appends: a concurrent append from another thread fails and loses its line.
            lock (_lock)
            {
                TryWriteToFile(entry);
            }
        }
    }

    public IReadOnlyList<LogEntry> GetSnapshot()
    {
        lock (_lock)
        {
            return _buffer.ToArray();
        }
    }

    private void TryWriteToFile(LogEntry entry)
    {
        try
        {
            Directory.CreateDirectory(_logDirectory!);
            var filePath = Path.Combine(_logDirectory!, $"log-{entry.Timestamp:yyyyMMdd}.txt");
            File.AppendAllText(filePath, entry.ToString() + Environment.NewLine, new UTF8Encoding(true));
        }
        catch
        {
            // File logging is best-effort; never throw into callers.
        }
    }
}
