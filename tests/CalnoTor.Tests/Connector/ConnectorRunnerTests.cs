using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CalnoTor.Connector;
using CalnoTor.Tunnel.Connector;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Relay.Stub;

namespace CalnoTor.Tests.Connector;

/// <summary>O Connector de verdade, em processo, pelo relay stand-in até um "banco" TCP de loopback.</summary>
public sealed class ConnectorRunnerTests : IAsyncDisposable
{
    private const string Token = "segredo-da-loja";

    private readonly string _statusPath = Path.Combine(Path.GetTempPath(), $"connector-{Guid.NewGuid():N}.json");
    private readonly TcpListener _database = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private Task _connector = Task.CompletedTask;

    public ConnectorRunnerTests() => _database.Start();

    private static CancellationToken Timeout() => new CancellationTokenSource(5_000).Token;

    private static async Task<WebApplication> StartRelayAsync(string targets, int port = 0)
    {
        var app = RelayStub.Build(["--urls", $"http://127.0.0.1:{port}", "--Tenant", "loja-teste", "--Token", Token,
            "--Targets", targets]);
        await app.StartAsync();
        return app;
    }

    private static async Task StopRelayAsync(WebApplication relay)
    {
        await relay.StopAsync();
        await relay.DisposeAsync();
    }

    private static int Port(WebApplication relay, string target) => relay.Services.GetRequiredService<RelayHub>().Ports[target];

    private void StartConnector(WebApplication relay, string database, int maxStreams = 32)
    {
        var options = new ConnectorOptions
        {
            RelayUrl = relay.Urls.First().Replace("http:", "ws:"),
            Token = Token,
            Targets = { ["pg"] = database },
            MaxConcurrentStreams = maxStreams,
            InitialReconnectDelay = TimeSpan.FromMilliseconds(50),
            HeartbeatInterval = TimeSpan.FromMilliseconds(100),
        };
        _connector = ConnectorRunner.RunAsync(options, _statusPath, _stop.Token);
    }

    private async Task<ConnectorServiceReport> StatusAsync(Func<ConnectorServiceReport, bool> condition)
    {
        CancellationToken timeout = Timeout();
        while (true)
        {
            try
            {
                var report = JsonSerializer.Deserialize<ConnectorServiceReport>(File.ReadAllText(_statusPath),
                    ConnectorServiceReport.JsonOptions)!;
                if (condition(report))
                {
                    return report;
                }
            }
            catch (FileNotFoundException)
            {
            }
            await Task.Delay(20, timeout);
        }
    }

    private static async Task<Socket> ClientAsync(WebApplication relay, string target)
    {
        var client = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await client.ConnectAsync(IPAddress.Loopback, Port(relay, target));
        return client;
    }

    private static async Task<string> Read(Socket socket)
    {
        var buffer = new byte[64];
        return Encoding.UTF8.GetString(buffer, 0, await socket.ReceiveAsync(buffer, SocketFlags.None, Timeout()));
    }

    [Fact]
    public async Task BytesMakeTheRoundTripAndStreamsOverTheLimitAreRefusedUntilOneEnds()
    {
        WebApplication relay = await StartRelayAsync("pg=0");
        StartConnector(relay, _database.LocalEndpoint.ToString()!, maxStreams: 1);
        await StatusAsync(report => report.State == ConnectorState.Connected);

        using (Socket client = await ClientAsync(relay, "pg"))
        using (Socket database = await _database.AcceptSocketAsync(Timeout()))
        {
            await client.SendAsync(Encoding.UTF8.GetBytes("select 1"), SocketFlags.None);
            Assert.Equal("select 1", await Read(database));
            await database.SendAsync(Encoding.UTF8.GetBytes("linhas"), SocketFlags.None);
            Assert.Equal("linhas", await Read(client));
            await StatusAsync(report => report.ActiveStreams == 1);

            using Socket extra = await ClientAsync(relay, "pg");
            Assert.Equal("", await Read(extra));
            Assert.Contains("Limite de 1", (await StatusAsync(_ => true)).LastError);
        }
        await StatusAsync(report => report.ActiveStreams == 0);

        using Socket again = await ClientAsync(relay, "pg");
        using Socket reached = await _database.AcceptSocketAsync(Timeout());
        await StopRelayAsync(relay);
    }

    [Fact]
    public async Task UnknownAndUnreachableTargetsAreRefused()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        string unreachable = closed.LocalEndpoint.ToString()!;
        closed.Stop();
        WebApplication relay = await StartRelayAsync("pg=0,ausente=0");
        StartConnector(relay, unreachable);
        await StatusAsync(report => report.State == ConnectorState.Connected);

        using Socket unknown = await ClientAsync(relay, "ausente");
        Assert.Equal("", await Read(unknown));
        Assert.Contains("'ausente'", (await StatusAsync(_ => true)).LastError);

        using Socket down = await ClientAsync(relay, "pg");
        Assert.Equal("", await Read(down));
        Assert.Contains(unreachable, (await StatusAsync(_ => true)).LastError);
        await StopRelayAsync(relay);
    }

    [Fact]
    public async Task StatusFollowsTheRelayGoingAwayAndComingBack()
    {
        WebApplication relay = await StartRelayAsync("pg=0");
        int port = new Uri(relay.Urls.First()).Port;
        StartConnector(relay, _database.LocalEndpoint.ToString()!);

        var connected = await StatusAsync(report => report.State == ConnectorState.Connected);
        Assert.Equal("loja-teste", connected.Tenant);
        await StatusAsync(report => report.State == ConnectorState.Connected && report.UpdatedAt > connected.UpdatedAt);

        await StopRelayAsync(relay);
        var reconnecting = await StatusAsync(report => report.State == ConnectorState.Reconnecting);
        Assert.NotNull(reconnecting.LastError);

        relay = await StartRelayAsync("pg=0", port);
        await StatusAsync(report => report.State == ConnectorState.Connected);
        _stop.Cancel();
        await _connector.WaitAsync(Timeout());
        Assert.Equal(ConnectorState.Stopped, (await StatusAsync(_ => true)).State);
        await StopRelayAsync(relay);
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _connector.WaitAsync(Timeout());
        _database.Stop();
        File.Delete(_statusPath);
    }
}
