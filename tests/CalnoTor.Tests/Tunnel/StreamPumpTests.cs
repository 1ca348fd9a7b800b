using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using CalnoTor.Tunnel.Protocol;

namespace CalnoTor.Tests.Tunnel;

public class StreamPumpTests
{
    /// <summary>Conexão TCP de loopback: o pump fica com um lado, o teste faz o papel do banco no outro.</summary>
    private static async Task<(NetworkStream Connection, Socket Database)> TcpPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var database = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var accept = listener.AcceptSocketAsync();
            await database.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
            return (new NetworkStream(await accept, ownsSocket: true), database);
        }
        finally
        {
            listener.Stop();
        }
    }

    private static async Task<(WebSocketMessageType Type, string Text)> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[1024];
        var result = await socket.ReceiveAsync(buffer, LoopbackWebSocket.Timeout());
        return (result.MessageType, Encoding.UTF8.GetString(buffer, 0, result.Count));
    }

    private static async Task<string> ReceiveAsync(Socket socket)
    {
        var buffer = new byte[1024];
        var count = await socket.ReceiveAsync(buffer, SocketFlags.None, LoopbackWebSocket.Timeout());
        return Encoding.UTF8.GetString(buffer, 0, count);
    }

    [Fact]
    public async Task CopiesBothWaysAndClosesTheSocketWhenTheConnectionEnds()
    {
        await using var ws = await LoopbackWebSocket.OpenAsync();
        var (connection, database) = await TcpPairAsync();
        using var _ = database;
        var pump = StreamPump.RunAsync(connection, ws.Server, CancellationToken.None);

        await database.SendAsync(Encoding.UTF8.GetBytes("linhas"), SocketFlags.None);
        var fromDatabase = await ReceiveAsync(ws.Client);
        await ws.Client.SendAsync(Encoding.UTF8.GetBytes("select 1"), WebSocketMessageType.Binary, true, LoopbackWebSocket.Timeout());
        var toDatabase = await ReceiveAsync(database);
        database.Shutdown(SocketShutdown.Send);
        var close = await ReceiveAsync(ws.Client);
        await ws.Client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, LoopbackWebSocket.Timeout());
        await pump.WaitAsync(LoopbackWebSocket.Timeout());

        Assert.Equal((WebSocketMessageType.Binary, "linhas"), fromDatabase);
        Assert.Equal("select 1", toDatabase);
        Assert.Equal(WebSocketMessageType.Close, close.Type);
    }

    [Fact]
    public async Task PeerCloseReleasesTheConnectionAndAnswersClose()
    {
        await using var ws = await LoopbackWebSocket.OpenAsync();
        var (connection, database) = await TcpPairAsync();
        using var _ = database;
        var pump = StreamPump.RunAsync(connection, ws.Server, CancellationToken.None);

        await ws.Client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, LoopbackWebSocket.Timeout());
        await pump.WaitAsync(LoopbackWebSocket.Timeout());

        Assert.Equal("", await ReceiveAsync(database));
        Assert.Equal(WebSocketMessageType.Close, (await ReceiveAsync(ws.Client)).Type);
    }

    [Fact]
    public async Task TextFrameOnTheDataChannelEndsThePumpWithoutThrowing()
    {
        await using var ws = await LoopbackWebSocket.OpenAsync();
        var (connection, database) = await TcpPairAsync();
        using var _ = database;
        var pump = StreamPump.RunAsync(connection, ws.Server, CancellationToken.None);

        await ws.Client.SendAsync(Encoding.UTF8.GetBytes("x"), WebSocketMessageType.Text, true, LoopbackWebSocket.Timeout());
        await pump.WaitAsync(LoopbackWebSocket.Timeout());

        Assert.Equal("", await ReceiveAsync(database));
        Assert.Equal(WebSocketMessageType.Close, (await ReceiveAsync(ws.Client)).Type);
    }
}
