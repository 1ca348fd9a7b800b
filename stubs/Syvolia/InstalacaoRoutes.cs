// Stand-in das rotas de instalação do Siprinho no Syvolia (registro, sinal e aceite da gravação), em memória.
// Rotas só do stand-in: POST /stub/instalacoes/{id}/atualizacao[?forcar=false] faz os próximos sinais pedirem uma atualização,
// GET /stub/instalacoes/{id} mostra o que a instalação mandou.
using System.Collections.Concurrent;

namespace Syvolia.Stub;

public static class InstalacaoRoutes
{
    public sealed record RegisterBody(string MaquinaHash, string? Maquina, string? UsuarioWindows, string? VersaoWidget, string? Erp, int? Monitores);

    public sealed record UsoHora(string Dia, int Hora, string UsuarioWindows, int SegAberto, int SegVisivel, int SegCanal);

    public sealed record Evento(string Tipo, DateTime Em, string UsuarioWindows);

    public sealed record AtualizacaoAtendida(string PedidoEm, string Resultado, string Versao, string Detalhe);

    public sealed record SinalBody(
        string? UsuarioWindows, string? VersaoWidget, int? Monitores, string? Pagina, string? Estado, string EnvioId,
        List<UsoHora>? Uso, List<Evento>? Eventos, string? Nome, AtualizacaoAtendida? Atualizacao,
        System.Text.Json.JsonElement? Recursos, bool? PodeGravar);

    public sealed record AceiteBody(string Versao, string? Sha256, bool Aceito, string? UsuarioWindows);

    public sealed record Aceite(string Versao, bool Aceito, DateTimeOffset Em);

    public sealed record Pedido(bool Forcar, string PedidoEm);

    public sealed class Instalacao
    {
        public required string Id { get; init; }
        public required string MaquinaHash { get; init; }
        public string Token { get; set; } = string.Empty;
        public RegisterBody? Registro { get; set; }
        public List<string> Envios { get; } = [];
        public List<UsoHora> Uso { get; } = [];
        public List<Evento> Eventos { get; } = [];
        public SinalBody? UltimoSinal { get; set; }
        public Aceite? Aceite { get; set; }
        public string? Sha256 { get; set; }
        public Pedido? Atualizacao { get; set; }
    }

    public static void MapInstalacoes(this WebApplication app)
    {
        var porId = new ConcurrentDictionary<string, Instalacao>();

        app.MapPost("/api/siprinho/instalacoes", (RegisterBody body) =>
        {
            Instalacao instalacao;
            lock (porId)
            {
                instalacao = porId.Values.FirstOrDefault(i => i.MaquinaHash == body.MaquinaHash)
                    ?? porId.GetOrAdd(Guid.NewGuid().ToString("N"), id => new Instalacao { Id = id, MaquinaHash = body.MaquinaHash });
            }
            lock (instalacao)
            {
                // Registrar de novo troca o token: o antigo deixa de valer.
                instalacao.Token = Guid.NewGuid().ToString("N");
                instalacao.Registro = body;
                return Results.Created($"/api/siprinho/instalacoes/{instalacao.Id}", new { instalacaoId = instalacao.Id, token = instalacao.Token });
            }
        });

        app.MapPost("/api/siprinho/instalacoes/{id}/sinal", (string id, HttpRequest request, SinalBody body) =>
        {
            if (Autorizada(porId, id, request) is not { } instalacao)
                return Results.Unauthorized();

            lock (instalacao)
            {
                // O mesmo envioId chega de novo quando o widget não viu a resposta: guarda uma vez só.
                if (!instalacao.Envios.Contains(body.EnvioId))
                {
                    instalacao.Envios.Add(body.EnvioId);
                    instalacao.Uso.AddRange(body.Uso ?? []);
                    instalacao.Eventos.AddRange(body.Eventos ?? []);
                }
                instalacao.UltimoSinal = body;
                return Results.Ok(new { aceite = instalacao.Aceite, atualizacao = instalacao.Atualizacao });
            }
        });

        app.MapPost("/api/siprinho/instalacoes/{id}/aceite", (string id, HttpRequest request, AceiteBody body) =>
        {
            if (Autorizada(porId, id, request) is not { } instalacao)
                return Results.Unauthorized();

            lock (instalacao)
            {
                instalacao.Aceite = new Aceite(body.Versao, body.Aceito, DateTimeOffset.UtcNow);
                instalacao.Sha256 = body.Sha256;
                return Results.Ok(instalacao.Aceite);
            }
        });

        app.MapPost("/stub/instalacoes/{id}/atualizacao", (string id, bool? forcar) =>
        {
            if (!porId.TryGetValue(id, out var instalacao))
                return Results.NotFound();
            lock (instalacao)
            {
                instalacao.Atualizacao = new Pedido(forcar ?? true, DateTimeOffset.UtcNow.ToString("O"));
                return Results.Ok(instalacao.Atualizacao);
            }
        });

        app.MapGet("/stub/instalacoes/{id}", (string id) =>
        {
            if (!porId.TryGetValue(id, out var instalacao))
                return Results.NotFound();
            lock (instalacao)
            {
                return Results.Ok(instalacao);
            }
        });
    }

    private static Instalacao? Autorizada(ConcurrentDictionary<string, Instalacao> porId, string id, HttpRequest request) =>
        porId.TryGetValue(id, out var instalacao) && request.HasBearer(instalacao.Token)
            ? instalacao
            : null;
}
