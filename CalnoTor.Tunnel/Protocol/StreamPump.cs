using System.Buffers;
using System.Net.WebSockets;

namespace CalnoTor.Tunnel.Protocol;

/// <summary>
/// Liga um WebSocket binário a uma conexão (stream TCP ou pipe), copiando nas duas direções.
/// Cada direção roda numa task própria e as duas são sempre observadas no fim, então uma
/// exceção do lado que já fechou não fica solta.
/// <para>O pump descarta a conexão ao terminar e manda o CLOSE do WebSocket; o socket em si
/// continua sendo do chamador.</para>
/// </summary>
public static class StreamPump
{
    /// <summary>
    /// Each read from the connection is sent as one binary message of at most 32 KiB.
    /// </summary>
    private const int BufferSize = 32 * 1024;

    private static readonly TimeSpan CloseGracePeriod = TimeSpan.FromSeconds(2);

    public static async Task RunAsync(
        Stream connection,
        WebSocket socket,
        CancellationToken cancellationToken)
    {
        // Linked, so both the caller's token and the internal cancel stop both copies.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task toSocket = CopyToSocketAsync(connection, socket, cts.Token);
        Task toConnection = CopyToConnectionAsync(socket, connection, cts.Token);

        // Se a conexão acabou primeiro (EOF), manda o CLOSE e dá um prazo pra a outra direção
        // puxar o resto. Se ela não terminar sozinha, encerra.
        Task first = await Task.WhenAny(toSocket, toConnection).ConfigureAwait(false);
        // The connection hit EOF first. The socket side is half-closed, and the peer gets up to 2
        // s to send what is left.
        if (first == toSocket)
        {
            await CloseOutputQuietlyAsync(socket).ConfigureAwait(false);
            // CancellationToken.None, so the grace delay ends only through its own timeout or when
            // toConnection finishes.
            await Task.WhenAny(toConnection, Task.Delay(CloseGracePeriod, CancellationToken.None))
                .ConfigureAwait(false);
        }

        // Cancelled before the dispose so pending reads and writes stop rather than fault on a
        // disposed stream.
        cts.Cancel();
        // Fecha a conexão (não o socket): se o pump também estivesse copiando na outra direção,
        // isso aborta o read pendente em vez de vazar o handle da conexão.
        await connection.DisposeAsync().ConfigureAwait(false);
        // Failures in either direction are swallowed here. RunAsync never rethrows a copy error.
        await ObserveAsync(toSocket).ConfigureAwait(false);
        await ObserveAsync(toConnection).ConfigureAwait(false);

        // Se o que acabou primeiro foi a direção socket→conexão (o outro lado fechou), manda o
        // CLOSE por último, depois que a conexão já foi.
        if (first == toConnection)
        {
            // Here the peer closed first. Our CLOSE goes out only after the connection is
            // disposed.
            await CloseOutputQuietlyAsync(socket).ConfigureAwait(false);
        }
    }

    private static async Task CopyToSocketAsync(Stream connection, WebSocket socket, CancellationToken cancellationToken)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            while (true)
            {
                // Rent may return a larger array, so reads are capped at BufferSize.
                int read = await connection.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    return;
                }
                await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary,
                        endOfMessage: true, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static async Task CopyToConnectionAsync(WebSocket socket, Stream connection, CancellationToken cancellationToken)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            while (true)
            {
                // Fragments are written out as they arrive. Message boundaries are not kept, only
                // the byte order.
                ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(0, BufferSize),
                        cancellationToken)
                    .ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                // A text frame ends this direction. The exception is absorbed by ObserveAsync.
                if (result.MessageType != WebSocketMessageType.Binary)
                {
                    throw new TunnelException("O canal de dados só aceita mensagens binárias.");
                }
                await connection.WriteAsync(buffer.AsMemory(0, result.Count), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static async Task CloseOutputQuietlyAsync(WebSocket socket)
    {
        if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
        {
            return;
        }
        try
        {
            using var timeout = new CancellationTokenSource(CloseGracePeriod);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, statusDescription: null, timeout.Token)
                .ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private static async Task ObserveAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
