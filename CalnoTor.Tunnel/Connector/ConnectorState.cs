namespace CalnoTor.Tunnel.Connector;

/// <summary>Estados de conexão que o Connector relata no <see cref="ConnectorServiceReport"/>.</summary>
public enum ConnectorState
{
    Starting,
    Connecting,
    Connected,
    Reconnecting,
    Stopped,
}
