// Stand-in das rotas de captura de suporte do Syvolia (o servidor real não está disponível aqui), em memória.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Syvolia.Stub;

/// <summary>
/// Rotas da captura de suporte: o lado da central que cria a captura (id e token, que a página passa
/// ao widget), a sessão de upload de cada monitor com o token da captura (401 sem ele) e a confirmação
/// (200 quando o vídeo de todo monitor anunciado chegou inteiro, 409 se não).
/// </summary>
public static class CapturaRoutes
{
    private sealed record Captura(string Id, string Token, ConcurrentDictionary<int, UploadSession> Monitores);

    private sealed record UploadRequest(long TamanhoBytes);

    private sealed record ConcluirRequest(int[]? Monitores);

    public static void MapCapturas(this WebApplication app)
    {
        var capturas = new ConcurrentDictionary<string, Captura>();

        app.MapPost("/api/siprinho/capturas", () =>
        {
            var captura = new Captura(Guid.NewGuid().ToString(), ChamadoRoutes.NewToken(), new());
            capturas[captura.Id] = captura;
            return Results.Json(new { capturaId = captura.Id, token = captura.Token }, statusCode: StatusCodes.Status201Created);
        });

        app.MapPost("/api/siprinho/capturas/{id}/monitores/{indice:int}/upload",
            async (string id, int indice, HttpRequest request, UploadSessions uploads) =>
        {
            if (!capturas.TryGetValue(id, out var captura)) return Results.NotFound(new { error = "Captura desconhecida." });
            if (!request.HasBearer(captura.Token)) return Results.Unauthorized();
            var body = await ReadAsync<UploadRequest>(request);
            if (body is null || body.TamanhoBytes <= 0) return Results.BadRequest(new { error = "Campo ausente ou malformado: tamanhoBytes." });
            if (captura.Monitores.TryGetValue(indice, out var atual) && atual.IsComplete)
                return Results.Conflict(new { error = "O vídeo deste monitor já chegou inteiro." });

            var sessao = captura.Monitores[indice] = uploads.Create(request, body.TamanhoBytes);
            return Results.Ok(new { uploadUrl = sessao.Url });
        });

        app.MapPost("/api/siprinho/capturas/{id}/concluir", async (string id, HttpRequest request) =>
        {
            if (!capturas.TryGetValue(id, out var captura)) return Results.NotFound(new { error = "Captura desconhecida." });
            if (!request.HasBearer(captura.Token)) return Results.Unauthorized();
            var anunciados = ((await ReadAsync<ConcluirRequest>(request))?.Monitores ?? []).Union(captura.Monitores.Keys).ToList();
            if (anunciados.Count == 0 || !anunciados.All(m => captura.Monitores.TryGetValue(m, out var s) && s.IsComplete))
                return Results.Conflict(new { error = "Falta o vídeo inteiro de algum monitor." });
            return Results.Ok(new { status = "recebida" });
        });
    }

    private static async Task<T?> ReadAsync<T>(HttpRequest request) where T : class
    {
        try
        {
            return await request.ReadFromJsonAsync<T>();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
