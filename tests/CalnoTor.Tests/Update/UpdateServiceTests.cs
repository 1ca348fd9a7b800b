using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalnoTor.App.Update;
using CalnoTor.Core.Update;
using Microsoft.AspNetCore.Builder;
using Syvolia.Stub;

namespace CalnoTor.Tests.Update;

/// <summary>UpdateService contra os feeds do stand-in em https://127.0.0.1 (pacotes só por https).</summary>
[Collection(UpdateFeeds.BaseUrlVariable)]
public sealed class UpdateServiceTests : IAsyncLifetime
{
    private const string CertPassword = "teste";
    private static readonly Lazy<(X509Certificate2 Cert, string Pfx)> Tls = new(CreateCertificate);
    private static readonly string Key = UpdateManifest.PackageKey(RuntimeInformation.OSArchitecture, legacy: false);

    private readonly string _root = Path.Combine(Path.GetTempPath(), "calnotor-update-" + Guid.NewGuid().ToString("N"));
    private readonly List<WebApplication> _servers = [];

    private string Data => Path.Combine(_root, "dados");
    private string Packages => Path.Combine(_root, "pacotes");

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable(UpdateFeeds.BaseUrlVariable, null);
        foreach (var server in _servers)
        {
            await server.DisposeAsync();
        }
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public async Task NewerStableVersionEndsReadyWithVerifiedPackage()
    {
        var bytes = Package("9.0.0", 4000);
        Package("9.1.0-beta.1", 3000);
        await StartFeedAsync();
        using var service = Service("stable");
        var states = new List<UpdateState>();
        service.StatusChanged += () => states.Add(service.State);

        await service.CheckAsync();

        Assert.Equal([UpdateState.Checking, UpdateState.Downloading, UpdateState.Ready], states);
        Assert.Equal(new Version(9, 0, 0, 0), service.ReadyVersion);
        Assert.Equal(bytes, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Data, "*.bin"))));
    }

    [Fact]
    public async Task PackageWhoseBytesDifferFromManifestIsRefused()
    {
        var bytes = Package("9.0.0", 4000);
        await StartFeedAsync();
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(Packages, "9.0.0", Key + ".bin"), bytes);
        using var service = Service("stable");

        await service.CheckAsync();

        Assert.Equal(UpdateState.Failed, service.State);
        Assert.Contains("não confere", service.StatusMessage);
        Assert.Null(service.ReadyVersion);
        Assert.Empty(Directory.GetFiles(Data, "*.bin*"));
    }

    [Fact]
    public async Task BetaChannelSeesBetaFeedAfterChannelChange()
    {
        Package("9.0.0", 4000);
        Package("9.1.0-beta.1", 3000);
        await StartFeedAsync();
        using var service = Service("stable");
        await service.CheckAsync();

        service.SetChannel("beta");
        Assert.Null(service.ReadyVersion);
        await service.CheckAsync();

        Assert.Equal(UpdateState.Ready, service.State);
        Assert.Equal(new Version(9, 1, 0, 1), service.ReadyVersion);
    }

    [Fact]
    public async Task ChannelChangedWhileTheFeedIsReadEndsIdleOnTheNewChannel()
    {
        Package("9.0.0", 4000);
        await StartFeedAsync();
        UpdateService? service = null;
        using (service = new UpdateService("stable", Data, new BeforeEachRequest(() => service!.SetChannel("beta"), Handler())))
        {
            await service.CheckAsync();

            Assert.Equal(UpdateState.Idle, service.State);
            Assert.Equal("Canal Beta selecionado.", service.StatusMessage);
            Assert.Null(service.ReadyVersion);
        }
    }

    [Fact]
    public async Task VersionBlockedByTrackerIsNotOfferedNorForced()
    {
        Package("9.0.0", 4000);
        await StartFeedAsync();
        var tracker = new UpdateAttemptTracker(Data);
        for (var i = 0; i < UpdateAttemptTracker.MaxAttempts; i++)
        {
            tracker.RecordAttempt(new Version(9, 0, 0, 0));
        }
        using var service = Service("stable");

        var result = await service.ForceUpdateAsync(CancellationToken.None);

        Assert.Equal(UpdateState.Blocked, service.State);
        Assert.Equal(ForcedUpdateOutcome.Failed, result.Outcome);
        Assert.Null(service.ReadyVersion);
        Assert.Empty(Directory.GetFiles(Data, "*.bin"));
    }

    [Fact]
    public async Task ForcedUpdateWithNoNewerVersionIsUpToDate()
    {
        Package("1.0.0", 1000);
        await StartFeedAsync();
        using var service = Service("stable");

        var result = await service.ForceUpdateAsync(CancellationToken.None);

        Assert.Equal(ForcedUpdateOutcome.UpToDate, result.Outcome);
        Assert.Null(service.ReadyVersion);
    }

    [Fact]
    public async Task NoFeedReachableEndsFailedWithMessage()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable(UpdateFeeds.BaseUrlVariable, $"https://127.0.0.1:{port}/downloads/calnotor");
        using var service = Service("beta");

        await service.CheckAsync();

        Assert.Equal(UpdateState.Failed, service.State);
        Assert.StartsWith("Não foi possível verificar atualizações:", service.StatusMessage);
    }

    private byte[] Package(string version, int size)
    {
        var bytes = RandomNumberGenerator.GetBytes(size);
        Directory.CreateDirectory(Path.Combine(Packages, version));
        File.WriteAllBytes(Path.Combine(Packages, version, Key + ".bin"), bytes);
        return bytes;
    }

    private async Task StartFeedAsync()
    {
        var app = SyvoliaStub.Build(
        [
            "--urls=https://127.0.0.1:0",
            $"--Kestrel:Certificates:Default:Path={Tls.Value.Pfx}",
            $"--Kestrel:Certificates:Default:Password={CertPassword}",
            $"--Atualizacoes:Pacotes={Packages}",
        ]);
        _servers.Add(app);
        await app.StartAsync();
        Environment.SetEnvironmentVariable(UpdateFeeds.BaseUrlVariable, app.Urls.First() + "/downloads/calnotor");
    }

    private UpdateService Service(string channel) => new(channel, Data, Handler());

    private static HttpClientHandler Handler() => new()
    {
        ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == Tls.Value.Cert.Thumbprint,
    };

    private static (X509Certificate2, string) CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(Path.GetTempPath(), $"calnotor-update-{Guid.NewGuid():N}.pfx");
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, CertPassword));
        return (cert, pfx);
    }

    /// <summary>Roda <c>before</c> antes de cada pedido HTTP do serviço (a troca de canal no meio da verificação).</summary>
    private sealed class BeforeEachRequest(Action before, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            before();
            return base.SendAsync(request, token);
        }
    }
}
