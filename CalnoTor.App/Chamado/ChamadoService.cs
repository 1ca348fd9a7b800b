using System.Diagnostics;
using System.IO;
using CalnoTor.App.Integration;
using CalnoTor.Core.Chamado;
using CalnoTor.Core.Debug;

namespace CalnoTor.App.Chamado;

/// <summary>
/// Grava a tela em vídeo: um clique começa a gravação, outro para. Ao parar, guarda a gravação,
/// abre o chamado e sobe o vídeo.
/// Se o envio não der certo, o widget guarda os dados e a gravação na pasta do usuário e tenta de novo a
/// cada dez minutos, até abrir o chamado.
/// </summary>
public sealed class ChamadoService : IDisposable
{
    /// <summary>A gravação para sozinha e sobe aos 5 minutos.</summary>
    public static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(5);

    /// <summary>Espera depois de iniciar antes de mandar a primeira leva de gravações pendentes.</summary>
    private static readonly TimeSpan FirstSendDelay = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(10);

    private readonly PendingChamadoStore _store = PendingChamadoStore.CreateDefault();
    private readonly ChamadoClient _client;
    private readonly Func<string> _apiBaseUrl;
    private readonly CancellationTokenSource _cts = new();
    private readonly System.Windows.Threading.DispatcherTimer _retryTimer;
    private readonly System.Windows.Threading.DispatcherTimer _limitTimer;

    private Recording? _recording;
    private bool _isSending;
    private bool _sendAgain;

    public ChamadoService(string widgetVersion, Func<string> apiBaseUrl)
    {
        _client = new ChamadoClient(widgetVersion);
        _apiBaseUrl = apiBaseUrl;
        _retryTimer = new System.Windows.Threading.DispatcherTimer { Interval = RetryInterval };
        _retryTimer.Tick += (_, _) => SendPendingAsync();
        _limitTimer = new System.Windows.Threading.DispatcherTimer { Interval = MaxDuration };
        _limitTimer.Tick += (_, _) =>
        {
            Log("Gravação chegou aos 5 minutos: parando e enviando.");
            StopAndSendAsync();
        };
    }

    /// <summary>Se este Windows permite gravar a tela; sem a gravação não há chamado.</summary>
    public static bool IsSupported => ScreenRecorder.IsSupported();

    /// <summary>Tem uma gravação rodando agora.</summary>
    public bool IsRecording => _recording is not null;

    /// <summary>Tem uma gravação rodando ou subindo; não convém pedir mais de um chamado de uma vez.</summary>
    public bool IsBusy => _recording is not null || _isSending;

    /// <summary>Há quanto a gravação roda; pra janela exibir o tempo, não pra contar o limite.</summary>
    public TimeSpan Elapsed => _recording?.Clock.Elapsed ?? TimeSpan.Zero;

    /// <summary>A gravação mudou de estado (começou, parou, foi descartada); pra janela redesenhar o botão.</summary>
    public event Action? RecordingChanged;

    /// <summary>Avisos pro usuário: o envio começou, o chamado foi aberto ou algo falhou.</summary>
    public event Action<IntegrationResult>? Notify;

    /// <summary>Limpa as gravações antigas e começa a reenviar as pendentes.</summary>
    public void Start()
    {
        CleanUpStale();
        _retryTimer.Start();
        SendPendingAfterDelayAsync();
    }

    /// <summary>
    /// Começa a gravar o monitor indicado; não faz nada se já houver uma gravação rodando.
    /// </summary>
    public async Task StartRecordingAsync(nint monitor, string? description, ChamadoContext context)
    {
        if (_recording is not null) return;

        var localId = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}";
        var videoPath = _store.NewVideoPath(localId);
        Directory.CreateDirectory(_store.Directory);

        ScreenRecorder recorder;
        try
        {
            recorder = await ScreenRecorder.StartAsync(monitor, videoPath);
        }
        catch
        {
            TryDelete(videoPath);
            throw;
        }

        _recording = new Recording(
            recorder, localId, videoPath, description, context,
            Clock: Stopwatch.StartNew(), StartedAt: DateTimeOffset.Now);
        _limitTimer.Start();

        Log($"Gravando a tela ({recorder.Size.Width}x{recorder.Size.Height}) em {videoPath}.");
        RecordingChanged?.Invoke();
    }

    /// <summary>Para a gravação que estiver rodando e sobe o chamado; no segundo gesto e no limite de 5 min.</summary>
    public async Task StopAndSendAsync()
    {
        var recording = await StopRecordingAsync();
        if (recording is null) return;

        var size = new FileInfo(recording.VideoPath).Length;
        var chamado = new PendingChamado
        {
            LocalId = recording.LocalId,
            VideoPath = recording.VideoPath,
            SizeBytes = size,
            DurationSeconds = (int)Math.Round(recording.Clock.Elapsed.TotalSeconds),
            RecordedAt = recording.StartedAt,
            Description = string.IsNullOrWhiteSpace(recording.Description)
                ? null
                : recording.Description.Trim(),
            MachineName = Environment.MachineName,
            WindowsUser = Environment.UserName,
            WidgetVersion = recording.Context.WidgetVersion,
            ErpName = recording.Context.ErpName,
            PageUrl = WithoutQuery(recording.Context.PageUrl),
            Screen = $"{recording.Recorder.Size.Width}x{recording.Recorder.Size.Height}"
        };
        _store.Save(chamado);

        Log($"Gravação de {chamado.DurationSeconds} s pronta ({size / 1024} KB). Enviando o chamado.");
        Notify?.Invoke(IntegrationResult.Ok(
            "Enviando o chamado", "A gravação sobe em segundo plano. Pode continuar usando o computador."));
        await SendPendingAsync();
    }

    /// <summary>Para a gravação e apaga o vídeo, sem abrir chamado; quem pediu passou pela confirmação.</summary>
    public async Task DiscardRecordingAsync()
    {
        var recording = await StopRecordingAsync();
        if (recording is null) return;
        TryDelete(recording.VideoPath);
        Log("Gravação descartada pelo usuário.");
    }

    /// <summary>Encerra o gravador e fecha o arquivo; só então o vídeo é válido para subir.</summary>
    private async Task<Recording?> StopRecordingAsync()
    {
        var recording = _recording;
        if (recording is null) return null;

        _recording = null;
        _limitTimer.Stop();
        recording.Clock.Stop();
        RecordingChanged?.Invoke();

        try
        {
            await recording.Recorder.StopAsync();
            return recording;
        }
        catch (Exception e)
        {
            LogError($"Falha ao finalizar a gravação: {e}");
            TryDelete(recording.VideoPath);
            Notify?.Invoke(IntegrationResult.Fail(
                "Não foi possível salvar a gravação", e.Message));
            return null;
        }
    }

    /// <summary>
    /// Uma gravação que o widget não conseguiu subir na hora segue na pasta; só sai de lá depois
    /// que o chamado é concluído no servidor.
    /// </summary>
    private async Task SendPendingAfterDelayAsync()
    {
        try
        {
            await Task.Delay(FirstSendDelay, _cts.Token);
            await SendPendingAsync();
        }
        catch (OperationCanceledException)
        {
            // o widget encerrou; a próxima execução retoma
        }
    }

    private async Task SendPendingAsync()
    {
        if (_isSending)
        {
            _sendAgain = true; // chegou gravação nova enquanto enviava; a rodada atual repete no fim
            return;
        }
        _isSending = true;
        try
        {
            do
            {
                _sendAgain = false;
                foreach (var chamado in _store.LoadAll())
                {
                    if (_cts.IsCancellationRequested) return;
                    await SendAsync(chamado);
                }
            } while (_sendAgain);
        }
        finally
        {
            _isSending = false;
        }
    }

    private async Task SendAsync(PendingChamado chamado)
    {
        var token = _cts.Token;
        var apiBaseUrl = _apiBaseUrl();

        try
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    await SendOnceAsync(chamado, apiBaseUrl, token);
                    return;
                }
                catch (ChamadoException e) when (e.Failure == ChamadoFailure.Reopen && attempt == 0)
                {
                    // O servidor pediu pra abrir de novo: esquece a abertura anterior e abre de novo com
                    // o mesmo vídeo; se falhar outra vez, o erro segue pros catches de fora.
                    Log($"{e.Message} Abrindo o chamado de novo com o mesmo vídeo.");
                    chamado.ResetOpening();
                    _store.Save(chamado);
                }
            }
        }
        catch (ChamadoException e) when (e.Failure == ChamadoFailure.Rejected)
        {
            // A Syvolia recusou de vez: não adianta repetir, e a gravação não pode ficar pra sempre.
            LogError($"Chamado {chamado.LocalId} descartado: {e.Message}");
            _store.Delete(chamado);
            Notify?.Invoke(IntegrationResult.Fail("O chamado não foi aceito", e.Message));
        }
        catch (ChamadoException e)
        {
            LogError($"Envio do chamado {chamado.LocalId} fica pra depois: {e.Message}");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // encerramento do widget; o próximo ciclo retoma
        }
        catch (Exception e)
        {
            LogError($"Falha inesperada ao enviar o chamado {chamado.LocalId}: {e}");
        }
    }

    private async Task SendOnceAsync(PendingChamado chamado, string apiBaseUrl, CancellationToken token)
    {
        if (!chamado.IsOpened)
        {
            await _client.OpenAsync(apiBaseUrl, chamado, token);
            _store.Save(chamado);
            Log($"Chamado #{chamado.Protocolo} aberto no Syvolia; subindo o vídeo ({chamado.SizeBytes / 1024} KB).");
        }

        if (!chamado.Uploaded)
        {
            var reportedAt = Stopwatch.StartNew();
            await _client.UploadAsync(chamado, sent =>
            {
                // De 1 em 1 porcento o log lotaria por vídeo.
                if (reportedAt.Elapsed < TimeSpan.FromSeconds(15) || sent == 0) return;
                reportedAt.Restart();
                Log($"Chamado #{chamado.Protocolo}: {sent * 100 / Math.Max(1, chamado.SizeBytes)}% do vídeo enviado.");
            }, token);
            chamado.Uploaded = true;
            _store.Save(chamado);
        }

        try
        {
            var protocolo = await _client.ConcludeAsync(apiBaseUrl, chamado, token);
            _store.Delete(chamado);
            Log($"Chamado #{protocolo} enviado ao time da Syvolia.");
            Notify?.Invoke(IntegrationResult.Ok(
                $"Chamado #{protocolo} aberto", "O time da Syvolia recebeu a gravação."));
        }
        finally
        {
            if (!chamado.Uploaded) _store.Save(chamado); // guarda o avanço pra retomar
        }
    }

    private void CleanUpStale()
    {
        try
        {
            foreach (var chamado in _store.LoadAll())
            {
                if (DateTimeOffset.Now - chamado.RecordedAt <= PendingChamadoStore.MaxAge) continue;
                LogError($"Chamado {chamado.LocalId} não foi enviado em " +
                         $"{PendingChamadoStore.MaxAge.TotalDays:0} dias; a gravação foi apagada.");
                _store.Delete(chamado);
            }
            _store.DeleteOrphanVideos(_store.LoadAll().Select(c => c.VideoPath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LogError("Falha ao limpar chamados antigos: " + e.Message);
        }
    }

    private static string? WithoutQuery(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return null;

        return uri.GetLeftPart(UriPartial.Path);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // a pasta do usuário apagada no meio, ou a limpeza normal, dão conta
        }
    }

    private static void Log(string message) =>
        DebugLogService.Instance.Log(LogCategory.Chamado, message);

    private static void LogError(string message) =>
        DebugLogService.Instance.Log(LogCategory.Erro, message);

    public void Dispose()
    {
        _cts.Cancel();
        _retryTimer.Stop();
        _limitTimer.Stop();
        _client.Dispose();
    }

    /// <summary>Uma gravação em andamento.</summary>
    private sealed record Recording(
        ScreenRecorder Recorder, string LocalId, string VideoPath, string? Description,
        ChamadoContext Context, Stopwatch Clock, DateTimeOffset StartedAt);
}
