// Stand-in do servidor de downloads do CalnoTor (https://updates.example/downloads/calnotor), que não
// está disponível aqui. Monta update.json e update-beta.json com os pacotes da pasta dada em
// --Atualizacoes:Pacotes=<pasta>, organizada como <pasta>/<versão>/<chave>.<ext> (ex.: 1.5.0/x64.exe,
// 1.6.0-beta.1/x64-legado.exe), no envelope que SignedUpdateManifest lê, assinado com dev-signing-key.pem.
// O widget aceita pacotes só por https: rode com --urls https://... e aponte CALNOTOR_UPDATE_URL para
// https://<host>/downloads/calnotor.
using System.Security.Cryptography;
using System.Text.Json;

namespace Syvolia.Stub;

public static class UpdateRoutes
{
    private const string Root = "/downloads/calnotor";

    private sealed record Pacote(string Versao, string Chave, string Arquivo, string Caminho, long Tamanho, string Sha256);

    public static void MapAtualizacoes(this WebApplication app)
    {
        // Tamanho e SHA-256 valem como estavam na partida; o arquivo é servido como estiver no disco.
        var pasta = app.Configuration["Atualizacoes:Pacotes"];
        var pacotes = pasta is not null && Directory.Exists(pasta) ? LerPacotes(pasta) : [];
        var chave = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dev-signing-key.pem"));

        app.MapGet($"{Root}/update.json", (HttpRequest request) => Feed(request, pacotes, chave, beta: false));
        app.MapGet($"{Root}/update-beta.json", (HttpRequest request) => Feed(request, pacotes, chave, beta: true));
        app.MapGet($"{Root}/pacotes/{{versao}}/{{arquivo}}", (string versao, string arquivo) =>
            pacotes.FirstOrDefault(p => p.Versao == versao && p.Arquivo == arquivo) is { } pacote
                ? Results.File(pacote.Caminho, "application/octet-stream")
                : Results.NotFound());
    }

    private static List<Pacote> LerPacotes(string pasta) =>
        Directory.EnumerateDirectories(pasta).SelectMany(dir => Directory.EnumerateFiles(dir).Select(arquivo =>
        {
            using var stream = File.OpenRead(arquivo);
            return new Pacote(Path.GetFileName(dir), Path.GetFileNameWithoutExtension(arquivo), Path.GetFileName(arquivo),
                arquivo, stream.Length, Convert.ToHexString(SHA256.HashData(stream)));
        })).ToList();

    private static IResult Feed(HttpRequest request, List<Pacote> pacotes, string chavePem, bool beta)
    {
        var doFeed = pacotes.Where(p => p.Versao.Contains("-beta.", StringComparison.OrdinalIgnoreCase) == beta).ToList();
        if (doFeed.Count == 0)
        {
            return Results.NotFound();
        }

        // Dentro de um feed as versões são todas beta ou todas lançamento: basta ordenar versão e número do beta.
        var versao = doFeed.MaxBy(p => (Version.Parse(p.Versao.Split('-')[0]), int.Parse(p.Versao.Split('.')[^1])))!.Versao;
        var manifesto = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = versao,
            packages = doFeed.Where(p => p.Versao == versao).ToDictionary(p => p.Chave, p => new
            {
                url = $"{request.Scheme}://{request.Host}{Root}/pacotes/{Uri.EscapeDataString(versao)}/{Uri.EscapeDataString(p.Arquivo)}",
                sha256 = p.Sha256,
                size = p.Tamanho,
            }),
        });

        using var chave = ECDsa.Create();
        chave.ImportFromPem(chavePem);
        var assinatura = chave.SignData(manifesto, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return Results.Json(new { manifest = Convert.ToBase64String(manifesto), signature = Convert.ToBase64String(assinatura) });
    }
}
