using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using CalnoTor.Tunnel.Protocol;
using static CalnoTor.Tests.Tunnel.LoopbackWebSocket;

namespace CalnoTor.Tests.Tunnel;

public class StreamPumpTests
{
    /// <summary>TCP de loopback: o pump fica com um lado, o teste faz o papel do banco no outro.</summary>
    private static async Task<(NetworkStream Connection, Socket Database)> TcpPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var database = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await database.ConnectAsync(listener.LocalEndpoint);
        var connection = new NetworkStream(await listener.AcceptSocketAsync(), ownsSocket: true);
        listener.Stop();
        return (connection, database);
    }

    private static async Task<string> Read(Socket socket)
    {
        var buffer = new byte[64];
        return Encoding.UTF8.GetString(buffer, 0, await socket.ReceiveAsync(buffer, SocketFlags.None, Timeout()));
    }

    private static async Task<(WebSocketMessageType, string)> Read(WebSocket socket)
    {
        var buffer = new byte[64];
        var result = await socket.ReceiveAsync(buffer, Timeout());
        return (result.MessageType, Encoding.UTF8.GetString(buffer, 0, result.Count));
    }

    [Fact]
    public async Task CopiesBothWaysAndClosesTheSocketWhenTheConnectionEnds()
    {
        await using var ws = await OpenAsync();
        var (connection, database) = await TcpPairAsync();
        using var _ = database;
        var pump = StreamPump.RunAsync(connection, ws.Server, CancellationToken.None);

        await database.SendAsync(Encoding.UTF8.GetBytes("linhas"), SocketFlags.None);
        Assert.Equal((WebSocketMessageType.Binary, "linhas"), await Read(ws.Client));
        await ws.Client.SendAsync(Encoding.UTF8.GetBytes("select 1"), WebSocketMessageType.Binary, true, Timeout());
        Assert.Equal("select 1", await Read(database));
        database.Shutdown(SocketShutdown.Send);
        Assert.Equal((WebSocketMessageType.Close, ""), await Read(ws.Client));
        await ws.Client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, Timeout());
        await pump.WaitAsync(Timeout());
    }

    [Fact]
    public async Task PeerCloseReleasesTheConnectionAndAnswersClose()
    {
        await using var ws = await OpenAsync();
        var (connection, database) = await TcpPairAsync();
        using var _ = database;
        var pump = StreamPump.RunAsync(connection, ws.Server, CancellationToken.None);

        await ws.Client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, Timeout());
        await pump.WaitAsync(Timeout());

        Assert.Equal("", await Read(database));
        Assert.Equal((WebSocketMessageType.Close, ""), await Read(ws.Client));
    }
}
