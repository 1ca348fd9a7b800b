// Stand-in das sessões de upload retomável do Syvolia (chamado e captura), em memória: o servidor real não está disponível aqui.
using System.Collections.Concurrent;

namespace Syvolia.Stub;

/// <summary>Uma sessão de upload retomável: os bytes recebidos em ordem, até o tamanho anunciado.</summary>
public sealed class UploadSession(string url, long total)
{
    public string Url { get; } = url;

    public long Total { get; } = total;

    public MemoryStream Received { get; } = new();

    public bool IsComplete
    {
        get { lock (this) return Received.Length == Total; }
    }
}

/// <summary>
/// Sessões de upload retomável no lugar do GCS, para os vídeos do chamado e da captura:
/// PUT com <c>Content-Range: bytes a-b/total</c> grava em ordem (o que já tinha é ignorado, e um
/// pedaço que não é o último só fica até o múltiplo de 256 KB, como no GCS); <c>bytes */total</c>
/// pergunta o estado. 308 com <c>Range: bytes=0-N</c> enquanto falta, 200 no último byte, 404 para
/// sessão desconhecida.
/// </summary>
public sealed class UploadSessions
{
    private const int Alignment = 256 * 1024;

    private readonly ConcurrentDictionary<string, UploadSession> _sessions = new();

    public UploadSession Create(HttpRequest request, long total)
    {
        var id = Guid.NewGuid().ToString("N");
        return _sessions[id] = new UploadSession($"{request.Scheme}://{request.Host}/upload/{id}", total);
    }

    public bool TryGet(string id, out UploadSession session) => _sessions.TryGetValue(id, out session!);

    internal static async Task<IResult> PutAsync(string id, HttpContext context, UploadSessions sessions)
    {
        if (!sessions.TryGet(id, out var session)) return Results.NotFound();

        var range = context.Request.GetTypedHeaders().ContentRange;
        if (range is null || range.Length != session.Total)
        {
            return Results.BadRequest(new { error = "Content-Range ausente ou com outro tamanho total." });
        }

        using var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body);
        lock (session)
        {
            if (range.HasRange)
            {
                long from = range.From!.Value, end = range.To!.Value + 1;
                if (body.Length != end - from) return Results.BadRequest(new { error = "Corpo não bate com o Content-Range." });

                var kept = end == session.Total ? end : end / Alignment * Alignment;
                var persisted = session.Received.Length;
                if (from <= persisted && kept > persisted)
                {
                    session.Received.Write(body.GetBuffer(), (int)(persisted - from), (int)(kept - persisted));
                }
            }

            if (session.Received.Length == session.Total) return Results.Ok();
            if (session.Received.Length > 0)
            {
                context.Response.Headers.Range = $"bytes=0-{session.Received.Length - 1}";
            }
            return Results.StatusCode(308);
        }
    }
}

public static class UploadRoutes
{
    public static void MapUploads(this WebApplication app) => app.MapPut("/upload/{id}", UploadSessions.PutAsync);
}
