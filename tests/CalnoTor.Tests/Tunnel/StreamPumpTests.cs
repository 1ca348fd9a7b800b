using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using CalnoTor.Tunnel.Protocol;
using static CalnoTor.Tests.Tunnel.Loopback;

namespace CalnoTor.Tests.Tunnel;

public class StreamPumpTests
{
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

    /// <summary>O pump liga o WebSocket a uma conexão TCP; o teste faz o papel do banco do outro lado.</summary>
    private static async Task<(Loopback Ws, Socket Database, Task Pump)> StartAsync()
    {
        var ws = await OpenAsync();
        var (connection, database) = await TcpPairAsync();
        return (ws, database, StreamPump.RunAsync(new NetworkStream(connection, true), ws.Server, CancellationToken.None));
    }

    [Fact]
    public async Task PeerCloseReleasesTheConnectionAndAnswersClose()
    {
        var (ws, database, pump) = await StartAsync();
        using var _ = ws;
        using var __ = database;

        await ws.Client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, Timeout());
        await pump.WaitAsync(Timeout());

        Assert.Equal("", await Read(database));
        Assert.Equal((WebSocketMessageType.Close, ""), await Read(ws.Client));
    }
}
