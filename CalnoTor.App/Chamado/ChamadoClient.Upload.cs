using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CalnoTor.Core.Chamado;

namespace CalnoTor.App.Chamado;

public sealed partial class ChamadoClient
{
    /// <summary>
    /// Sobe o arquivo pela sessão retomável: pergunta onde o envio parou e manda o resto em pedaços a
    /// partir dali, seguindo o que o servidor reconhece como gravado (um 308 pode guardar menos que o
    /// pedaço). O progresso vai em bytes. Um pedaço é tentado até <see cref="MaxChunkAttempts"/> vezes
    /// em falha passageira; a sessão expirada (Reopen) sobe direto.
    /// </summary>
    public async Task UploadFileAsync(string uploadUrl, string videoPath, long total, Action<long> progress, CancellationToken token)
    {
        var offset = await QueryPersistedAsync(uploadUrl, total, token);
        progress(offset);
        if (offset >= total) return;

        await using var file = new FileStream(videoPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buffer = new byte[ResumableUpload.ChunkSize];
        var attempts = 0;
        while (offset < total)
        {
            var length = ResumableUpload.NextChunkLength(offset, total);
            file.Position = offset;
            await file.ReadExactlyAsync(buffer.AsMemory(0, length), token);
            try
            {
                offset = await PutChunkAsync(uploadUrl, buffer, offset, length, total, token);
                attempts = 0;
            }
            catch (ChamadoException e) when (e.Failure == ChamadoFailure.RetryLater && ++attempts < MaxChunkAttempts)
            {
                continue; // o mesmo pedaço de novo; o servidor ignora o que já tinha gravado
            }
            progress(offset);
        }
    }

    /// <summary>POST de um corpo JSON com o token Bearer numa rota da API, com o mesmo prazo e as mesmas falhas de rede das outras rotas.</summary>
    internal Task<HttpResponseMessage> PostApiAsync(string url, string bearer, object body, CancellationToken token) =>
        SendApiAsync(() => new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body, options: JsonOptions),
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", bearer) },
        }, token);
}
