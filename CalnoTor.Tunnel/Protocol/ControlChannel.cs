using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;

namespace CalnoTor.Tunnel.Protocol;

/// <summary>
/// Canal de controle: uma mensagem JSON por frame de texto do WebSocket. O envio é serializado
/// porque o client abre vários streams na mesma sessão. O heartbeat derruba sessões mudas no
/// meio (NAT que morre, rede do café que troca de IP) pra o Connector reconectar logo em vez
/// de esperar o TCP keepalive do Windows, que leva minutos.
/// </summary>
public sealed class ControlChannel
{
    /// <summary>
    /// The limit applies to the reassembled message and is checked after each fragment. A fragment
    /// can push past 64 KiB by less than 4096 bytes before the throw.
    /// </summary>
    private const int MaxMessageBytes = 64 * 1024;

    private readonly WebSocket _socket;
    /// <summary>
    /// WebSocket allows only one pending send. The heartbeat and the stream handling share this
    /// channel.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Starts at construction, so the heartbeat does not kill a new session before its first
    /// message arrives.
    /// </summary>
    private long _lastReceivedTicks = DateTimeOffset.UtcNow.UtcTicks;

    public ControlChannel(WebSocket socket)
    {
        _socket = socket;
    }

    /// <summary>
    /// The tick count is written by the receive loop and read by the heartbeat task. Interlocked
    /// keeps the 64-bit read whole on 32-bit runtimes.
    /// </summary>
    public DateTimeOffset LastReceivedAt => new(Interlocked.Read(ref _lastReceivedTicks), TimeSpan.Zero);

    public async Task SendAsync(ControlMessage message, CancellationToken cancellationToken)
    {
        // Serialized before taking the lock so the lock is held only while sending.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message, ControlMessage.SerializerOptions);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Lê a próxima mensagem de controle. Retorna <c>null</c> quando o lado de lá fechou o WebSocket.</summary>
    public async Task<ControlMessage?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>(1024);
        while (true)
        {
            ValueWebSocketReceiveResult result = await _socket.ReceiveAsync(buffer.GetMemory(4096), cancellationToken)
                .ConfigureAwait(false);
            // A Close arriving mid-message returns null and throws away the partial fragments.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            if (result.MessageType != WebSocketMessageType.Text)
            {
                throw new TunnelException("O canal de controle só aceita mensagens de texto.");
            }

            buffer.Advance(result.Count);
            if (buffer.WrittenCount > MaxMessageBytes)
            {
                throw new TunnelException("Mensagem de controle maior que o limite.");
            }
            if (result.EndOfMessage)
            {
                break;
            }
        }

        // Updated only after a complete, valid-sized text message of any type, not only ping.
        Interlocked.Exchange(ref _lastReceivedTicks, DateTimeOffset.UtcNow.UtcTicks);

        try
        {
            // The literal "null" deserializes to null and is rejected as an empty message.
            return JsonSerializer.Deserialize<ControlMessage>(buffer.WrittenSpan, ControlMessage.SerializerOptions)
                   ?? throw new TunnelException("Mensagem de controle vazia.");
        }
        catch (JsonException exc)
        {
            throw new TunnelException("Mensagem de controle não é um JSON válido.", exc);
        }
    }

    /// <summary>
    /// Manda ping a cada <paramref name="interval"/>. Se nada chegou do lado de lá em
    /// <paramref name="timeout"/>, a sessão é considerada morta e cancelada — o caller (Connector)
    /// reconecta. Termina quando a sessão é cancelada.
    /// </summary>
    public async Task RunHeartbeatAsync(TimeSpan interval, TimeSpan timeout, CancellationTokenSource session)
    {
        try
        {
            while (!session.IsCancellationRequested)
            {
                // The first check runs one full interval after the start, never right away.
                await Task.Delay(interval, session.Token).ConfigureAwait(false);
                if (DateTimeOffset.UtcNow - LastReceivedAt > timeout)
                {
                    // Only cancels the session token. Closing the socket is left to whoever owns
                    // the session.
                    session.Cancel();
                    return;
                }
                await SendAsync(ControlMessage.Ping(), session.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Envio falhou: a sessão já caiu por outro lado.
            session.Cancel();
        }
    }

    /// <summary>Fechamento best-effort: nunca lança, porque roda num finally de cleanup.</summary>
    public async Task CloseQuietlyAsync(WebSocketCloseStatus status, string description)
    {
        // A close can be sent only from Open or CloseReceived. In any other state this does
        // nothing.
        if (_socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
        {
            return;
        }
        try
        {
            // Limited to 2 s so cleanup cannot hang on a peer that has stopped responding.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _socket.CloseOutputAsync(status, description, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
