using System.Net.Http.Headers;
using System.Net.Http.Json;
using CalnoTor.App.Captura;
using CalnoTor.App.Chamado;
using CalnoTor.Core.Captura;
using Microsoft.AspNetCore.Builder;
using Syvolia.Stub;

namespace CalnoTor.Tests.Captura;

/// <summary>CapturaUploader contra o stand-in do Syvolia em loopback.</summary>
public sealed class CapturaUploadTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calnotor-captura-" + Guid.NewGuid().ToString("N"));
    private readonly WebApplication _server = SyvoliaStub.Build(["--urls", "http://127.0.0.1:0"]);
    private readonly HttpClient _http = new();
    private string _api = "";

    private PendingCapturaStore Store => new(_dir);

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        _api = _server.Urls.First();
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task AfterRestartOnlyMissingMonitorGoesUpThenCapturaIsConfirmedAndDeleted()
    {
        var (id, token) = await NewCapturaAsync();
        var captura = Captura(id, token, 2);
        // antes do reinício o monitor 0 já tinha subido (a central recusa reabrir um vídeo que chegou inteiro)
        var first = captura.Monitores[0];
        first.UploadUrl = await SessionAsync(captura, first);
        using (var client = new ChamadoClient("1.0.0"))
        {
            await client.UploadFileAsync(first.UploadUrl, first.VideoPath, first.SizeBytes, _ => { }, default);
        }
        first.Uploaded = true;
        Store.Save(captura);
        File.WriteAllBytes(Path.Combine(_dir, "orfa-m0.mp4"), [1, 2, 3]);

        using var uploader = new CapturaUploader("1.0.0", () => _api, Store);
        uploader.Start();
        await uploader.SendPendingAsync();

        Assert.Empty(Store.LoadAll());
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task WrongTokenIsRefusedAndCapturaKept()
    {
        var (id, _) = await NewCapturaAsync();
        using var uploader = new CapturaUploader("1.0.0", () => _api, Store);

        await uploader.Enqueue(Captura(id, "errado", 1));

        var kept = Assert.Single(Store.LoadAll());
        Assert.Equal(id, kept.CapturaId);
        Assert.False(kept.Monitores[0].Uploaded);
        Assert.Null(kept.Monitores[0].UploadUrl);
    }

    [Fact]
    public async Task ConfirmationRefusedWhileAVideoIsIncompleteSendsItAgainNextRound()
    {
        var (id, token) = await NewCapturaAsync();
        var captura = Captura(id, token, 2);
        // marcado como enviado, mas a central nunca recebeu os bytes
        captura.Monitores[0].UploadUrl = await SessionAsync(captura, captura.Monitores[0]);
        captura.Monitores[0].Uploaded = true;
        using var uploader = new CapturaUploader("1.0.0", () => _api, Store);

        await uploader.Enqueue(captura);

        Assert.All(Assert.Single(Store.LoadAll()).Monitores, m => Assert.False(m.Uploaded));
        await uploader.SendPendingAsync();
        Assert.Empty(Store.LoadAll());
    }

    private async Task<string> SessionAsync(PendingCaptura captura, PendingCapturaMonitor monitor)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{_api}/api/siprinho/capturas/{captura.CapturaId}/monitores/{monitor.Indice}/upload");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", captura.Token);
        request.Content = JsonContent.Create(new { tamanhoBytes = monitor.SizeBytes });
        using var response = await _http.SendAsync(request);
        return (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["uploadUrl"];
    }

    private async Task<(string Id, string Token)> NewCapturaAsync()
    {
        using var response = await _http.PostAsync(_api + "/api/siprinho/capturas", null);
        var body = (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())!;
        return (body["capturaId"], body["token"]);
    }

    private PendingCaptura Captura(string id, string token, int monitors)
    {
        Directory.CreateDirectory(_dir);
        var captura = new PendingCaptura { CapturaId = id, Token = token, RecordedAt = DateTimeOffset.Now };
        for (var n = 0; n < monitors; n++)
        {
            var path = Store.NewVideoPath(id, n);
            File.WriteAllBytes(path, new byte[300_000 + n]);
            captura.Monitores.Add(new PendingCapturaMonitor { VideoPath = path, Indice = n, SizeBytes = 300_000 + n, DurationSeconds = 60 });
        }
        return captura;
    }
}
