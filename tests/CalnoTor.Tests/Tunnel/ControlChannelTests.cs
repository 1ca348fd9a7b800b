using System.Net.WebSockets;
using System.Text;
using CalnoTor.Tunnel.Protocol;
using static CalnoTor.Tests.Tunnel.Loopback;

namespace CalnoTor.Tests.Tunnel;

public class ControlChannelTests
{
    private static Task Send(WebSocket socket, string text, WebSocketMessageType type = WebSocketMessageType.Text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), type, true, Timeout());

    [Fact]
    public async Task MessagesTravelAsCamelCaseJsonTextFrames()
    {
        using var ws = await OpenAsync();
        var connector = new ControlChannel(ws.Client);

        await connector.SendAsync(ControlMessage.Hello("caixa-1", new[] { "firebird" }), Timeout());
        var buffer = new byte[256];
        var raw = await ws.Server.ReceiveAsync(buffer, Timeout());
        await Send(ws.Server, """{"type":"open","stream":"abc","target":"firebird"}""");
        var open = await connector.ReceiveAsync(Timeout());

        Assert.Equal("""{"type":"hello","version":"1","machine":"caixa-1","targets":["firebird"]}""",
            Encoding.UTF8.GetString(buffer, 0, raw.Count));
        Assert.Equal((ControlMessage.OpenType, "abc", "firebird"), (open!.Type, open.Stream, open.Target));
    }

    [Fact]
    public async Task ReceiveGivesNullOnceThePeerCloses()
    {
        using var ws = await OpenAsync();
        var connector = new ControlChannel(ws.Client);

        await connector.CloseQuietlyAsync(WebSocketCloseStatus.NormalClosure, "fim");
        await connector.CloseQuietlyAsync(WebSocketCloseStatus.NormalClosure, "de novo");

        Assert.Null(await new ControlChannel(ws.Server).ReceiveAsync(Timeout()));
    }

    [Fact]
    public async Task ReceiveRefusesBinaryEmptyInvalidAndOversizeMessages()
    {
        using var ws = await OpenAsync();
        var connector = new ControlChannel(ws.Client);

        async Task<string> Refused(string text, WebSocketMessageType type = WebSocketMessageType.Text)
        {
            await Send(ws.Server, text, type);
            return (await Assert.ThrowsAsync<TunnelException>(() => connector.ReceiveAsync(Timeout()))).Message;
        }

        Assert.Contains("texto", await Refused("{}", WebSocketMessageType.Binary));
        Assert.Contains("vazia", await Refused("null"));
        Assert.Contains("JSON", await Refused("{\"type\":"));
        Assert.Contains("limite", await Refused(new string(' ', 70 * 1024)));
    }

    [Fact]
    public async Task HeartbeatPingsAndDropsASilentSession()
    {
        using var ws = await OpenAsync();
        using var session = new CancellationTokenSource();

        var heartbeat = new ControlChannel(ws.Client).RunHeartbeatAsync(
            TimeSpan.FromMilliseconds(30), TimeSpan.FromMilliseconds(300), session);

        Assert.Equal(ControlMessage.PingType, (await new ControlChannel(ws.Server).ReceiveAsync(Timeout()))!.Type);
        await heartbeat.WaitAsync(Timeout());
        Assert.True(session.IsCancellationRequested);
    }
}
