using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using CalnoTor.Tunnel.Connector;
using CalnoTor.Tunnel.Protocol;

namespace CalnoTor.Connector;

/// <summary>
/// O trabalho do Connector: mantém o canal de controle com o relay (reconectando com espera
/// dobrada a cada falha), abre no destino da rede do cliente cada stream que o relay pede e
/// grava o relatório ao vivo a cada mudança e a cada heartbeat.
/// </summary>
public sealed class ConnectorRunner
{
    private static readonly string? AssemblyVersion = typeof(ConnectorRunner).Assembly.GetName().Version?.ToString(3);

    private readonly ConnectorOptions _options;
    private readonly string _relayBase;
    private readonly IReadOnlyDictionary<string, TargetEndpoint> _targets;
    private readonly string? _statusPath;
    private readonly SemaphoreSlim _streamSlots;
    private readonly object _reportLock = new();
    private ConnectorState _state = ConnectorState.Starting;
    private string? _tenant;
    private string? _lastError;
    private int _activeStreams;

    private ConnectorRunner(ConnectorOptions options, string? statusPath)
    {
        (Uri relayUri, _targets) = options.Validate();
        _options = options;
        _relayBase = relayUri.AbsoluteUri.TrimEnd('/');
        _statusPath = statusPath;
        _streamSlots = new SemaphoreSlim(options.MaxConcurrentStreams, options.MaxConcurrentStreams);
    }

    /// <summary>Roda até <paramref name="cancellationToken"/> ser cancelado; o relatório termina em <see cref="ConnectorState.Stopped"/>.</summary>
    public static async Task RunAsync(ConnectorOptions options, string? statusPath, CancellationToken cancellationToken)
    {
        var runner = new ConnectorRunner(options, statusPath);
        runner.Report();
        try
        {
            await runner.RunLoopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            runner.Update(() => runner._state = ConnectorState.Stopped);
        }
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        TimeSpan delay = _options.InitialReconnectDelay;
        Update(() => _state = ConnectorState.Connecting);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await RunSessionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                // Só o heartbeat cancela a sessão sem o serviço estar parando.
                Update(() => _lastError = "O relay parou de responder (heartbeat).");
            }
            catch (Exception exc)
            {
                Update(() => _lastError = $"Conexão com o relay falhou: {exc.Message}");
            }

            // A sessão que chegou ao welcome (também a que caiu depois dele) recomeça a espera do início.
            if (_state == ConnectorState.Connected)
            {
                delay = _options.InitialReconnectDelay;
            }
            Update(() => _state = ConnectorState.Reconnecting);
            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, _options.MaxReconnectDelay.Ticks));
        }
    }

    /// <summary>Uma sessão do canal de controle; o welcome deixa o estado em Connected.</summary>
    private async Task RunSessionAsync(CancellationToken cancellationToken)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using ClientWebSocket socket = NewSocket();
        await socket.ConnectAsync(new Uri(_relayBase + TunnelProtocol.ControlPath), session.Token).ConfigureAwait(false);

        var channel = new ControlChannel(socket);
        await channel.SendAsync(ControlMessage.Hello(Environment.MachineName, _targets.Keys.ToList()), session.Token)
            .ConfigureAwait(false);
        ControlMessage? welcome = await channel.ReceiveAsync(session.Token).ConfigureAwait(false);
        if (welcome?.Type != ControlMessage.WelcomeType)
        {
            throw new TunnelException("O relay não respondeu ao hello com welcome.");
        }
        Update(() =>
        {
            _state = ConnectorState.Connected;
            _tenant = welcome.Tenant;
        });

        // Sem mudanças, o relatório é regravado a cada heartbeat: a idade dele separa um Connector vivo de um parado.
        using var refresh = new Timer(_ => Report(), null, _options.HeartbeatInterval, _options.HeartbeatInterval);
        Task heartbeat = channel.RunHeartbeatAsync(_options.HeartbeatInterval, _options.HeartbeatTimeout, session);
        try
        {
            while (await channel.ReceiveAsync(session.Token).ConfigureAwait(false) is { } message)
            {
                if (message.Type == ControlMessage.OpenType)
                {
                    _ = OpenStreamAsync(channel, message, cancellationToken);
                }
            }
            Update(() => _lastError = "O relay encerrou o canal de controle.");
        }
        finally
        {
            session.Cancel();
            await heartbeat.ConfigureAwait(false);
            await channel.CloseQuietlyAsync(WebSocketCloseStatus.NormalClosure, "fim da sessão").ConfigureAwait(false);
        }
    }

    private async Task OpenStreamAsync(ControlChannel channel, ControlMessage open, CancellationToken cancellationToken)
    {
        if (!TunnelProtocol.IsValidStreamId(open.Stream))
        {
            return;
        }
        string stream = open.Stream!;
        if (open.Target is null || !_targets.TryGetValue(open.Target, out TargetEndpoint? endpoint))
        {
            await FailAsync(channel, stream, $"Destino desconhecido: '{open.Target}'.", cancellationToken).ConfigureAwait(false);
            return;
        }
        if (!_streamSlots.Wait(0))
        {
            await FailAsync(channel, stream, $"Limite de {_options.MaxConcurrentStreams} streams simultâneos atingido.",
                cancellationToken).ConfigureAwait(false);
            return;
        }

        Update(() => _activeStreams++);
        var tcp = new TcpClient();
        try
        {
            try
            {
                using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectTimeout.CancelAfter(_options.TargetConnectTimeout);
                await tcp.ConnectAsync(endpoint.Host, endpoint.Port, connectTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                await FailAsync(channel, stream,
                    $"O destino {endpoint} não respondeu em {_options.TargetConnectTimeout.TotalSeconds:0.#} s.",
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (SocketException exc)
            {
                await FailAsync(channel, stream, $"Não foi possível conectar em {endpoint}: {exc.Message}", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            using ClientWebSocket data = NewSocket();
            try
            {
                await data.ConnectAsync(new Uri($"{_relayBase}{TunnelProtocol.StreamPath}/{stream}"), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (WebSocketException exc)
            {
                await FailAsync(channel, stream, $"Canal de dados do relay falhou: {exc.Message}", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            await StreamPump.RunAsync(tcp.GetStream(), data, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            tcp.Dispose();
            _streamSlots.Release();
            Update(() => _activeStreams--);
        }
    }

    private async Task FailAsync(ControlChannel channel, string stream, string reason, CancellationToken cancellationToken)
    {
        Update(() => _lastError = reason);
        try
        {
            await channel.SendAsync(ControlMessage.OpenFailed(stream, reason), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exc) when (exc is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // A sessão caiu: o relay já descartou o pedido.
        }
    }

    private ClientWebSocket NewSocket()
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + _options.Token);
        return socket;
    }

    private void Update(Action change)
    {
        lock (_reportLock)
        {
            change();
            Report();
        }
    }

    /// <summary>Grava o relatório num temporário e troca de uma vez, pra quem lê nunca ver meio arquivo.</summary>
    private void Report()
    {
        if (_statusPath is null)
        {
            return;
        }
        lock (_reportLock)
        {
            var report = new ConnectorServiceReport(_state, _tenant, _lastError, _activeStreams, DateTimeOffset.UtcNow,
                AssemblyVersion);
            string temp = _statusPath + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_statusPath))!);
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(report, ConnectorServiceReport.JsonOptions));
                File.Move(temp, _statusPath, overwrite: true);
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
                // Quem lê o relatório segurou o arquivo: a próxima mudança grava de novo.
            }
        }
    }
}
