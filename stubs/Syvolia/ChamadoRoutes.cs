// Stand-in das rotas de chamado do Syvolia (o servidor real não está disponível aqui), em memória.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Syvolia.Stub;

/// <summary>
/// Rotas do chamado do Syvolia: abrir (201 com id, protocolo, sessão de upload e token) e concluir
/// com o token do chamado (200 com o vídeo inteiro, 409 sem ele, 401 token errado, 404 chamado desconhecido).
/// </summary>
public static class ChamadoRoutes
{
    private sealed record Aberto(string Id, string Protocolo, string Token, UploadSession Upload);

    public static void MapChamados(this WebApplication app)
    {
        var chamados = new ConcurrentDictionary<string, Aberto>();
        var sequencia = 0;

        app.MapPost("/api/siprinho/chamados", async (HttpRequest request, UploadSessions uploads) =>
        {
            JsonElement body;
            try
            {
                body = await request.ReadFromJsonAsync<JsonElement>();
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { error = "O corpo não é JSON." });
            }

            var erro = Validar(body);
            if (erro is not null) return Results.BadRequest(new { error = erro });

            var id = Guid.NewGuid().ToString("N");
            var chamado = new Aberto(id, $"{DateTime.Now:yyyy}{Interlocked.Increment(ref sequencia):D5}", NewToken(),
                uploads.Create(request, body.GetProperty("tamanhoBytes").GetInt64()));
            chamados[id] = chamado;
            return Results.Json(new { chamadoId = id, protocolo = chamado.Protocolo, uploadUrl = chamado.Upload.Url, token = chamado.Token },
                statusCode: StatusCodes.Status201Created);
        });

        app.MapPost("/api/siprinho/chamados/{id}/concluir", (string id, HttpRequest request) =>
        {
            if (!chamados.TryGetValue(id, out var chamado)) return Results.NotFound(new { error = "Chamado desconhecido." });
            if (!request.HasBearer(chamado.Token)) return Results.Unauthorized();
            if (!chamado.Upload.IsComplete) return Results.Conflict(new { error = "O vídeo ainda não chegou inteiro." });
            return Results.Ok(new { protocolo = chamado.Protocolo, status = "aberto" });
        });
    }

    internal static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    internal static bool HasBearer(this HttpRequest request, string token) =>
        request.Headers.Authorization.ToString() == "Bearer " + token;

    /// <summary>O motivo da recusa, ou null se o corpo serve.</summary>
    private static string? Validar(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) return "O corpo precisa ser um objeto.";
        foreach (var campo in new[] { "maquina", "usuarioWindows", "versaoWidget", "tela" })
        {
            if (!body.TryGetProperty(campo, out var valor) || valor.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(valor.GetString()))
                return $"Campo obrigatório ausente: {campo}.";
        }
        if (!body.TryGetProperty("tamanhoBytes", out var tamanho) || tamanho.ValueKind != JsonValueKind.Number || !tamanho.TryGetInt64(out var bytes) || bytes <= 0)
            return "Campo ausente ou malformado: tamanhoBytes.";
        return null;
    }
}
