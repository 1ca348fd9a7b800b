using System.Globalization;

namespace CalnoTor.Core.Debug;

/// <summary>Uma entrada do log de diagnóstico.</summary>
public sealed class LogEntry
{
    public DateTimeOffset Timestamp { get; init; }

    public LogCategory Category { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>Uma linha do arquivo de log: hora, categoria e mensagem.</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Category}] {Message}");
}
