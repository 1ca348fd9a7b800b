namespace CalnoTor.Tunnel.Protocol;

/// <summary>Erro esperado do túnel (protocolo violado, destino bloqueado) — vira <c>open-failed</c> ou encerra a sessão com motivo claro.</summary>
public sealed class TunnelException : Exception
{
    /// <summary>
    /// Thrown for protocol violations, such as the wrong frame type, oversized messages or an empty
    /// control message.
    /// </summary>
    public TunnelException(string message) : base(message)
    {
    }

    /// <summary>
    /// Used to wrap the JsonException when a control message fails to parse.
    /// </summary>
    public TunnelException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
