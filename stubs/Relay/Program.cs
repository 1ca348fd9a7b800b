// Stand-in do relay do Syvolia (o servidor que recebe o Connector da caixa e leva até ele as
// conexões do Syvolia ao banco do ERP): não é o relay real, que não está disponível aqui. Faz o
// trabalho de verdade com o protocolo da biblioteca do túnel, para um só tenant: cada `nome=porta`
// de Targets vira uma porta em 127.0.0.1 que chega ao destino `nome` do Connector.
// Uso: dotnet run --project stubs/Relay -- --urls http://127.0.0.1:5090 --Tenant loja-teste --Token segredo --Targets postgres=15432
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using CalnoTor.Tunnel.Protocol;

namespace Relay.Stub;

public static class RelayStub
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var hub = new RelayHub(
            builder.Configuration["Tenant"] ?? "loja-teste",
            builder.Configuration["Token"] ?? throw new InvalidOperationException("Informe --Token."),
            ParseTargets(builder.Configuration["Targets"] ?? ""));
        builder.Services.AddSingleton(hub);
        builder.Services.AddHostedService(_ => hub);

        var app = builder.Build();
        app.Lifetime.ApplicationStopping.Register(hub.Stop);
        app.UseWebSockets();
        app.Map(TunnelProtocol.ControlPath, hub.AcceptConnectorAsync);
        app.Map(TunnelProtocol.StreamPath + "/{stream}", hub.AcceptStreamAsync);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();

    /// <summary><c>postgres=15432,firebird=13050</c> (porta 0: uma livre, lida em <see cref="RelayHub.Ports"/>).</summary>
    private static Dictionary<string, int> ParseTargets(string text)
    {
        var targets = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string item in text.Split(',', ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = item.Split('=', 2);
            if (parts.Length != 2 || !TunnelProtocol.IsValidName(parts[0]) || !int.TryParse(parts[1], out int port))
            {
                throw new InvalidOperationException($"Destino inválido em --Targets: '{item}' (use nome=porta).");
            }
            targets[parts[0]] = port;
        }
        return targets;
    }
}

/// <summary>Estado do relay: o Connector conectado, as portas dos clientes e os streams à espera do canal de dados.</summary>
public sealed class RelayHub(string tenant, string token, IReadOnlyDictionary<string, int> targets) : IHostedService
{
    private static readonly TimeSpan StreamWait = TimeSpan.FromSeconds(10);

    private readonly Dictionary<string, int> _ports = new(StringComparer.Ordinal);
    private readonly List<TcpListener> _listeners = [];
    private readonly ConcurrentDictionary<string, TcpClient> _pending = new();
    private readonly CancellationTokenSource _stopping = new();
    private ControlChannel? _connector;

    /// <summary>Porta real de cada destino em 127.0.0.1.</summary>
    public IReadOnlyDictionary<string, int> Ports => _ports;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach ((string name, int port) in targets)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _listeners.Add(listener);
            _ports[name] = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptClientsAsync(listener, name);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Stop();
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _stopping.Cancel();
        _listeners.ForEach(listener => listener.Stop());
    }

    public async Task AcceptConnectorAsync(HttpContext context)
    {
        if (!Authorized(context))
        {
            return;
        }
        using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
        var channel = new ControlChannel(socket);
        using var session = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _stopping.Token);
        Task heartbeat = Task.CompletedTask;
        try
        {
            if ((await channel.ReceiveAsync(session.Token))?.Type != ControlMessage.HelloType)
            {
                return;
            }
            _connector = channel;
            await channel.SendAsync(ControlMessage.Welcome(tenant), session.Token);
            heartbeat = channel.RunHeartbeatAsync(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(60), session);
            while (await channel.ReceiveAsync(session.Token) is { } message)
            {
                if (message.Type == ControlMessage.OpenFailedType && message.Stream is not null
                    && _pending.TryRemove(message.Stream, out TcpClient? client))
                {
                    client.Dispose();
                }
            }
        }
        catch (Exception exc) when (exc is OperationCanceledException or WebSocketException or TunnelException)
        {
        }
        finally
        {
            Interlocked.CompareExchange(ref _connector, null, channel);
            session.Cancel();
            await heartbeat;
            await channel.CloseQuietlyAsync(WebSocketCloseStatus.NormalClosure, "relay encerrado");
        }
    }

    public async Task AcceptStreamAsync(HttpContext context)
    {
        if (!Authorized(context))
        {
            return;
        }
        string? stream = context.Request.RouteValues["stream"] as string;
        if (!TunnelProtocol.IsValidStreamId(stream) || !_pending.TryRemove(stream!, out TcpClient? client))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        using (client)
        {
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            await StreamPump.RunAsync(client.GetStream(), socket, _stopping.Token);
        }
    }

    private bool Authorized(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return false;
        }
        if (context.Request.Headers.Authorization != "Bearer " + token)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return false;
        }
        return true;
    }

    private async Task AcceptClientsAsync(TcpListener listener, string name)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stopping.Token);
            }
            catch (Exception exc) when (exc is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = OpenAsync(client, name);
        }
    }

    /// <summary>Pede ao Connector o stream e espera o canal de dados; sem ele (ou com open-failed) o cliente é fechado.</summary>
    private async Task OpenAsync(TcpClient client, string name)
    {
        string stream = TunnelProtocol.NewStreamId();
        _pending[stream] = client;
        try
        {
            ControlChannel connector = _connector ?? throw new TunnelException("Nenhum Connector conectado.");
            await connector.SendAsync(ControlMessage.Open(stream, name), _stopping.Token);
            await Task.Delay(StreamWait, _stopping.Token);
        }
        catch (Exception exc) when (exc is OperationCanceledException or WebSocketException or TunnelException)
        {
        }
        finally
        {
            // Também quando o canal do Connector já foi descartado: o cliente não fica aberto à toa.
            if (_pending.TryRemove(stream, out _))
            {
                client.Dispose();
            }
        }
    }
}
