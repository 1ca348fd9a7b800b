using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CalnoTor.Tunnel.Protocol;

namespace CalnoTor.Tests.Tunnel;

public class ControlChannelTests
{
    private static Task SendText(WebSocket socket, string text, WebSocketMessageType type = WebSocketMessageType.Text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), type, true, LoopbackWebSocket.Timeout());

    [Fact]
    public async Task MessagesTravelAsCamelCaseJsonTextFrames()
    {
        await using var ws = await LoopbackWebSocket.OpenAsync();
        var connector = new ControlChannel(ws.Client);
        var before = connector.LastReceivedAt;

        await connector.SendAsync(ControlMessage.Hello("caixa-1", new[] { "firebird" }), LoopbackWebSocket.Timeout());
        var buffer = new byte[4096];
        var raw = await ws.Server.ReceiveAsync(buffer, LoopbackWebSocket.Timeout());
        await SendText(ws.Server, """{"type":"open","stream":"abc","target":"firebird"}""");
        var open = await connector.ReceiveAsync(LoopbackWebSocket.Timeout());

        Assert.Equal(WebSocketMessageType.Text, raw.MessageType);
        Assert.Equal(
            """{"type":"hello","version":"1","machine":"caixa-1","targets":["firebird"]}""",
            Encoding.UTF8.GetString(buffer, 0, raw.Count));
        Assert.Equal((ControlMessage.OpenType, "abc", "firebird"), (open!.Type, open.Stream, open.Target));
        Assert.True(connector.LastReceivedAt >= before);
    }

    [Fact]
    public async Task ReceiveGivesNullOnceThePeerCloses()
    {
        await using var ws = await LoopbackWebSocket.OpenAsync();
        var relay = new ControlChannel(ws.Server);
        var connector = new ControlChannel(ws.Client);

        await connector.CloseQuietlyAsync(WebSocketCloseStatus.NormalClosure, "fim");
        await connector.CloseQuietlyAsync(WebSocketCloseStatus.NormalClosure, "de novo");

        Assert.Null(await relay.ReceiveAsync(LoopbackWebSocket.Timeout()));
    }

    [Fact]
    public async Task ReceiveRefusesBinaryEmptyInvalidAndOversizeMessages()
    {
        await using var ws = await LoopbackWebSocket.OpenAsync();
        var connector = new ControlChannel(ws.Client);

        async Task<string> Refused(string text, WebSocketMessageType type = WebSocketMessageType.Text)
        {
            await SendText(ws.Server, text, type);
            return (await Assert.ThrowsAsync<TunnelException>(() => connector.ReceiveAsync(LoopbackWebSocket.Timeout()))).Message;
        }

        Assert.Contains("texto", await Refused("{}", WebSocketMessageType.Binary));
        Assert.Contains("vazia", await Refused("null"));
        Assert.Contains("JSON", await Refused("{\"type\":"));
        Assert.Contains("limite", await Refused(new string(' ', 70 * 1024)));
    }

    [Fact]
    public async Task HeartbeatPingsAndDropsASilentSession()
    {
        await using var ws = await LoopbackWebSocket.OpenAsync();
        var relay = new ControlChannel(ws.Server);
        var connector = new ControlChannel(ws.Client);
        using var session = new CancellationTokenSource();

        var heartbeat = connector.RunHeartbeatAsync(TimeSpan.FromMilliseconds(30), TimeSpan.FromMilliseconds(300), session);
        var ping = await relay.ReceiveAsync(LoopbackWebSocket.Timeout());
        await heartbeat.WaitAsync(LoopbackWebSocket.Timeout());

        Assert.Equal(ControlMessage.PingType, ping!.Type);
        Assert.True(session.IsCancellationRequested);
    }
}
