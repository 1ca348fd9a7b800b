using System.Net;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CalnoTor.Tests.Tunnel;

/// <summary>Par de WebSockets reais: Kestrel em 127.0.0.1 (porta livre) e um ClientWebSocket.</summary>
internal sealed class LoopbackWebSocket(WebApplication app, TaskCompletionSource release, WebSocket server, ClientWebSocket client)
    : IAsyncDisposable
{
    public WebSocket Server => server;

    public ClientWebSocket Client => client;

    public static CancellationToken Timeout() => new CancellationTokenSource(10_000).Token;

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
        await client.ConnectAsync(new Uri(app.Urls.First().Replace("http:", "ws:")), Timeout());
        return new LoopbackWebSocket(app, release, await accepted.Task.WaitAsync(Timeout()), client);
    }

    public async ValueTask DisposeAsync()
    {
        client.Dispose();
        server.Abort();
        release.TrySetResult();
        await app.DisposeAsync();
    }
}
