using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalnoTor.Core.Chamado;

namespace CalnoTor.App.Chamado;

/// <summary>
/// Conversa com o Syvolia em duas vias: as rotas do próprio Syvolia para abrir e concluir o chamado,
/// e a sessão de upload retomável do GCS para levar o vídeo.
///
/// O vídeo sai em pedaços por requisições PUT na sessão retomável. O progresso conta só os bytes
/// que o GCS reconhece como gravados. Quando a sessão expira ou some, a falha pede para reabrir
/// o chamado.
/// </summary>
public sealed partial class ChamadoClient : IDisposable
{
    private static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(30);
    private const int MaxChunkAttempts = 4;
    private static readonly TimeSpan ChunkTimeout = TimeSpan.FromMinutes(5);

    private readonly HttpClient _http;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public ChamadoClient(string widgetVersion)
    {
        _http = new HttpClient(new HttpClientHandler
        {
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            AllowAutoRedirect = false,
        }) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"CalnoTor/{widgetVersion}");
    }

    /// <summary>
    /// Abre o chamado e grava nele o que o Syvolia devolveu: o id, o protocolo, a URL de upload e o
    /// token. O token é do chamado, e a conclusão usa a mesma credencial.
    /// </summary>
    public async Task OpenAsync(string apiBaseUrl, PendingChamado chamado, CancellationToken token)
    {
        var body = new OpenRequest(chamado.Description, chamado.MachineName, chamado.WindowsUser,
            chamado.WidgetVersion, chamado.ErpName, chamado.PageUrl, chamado.Screen,
            chamado.DurationSeconds, chamado.SizeBytes);

        using var response = await SendApiAsync(() => new HttpRequestMessage(
            HttpMethod.Post, apiBaseUrl + "/api/siprinho/chamados")
        {
            Content = JsonContent.Create(body, options: JsonOptions),
        }, token);

        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            var reason = await ReadErrorAsync(response, token);
            throw new ChamadoException(ChamadoFailure.Rejected, $"O Syvolia recusou o chamado: {reason}");
        }
        if (response.StatusCode != HttpStatusCode.Created)
        {
            var reason = await ReadErrorAsync(response, token);
            throw new ChamadoException(ChamadoFailure.RetryLater,
                $"O Syvolia não abriu o chamado agora (HTTP {(int)response.StatusCode}): {reason}");
        }

        var opened = await response.Content.ReadFromJsonAsync<OpenResponse>(JsonOptions, token)
            ?? throw new ChamadoException(ChamadoFailure.RetryLater, "Resposta vazia do Syvolia ao abrir o chamado.");
        if (string.IsNullOrEmpty(opened.ChamadoId) || string.IsNullOrEmpty(opened.UploadUrl) || string.IsNullOrEmpty(opened.Token))
            throw new ChamadoException(ChamadoFailure.RetryLater, "Resposta incompleta do Syvolia ao abrir o chamado.");

        chamado.ChamadoId = opened.ChamadoId;
        chamado.Protocolo = opened.Protocolo;
        chamado.UploadUrl = opened.UploadUrl;
        chamado.Token = opened.Token;
    }

    /// <inheritdoc cref="UploadFileAsync"/>
    public Task UploadAsync(PendingChamado chamado, Action<long> progress, CancellationToken token) =>
        UploadFileAsync(chamado.UploadUrl, chamado.VideoPath, chamado.SizeBytes, progress, token);

    /// <summary>
    /// Pede ao Syvolia para concluir o chamado. Em 200 devolve o protocolo; em 409 o vídeo não chegou
    /// por inteiro e o envio é desmarcado para ser repetido depois; 401 e 404 pedem reabrir.
    /// </summary>
    public async Task<string> ConcludeAsync(string apiBaseUrl, PendingChamado chamado, CancellationToken token)
    {
        using var response = await SendApiAsync(() => new HttpRequestMessage(
            HttpMethod.Post, apiBaseUrl + "/api/siprinho/chamados/" + Uri.EscapeDataString(chamado.ChamadoId) + "/concluir")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", chamado.Token) },
        }, token);

        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                var concluded = await response.Content.ReadFromJsonAsync<ConcludeResponse>(JsonOptions, token);
                return concluded?.Protocolo ?? chamado.Protocolo;
            case HttpStatusCode.Conflict:
                chamado.Uploaded = false;  // vídeo incompleto: a chamada seguinte repete o upload
                throw new ChamadoException(ChamadoFailure.RetryLater, "O Syvolia ainda não encontrou o vídeo inteiro.");
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.NotFound:
                throw new ChamadoException(ChamadoFailure.Reopen, "O Syvolia não reconheceu o chamado.");
            default:
                throw new ChamadoException(ChamadoFailure.RetryLater, $"O Syvolia não concluiu o chamado agora (HTTP {(int)response.StatusCode}).");
        }
    }

    /// <summary>
    /// Pergunta onde o upload parou: um PUT sem corpo, com `Content-Range: bytes *&#47;total`, que
    /// devolve os bytes que o GCS reconhece como gravados.
    /// </summary>
    private async Task<long> QueryPersistedAsync(string uploadUrl, long total, CancellationToken token)
    {
        using var response = await SendUploadAsync(uploadUrl,
            VideoContent(Array.Empty<byte>(), 0, ResumableUpload.StatusContentRange(total)), ApiTimeout, token);
        return ReadUploadProgress(response, total);
    }

    /// <summary>
    /// Manda um pedaço e devolve o que o GCS reconheceu como gravado, que em 308 não é
    /// necessariamente o pedaço inteiro.
    /// </summary>
    private async Task<long> PutChunkAsync(string uploadUrl, byte[] buffer, long offset, int length, long total, CancellationToken token)
    {
        using var response = await SendUploadAsync(uploadUrl,
            VideoContent(buffer, length, ResumableUpload.ChunkContentRange(offset, length, total)), ChunkTimeout, token);
        return ReadUploadProgress(response, total);
    }

    /// <summary>
    /// Interpretação do retorno de um PUT ou da consulta: 200/201 fecham o envio, em 308 o GCS
    /// informa o intervalo gravado, 404 e 410 indicam sessão expirada e os demais são tentáveis.
    /// </summary>
    private static long ReadUploadProgress(HttpResponseMessage response, long total) => (int)response.StatusCode switch
    {
        200 or 201 => total,
        308 => ResumableUpload.ParsePersistedBytes(
            response.Headers.TryGetValues("Range", out var ranges) ? string.Join(",", ranges) : null),
        404 or 410 => throw new ChamadoException(ChamadoFailure.Reopen,
            $"A sessão de upload do vídeo expirou (HTTP {(int)response.StatusCode})."),
        int status => throw new ChamadoException(ChamadoFailure.RetryLater,
            $"O GCS recusou o pedaço do vídeo (HTTP {status})."),
    };

    private static ByteArrayContent VideoContent(byte[] buffer, int length, string contentRange)
    {
        var content = new ByteArrayContent(buffer, 0, length);
        content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
        content.Headers.TryAddWithoutValidation("Content-Range", contentRange);
        return content;
    }

    /// <summary>
    /// O PUT do vídeo recebe seu próprio tempo limite, fora dos 30 s das rotas da API. O token de
    /// cancelamento continua interrompendo o upload na hora.
    /// </summary>
    private async Task<HttpResponseMessage> SendUploadAsync(string uploadUrl, HttpContent content, TimeSpan timeout, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = content };
        return await SendAsync(request, timeout, token);
    }

    private async Task<HttpResponseMessage> SendApiAsync(Func<HttpRequestMessage> createRequest, CancellationToken token)
    {
        using var request = createRequest();
        return await SendAsync(request, ApiTimeout, token);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, TimeSpan timeout, CancellationToken token)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeoutSource.CancelAfter(timeout);
        try
        {
            return await _http.SendAsync(request, timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new ChamadoException(ChamadoFailure.RetryLater, "Tempo esgotado falando com o servidor.");
        }
        catch (HttpRequestException e)
        {
            throw new ChamadoException(ChamadoFailure.RetryLater, "Sem conexão com o servidor: " + e.Message, e);
        }
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(JsonOptions, token);
            if (!string.IsNullOrWhiteSpace(error?.Error)) return error.Error;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or HttpRequestException)
        {
            // corpo que não é o JSON da API: cai no motivo do próprio HTTP
        }
        return response.ReasonPhrase ?? $"HTTP {(int)response.StatusCode}";
    }

    public void Dispose() => _http.Dispose();

    private sealed record OpenRequest(
        [property: JsonPropertyName("descricao")] string Descricao,
        [property: JsonPropertyName("maquina")] string Maquina,
        [property: JsonPropertyName("usuarioWindows")] string UsuarioWindows,
        [property: JsonPropertyName("versaoWidget")] string VersaoWidget,
        [property: JsonPropertyName("erp")] string Erp,
        [property: JsonPropertyName("pagina")] string Pagina,
        [property: JsonPropertyName("tela")] string Tela,
        [property: JsonPropertyName("duracaoSeg")] int DuracaoSeg,
        [property: JsonPropertyName("tamanhoBytes")] long TamanhoBytes);

    private sealed record OpenResponse(
        string ChamadoId,
        string? Protocolo,
        string UploadUrl,
        string Token);

    private sealed record ConcludeResponse(
        string Protocolo,
        string Status);

    private sealed record ErrorResponse(
        string? Error,
        string? Code);
}
