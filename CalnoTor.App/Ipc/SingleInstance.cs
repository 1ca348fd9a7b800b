using System.IO.Pipes;
using System.Text;

namespace CalnoTor.App.Ipc;

/// <summary>
/// Uma instância do widget por usuário: um mutex nomeado da sessão e um pipe nomeado por onde a segunda
/// abertura entrega o seu link <c>syvolia://</c> à primeira antes de sair.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private static readonly string Name = $"CalnoTor.Widget.{Environment.UserDomainName}.{Environment.UserName}";

    private readonly Mutex _mutex = new(false, @"Local\" + Name);
    private readonly CancellationTokenSource _cts = new();
    private bool _owns;

    /// <summary>Um link chegou de outra abertura; disparado na thread de quem chamou <see cref="StartListening"/> (a da UI).</summary>
    public event Action<string>? LinkReceived;

    public bool TryAcquire()
    {
        try
        {
            _owns = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // A instância anterior terminou sem soltar o mutex: ele passa a ser desta.
            _owns = true;
        }
        return _owns;
    }

    /// <summary>Para o <c>--restart</c>: espera a instância antiga terminar de fechar.</summary>
    public bool TryAcquireWithRetry(TimeSpan timeout, int intervalMs)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!TryAcquire())
        {
            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }
            Thread.Sleep(intervalMs);
        }
        return true;
    }

    public static bool TryForwardToPrimary(string link, int timeoutMs)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            client.Connect(timeoutMs);
            var bytes = Encoding.UTF8.GetBytes(link);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void StartListening()
    {
        var context = SynchronizationContext.Current;
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(_cts.Token);
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var link = (await reader.ReadToEndAsync(_cts.Token)).Trim();
                    if (link.Length == 0)
                    {
                        continue;
                    }
                    if (context is null)
                    {
                        LinkReceived?.Invoke(link);
                    }
                    else
                    {
                        context.Post(_ => LinkReceived?.Invoke(link), null);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // Cliente caiu no meio da entrega: segue ouvindo.
                }
            }
        });
    }

    public void Dispose()
    {
        _cts.Cancel();
        if (_owns)
        {
            _mutex.ReleaseMutex();
            _owns = false;
        }
        _mutex.Dispose();
    }
}
