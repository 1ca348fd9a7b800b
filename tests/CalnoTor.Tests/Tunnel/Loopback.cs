using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace CalnoTor.Tests.Tunnel;

/// <summary>WebSocket real (o mesmo do ClientWebSocket e do Kestrel) sobre uma conexão TCP em 127.0.0.1.</summary>
internal sealed record Loopback(WebSocket Server, WebSocket Client) : IDisposable
{
    public static CancellationToken Timeout() => new CancellationTokenSource(10_000).Token;

    public static async Task<(Socket A, Socket B)> TcpPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var a = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await a.ConnectAsync(listener.LocalEndpoint);
        var b = await listener.AcceptSocketAsync();
        listener.Stop();
        return (a, b);
    }

    public static async Task<Loopback> OpenAsync()
    {
        var (a, b) = await TcpPairAsync();
        return new Loopback(
            WebSocket.CreateFromStream(new NetworkStream(a, true), new WebSocketCreationOptions { IsServer = true }),
            WebSocket.CreateFromStream(new NetworkStream(b, true), new WebSocketCreationOptions()));
    }

    public void Dispose()
    {
        Server.Dispose();
        Client.Dispose();
    }
}
