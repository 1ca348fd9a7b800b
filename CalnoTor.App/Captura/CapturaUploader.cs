using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using CalnoTor.App.Chamado;
using CalnoTor.Core.Captura;
using CalnoTor.Core.Debug;

namespace CalnoTor.App.Captura;

/// <summary>
/// Sobe as capturas de suporte gravadas, como o chamado faz. Cada rodada: <see cref="PendingCapturaStore.Prune"/>
/// primeiro; depois, por captura, cada monitor ainda não enviado pede a sua sessão de upload
/// (<c>POST {api}/api/siprinho/capturas/{id}/monitores/{n}/upload</c>, Bearer token da captura, corpo
/// <c>{tamanhoBytes, duracaoSeg}</c>, resposta <c>{uploadUrl}</c>), sobe o vídeo pelo upload retomável do
/// <see cref="ChamadoClient"/> e fica marcado; com todos no ar confirma
/// (<c>POST {api}/api/siprinho/capturas/{id}/concluir</c>, corpo <c>{monitores: [n...]}</c>) e apaga a captura.
/// O que falha espera a rodada seguinte, a cada dez minutos. Uso pelo painel: <c>new(versão, () =&gt; origem da
/// home, PendingCapturaStore.CreateDefault())</c>; <see cref="Start"/> uma vez (apaga os vídeos órfãos e liga as
/// rodadas); <see cref="Enqueue"/> com a captura terminada (vídeos fechados); <see cref="Dispose"/> ao fechar.
/// </summary>
public sealed class CapturaUploader : IDisposable
{
    private static readonly TimeSpan FirstSendDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(10);

    private readonly PendingCapturaStore _store;
    private readonly Func<string> _apiBaseUrl;
    private readonly ChamadoClient _client;
    private readonly SemaphoreSlim _round = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private Timer? _timer;

    public CapturaUploader(string widgetVersion, Func<string> apiBaseUrl, PendingCapturaStore store)
    {
        _apiBaseUrl = apiBaseUrl;
        _store = store;
        _client = new ChamadoClient(widgetVersion);
    }

    /// <summary>Apaga os vídeos sem captura e liga as rodadas: a primeira daqui a pouco, depois a cada dez minutos.</summary>
    public void Start()
    {
        _store.DeleteOrphanVideos(_store.LoadAll().SelectMany(c => c.Monitores).Select(m => m.VideoPath));
        _timer = new Timer(_ => _ = SendPendingAsync(), null, FirstSendDelay, RetryInterval);
    }

    /// <summary>Guarda a captura terminada e já tenta subir.</summary>
    public Task Enqueue(PendingCaptura captura)
    {
        _store.Save(captura);
        return SendPendingAsync();
    }

    /// <summary>Uma rodada: limpa o que passou da validade ou do limite e sobe as pendentes, a mais antiga primeiro.</summary>
    public async Task SendPendingAsync()
    {
        var token = _cts.Token;
        try
        {
            await _round.WaitAsync(token);
        }
        catch (OperationCanceledException)
        {
            return; // o widget encerrou
        }

        try
        {
            foreach (var captura in _store.Prune(DateTimeOffset.Now))
            {
                if (token.IsCancellationRequested) return;
                await SendAsync(captura, token);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LogError("Falha ao ler as capturas pendentes: " + e.Message);
        }
        finally
        {
            _round.Release();
        }
    }

    private async Task SendAsync(PendingCaptura captura, CancellationToken token)
    {
        try
        {
            var apiBaseUrl = _apiBaseUrl();
            foreach (var monitor in captura.Monitores.Where(m => !m.Uploaded))
            {
                if (monitor.UploadUrl is null)
                {
                    monitor.UploadUrl = await RequestUploadUrlAsync(apiBaseUrl, captura, monitor, token);
                    _store.Save(captura);
                }

                try
                {
                    await _client.UploadFileAsync(monitor.UploadUrl, monitor.VideoPath, monitor.SizeBytes, _ => { }, token);
                }
                catch (ChamadoException e) when (e.Failure == ChamadoFailure.Reopen)
                {
                    monitor.UploadUrl = null; // sessão expirada: a próxima rodada pede outra
                    _store.Save(captura);
                    throw;
                }
                monitor.Uploaded = true;
                _store.Save(captura);
            }

            await ConfirmAsync(apiBaseUrl, captura, token);
            _store.Delete(captura);
            Log($"Captura {captura.CapturaId} recebida pela central ({captura.Monitores.Count} monitor(es)).");
        }
        catch (ChamadoException e)
        {
            LogError($"Envio da captura {captura.CapturaId} fica pra próxima rodada: {e.Message}");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // encerramento do widget; a próxima execução retoma
        }
        catch (Exception e)
        {
            LogError($"Falha inesperada ao enviar a captura {captura.CapturaId}: {e}");
        }
    }

    private async Task<string> RequestUploadUrlAsync(string apiBaseUrl, PendingCaptura captura, PendingCapturaMonitor monitor, CancellationToken token)
    {
        using var response = await _client.PostApiAsync(
            $"{apiBaseUrl}/api/siprinho/capturas/{Uri.EscapeDataString(captura.CapturaId)}/monitores/{monitor.Indice}/upload",
            captura.Token, new { tamanhoBytes = monitor.SizeBytes, duracaoSeg = monitor.DurationSeconds }, token);
        EnsureSuccess(response);
        var session = await response.Content.ReadFromJsonAsync<UploadSessionResponse>(cancellationToken: token);
        return string.IsNullOrEmpty(session?.UploadUrl)
            ? throw new ChamadoException(ChamadoFailure.RetryLater, "Resposta sem URL de upload da central.")
            : session.UploadUrl;
    }

    private async Task ConfirmAsync(string apiBaseUrl, PendingCaptura captura, CancellationToken token)
    {
        using var response = await _client.PostApiAsync($"{apiBaseUrl}/api/siprinho/capturas/{Uri.EscapeDataString(captura.CapturaId)}/concluir",
            captura.Token, new { monitores = captura.Monitores.Select(m => m.Indice) }, token);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            // algum vídeo não chegou inteiro: todos voltam a subir, e a consulta da sessão pula o que já está lá
            captura.Monitores.ForEach(m => m.Uploaded = false);
            _store.Save(captura);
        }
        EnsureSuccess(response);
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        throw new ChamadoException(ChamadoFailure.RetryLater, response.StatusCode == HttpStatusCode.Unauthorized
            ? "A central recusou o token da captura."
            : $"A central respondeu HTTP {(int)response.StatusCode}.");
    }

    private static void Log(string message) => DebugLogService.Instance.Log(LogCategory.Chamado, message);

    private static void LogError(string message) => DebugLogService.Instance.Log(LogCategory.Erro, message);

    public void Dispose()
    {
        _cts.Cancel();
        _timer?.Dispose();
        _client.Dispose();
    }

    private sealed record UploadSessionResponse(string? UploadUrl);
}
