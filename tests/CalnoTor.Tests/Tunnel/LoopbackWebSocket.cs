using System.Net;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CalnoTor.Tests.Tunnel;

/// <summary>Par de WebSockets reais: Kestrel em 127.0.0.1 numa porta livre de um lado, ClientWebSocket do outro.</summary>
internal sealed class LoopbackWebSocket : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly TaskCompletionSource _release;

    private LoopbackWebSocket(WebApplication app, TaskCompletionSource release, WebSocket server, ClientWebSocket client)
    {
        _app = app;
        _release = release;
        Server = server;
        Client = client;
    }

    public WebSocket Server { get; }

    public ClientWebSocket Client { get; }

    public static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    public static async Task<LoopbackWebSocket> OpenAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0));
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var accepted = new TaskCompletionSource<WebSocket>(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        app.UseWebSockets();
        app.Run(async context =>
        {
            accepted.SetResult(await context.WebSockets.AcceptWebSocketAsync());
            await release.Task;
        });
        await app.StartAsync();

        var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri(app.Urls.First().Replace("http://", "ws://")), Timeout());
        return new LoopbackWebSocket(app, release, await accepted.Task.WaitAsync(Timeout()), client);
    }

    public async ValueTask DisposeAsync()
    {
        Client.Abort();
        Client.Dispose();
        Server.Abort();
        _release.TrySetResult();
        await _app.StopAsync(Timeout());
        await _app.DisposeAsync();
    }
}
