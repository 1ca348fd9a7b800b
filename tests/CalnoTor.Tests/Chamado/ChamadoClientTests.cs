using CalnoTor.App.Chamado;
using CalnoTor.Core.Chamado;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Syvolia.Stub;

namespace CalnoTor.Tests.Chamado;

/// <summary>ChamadoClient na ordem do ChamadoService (abre, sobe, conclui) contra o stand-in do Syvolia em loopback.</summary>
public sealed class ChamadoClientTests : IAsyncLifetime
{
    private const int Chunk = ResumableUpload.ChunkSize;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calnotor-chamado-" + Guid.NewGuid().ToString("N"));
    private readonly List<WebApplication> _servers = [];
    private readonly ChamadoClient _client = new("1.0.0");
    private string _api = "";

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        _api = await StartAsync(SyvoliaStub.Build(["--urls", "http://127.0.0.1:0"]));
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        foreach (var server in _servers) await server.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task OpensUploadsVideoOfSeveralChunksAndConcludes()
    {
        var chamado = Chamado(2 * Chunk + 12_345);
        var sent = new List<long>();

        await _client.OpenAsync(_api, chamado, default);
        await _client.UploadAsync(chamado, sent.Add, default);
        var protocolo = await _client.ConcludeAsync(_api, chamado, default);

        Assert.False(string.IsNullOrEmpty(protocolo));
        Assert.Equal(chamado.Protocolo, protocolo);
        Assert.Equal([0L, Chunk, 2L * Chunk, chamado.SizeBytes], sent);
        Assert.Equal(File.ReadAllBytes(chamado.VideoPath), Received(chamado.UploadUrl));
    }

    [Fact]
    public async Task UploadResumesFromWhatTheServerKept()
    {
        var chamado = Chamado(700_000);
        await _client.OpenAsync(_api, chamado, default);
        var video = File.ReadAllBytes(chamado.VideoPath);
        using (var http = new HttpClient())
        {
            // uma execução anterior mandou 300 000 bytes; como o GCS, o servidor guarda só os primeiros 256 KB
            var content = new ByteArrayContent(video, 0, 300_000);
            content.Headers.TryAddWithoutValidation("Content-Range", ResumableUpload.ChunkContentRange(0, 300_000, video.Length));
            (await http.PutAsync(chamado.UploadUrl, content)).Dispose();
        }
        var sent = new List<long>();

        await _client.UploadAsync(chamado, sent.Add, default);

        Assert.Equal([256L * 1024, video.Length], sent);
        Assert.Equal(video, Received(chamado.UploadUrl));
    }

    [Fact]
    public async Task UploadGoesOnFromWhatEach308Acknowledges()
    {
        var chamado = Chamado(Chunk + 1000);
        var kept = new MemoryStream();
        chamado.UploadUrl = await StartAsync(async context =>
        {
            // um GCS que guarda no máximo 1 MB de cada PUT
            var range = context.Request.GetTypedHeaders().ContentRange!;
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            if (range.HasRange && range.From == kept.Length) kept.Write(body.GetBuffer(), 0, (int)Math.Min(body.Length, 1 << 20));
            context.Response.StatusCode = kept.Length == range.Length ? 200 : 308;
            if (kept.Length is > 0 and var n && n < range.Length) context.Response.Headers.Range = $"bytes=0-{n - 1}";
        });
        var sent = new List<long>();

        await _client.UploadAsync(chamado, sent.Add, default);

        Assert.Equal(Enumerable.Range(0, 9).Select(i => (long)i << 20).Append(chamado.SizeBytes), sent);
        Assert.Equal(File.ReadAllBytes(chamado.VideoPath), kept.ToArray());
    }

    [Fact]
    public async Task OpenMissingMachineIsRejected()
    {
        var chamado = Chamado(1000, machine: "");

        var e = await Assert.ThrowsAsync<ChamadoException>(() => _client.OpenAsync(_api, chamado, default));

        Assert.Equal(ChamadoFailure.Rejected, e.Failure);
        Assert.Contains("maquina", e.Message);
        Assert.False(chamado.IsOpened);
    }

    [Fact]
    public async Task ConcludeIncompleteVideoUnmarksUploadAndWrongTokenOrUnknownChamadoReopens()
    {
        var chamado = Chamado(1000);
        await _client.OpenAsync(_api, chamado, default);
        chamado.Uploaded = true;
        Task Conclude() => _client.ConcludeAsync(_api, chamado, default);

        Assert.Equal(ChamadoFailure.RetryLater, (await Assert.ThrowsAsync<ChamadoException>(Conclude)).Failure);
        Assert.False(chamado.Uploaded);
        var token = chamado.Token;
        chamado.Token = "outro";
        Assert.Equal(ChamadoFailure.Reopen, (await Assert.ThrowsAsync<ChamadoException>(Conclude)).Failure);
        chamado.Token = token;
        chamado.ChamadoId = "desconhecido";
        Assert.Equal(ChamadoFailure.Reopen, (await Assert.ThrowsAsync<ChamadoException>(Conclude)).Failure);
    }

    [Fact]
    public async Task UploadToUnknownOrGoneSessionReopens()
    {
        var chamado = Chamado(1000);
        Task Upload() => _client.UploadAsync(chamado, _ => { }, default);

        chamado.UploadUrl = _api + "/upload/desconhecida";
        Assert.Equal(ChamadoFailure.Reopen, (await Assert.ThrowsAsync<ChamadoException>(Upload)).Failure);
        chamado.UploadUrl = await StartAsync(context =>
        {
            context.Response.StatusCode = StatusCodes.Status410Gone;
            return Task.CompletedTask;
        });
        Assert.Equal(ChamadoFailure.Reopen, (await Assert.ThrowsAsync<ChamadoException>(Upload)).Failure);
    }

    [Fact]
    public async Task ServerErrorIsRetryLaterAfterEachChunkAttempt()
    {
        var chunkPuts = 0;
        var url = await StartAsync(context =>
        {
            var query = context.Request.Headers.ContentRange.ToString().StartsWith("bytes */");
            if (context.Request.Method == "PUT" && !query) chunkPuts++;
            context.Response.StatusCode = query ? 308 : StatusCodes.Status503ServiceUnavailable;
            return Task.CompletedTask;
        });
        var chamado = Chamado(1000);
        chamado.UploadUrl = url;

        Assert.Equal(ChamadoFailure.RetryLater,
            (await Assert.ThrowsAsync<ChamadoException>(() => _client.OpenAsync(url, chamado, default))).Failure);
        Assert.Equal(ChamadoFailure.RetryLater,
            (await Assert.ThrowsAsync<ChamadoException>(() => _client.UploadAsync(chamado, _ => { }, default))).Failure);
        Assert.Equal(4, chunkPuts);
    }

    private PendingChamado Chamado(int size, string machine = "PC-LOJA")
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".mp4");
        var video = new byte[size];
        new Random(size).NextBytes(video);
        File.WriteAllBytes(path, video);
        return new PendingChamado
        {
            LocalId = Path.GetFileNameWithoutExtension(path), VideoPath = path, SizeBytes = size, DurationSeconds = 12,
            RecordedAt = DateTimeOffset.Now, MachineName = machine, WindowsUser = "caixa", WidgetVersion = "1.0.0",
            Screen = "1920x1080",
        };
    }

    private byte[] Received(string uploadUrl)
    {
        Assert.True(_servers[0].Services.GetRequiredService<UploadSessions>().TryGet(uploadUrl.Split('/')[^1], out var session));
        return session.Received.ToArray();
    }

    private Task<string> StartAsync(RequestDelegate handler)
    {
        var app = WebApplication.CreateBuilder().Build();
        app.Urls.Add("http://127.0.0.1:0");
        app.Run(handler);
        return StartAsync(app);
    }

    private async Task<string> StartAsync(WebApplication app)
    {
        _servers.Add(app);
        await app.StartAsync();
        return app.Urls.First();
    }
}
