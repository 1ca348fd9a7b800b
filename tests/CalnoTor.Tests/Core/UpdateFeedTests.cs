using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalnoTor.Core.Update;
using Xunit;

namespace CalnoTor.Tests.Core;

// Os feeds leem CALNOTOR_UPDATE_URL, que os testes do UpdateService trocam: não rodam ao mesmo tempo.
[Collection(UpdateFeeds.BaseUrlVariable)]
public sealed class UpdateFeedTests
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string[] Keys = { ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfoPem(), Key.ExportSubjectPublicKeyInfoPem() };

    private static string Manifest(string version, string url = "https://updates.example/p.zip", string? sha = null, long size = 10) =>
        JsonSerializer.Serialize(new { version, packages = new { x64 = new { url, sha256 = sha ?? new string('a', 64), size } } });

    private static byte[] Envelope(string manifest, ECDsa? key = null)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest);
        var signature = (key ?? Key).SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.SerializeToUtf8Bytes(new { manifest = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) });
    }

    private static Func<UpdateFeed, CancellationToken, Task<byte[]>> Serve(byte[]? stable, byte[]? beta) => (feed, _) =>
        (feed.IsBeta ? beta : stable) is { } body ? Task.FromResult(body) : throw new HttpRequestException("HTTP 404 em " + feed.Name);

    [Fact]
    public async Task BetaChannelTakesTheHigherVersionAndTheReleaseBeatsItsOwnBeta()
    {
        var newerBeta = await UpdateChannelResolver.ResolveAsync(
            "beta", Serve(Envelope(Manifest("1.4.0")), Envelope(Manifest("1.5.0-beta.2"))), Keys, CancellationToken.None);
        var released = await UpdateChannelResolver.ResolveAsync(
            "Beta", Serve(Envelope(Manifest("1.5.0")), Envelope(Manifest("1.5.0-beta.2"))), Keys, CancellationToken.None);

        Assert.Equal(UpdateFeeds.Beta, newerBeta.Newest!.Feed);
        Assert.True(AppVersion.IsBeta(newerBeta.Newest.Manifest.Version));
        Assert.Equal("1.5.0 Beta 2", AppVersion.ToDisplay(newerBeta.Newest.Manifest.Version));
        Assert.Equal(UpdateFeeds.Stable, released.Newest!.Feed);
    }

    [Fact]
    public async Task BadSignatureAndWrongChannelFeedsAreSetAsideWhenAnotherFeedServes()
    {
        var forged = Envelope(Manifest("1.6.0-beta.1"), ECDsa.Create(ECCurve.NamedCurves.nistP256));
        var resolution = await UpdateChannelResolver.ResolveAsync(
            "beta", Serve(Envelope(Manifest("1.4.0")), forged), Keys, CancellationToken.None);
        var failure = Assert.Single(resolution.Failures);

        Assert.Equal(UpdateFeeds.Beta, failure.Feed);
        Assert.IsType<UpdateManifestException>(failure.Error);
        Assert.Equal(new Version(1, 4, 0, 0), resolution.Newest!.Manifest.Version);
        Assert.Throws<UpdateManifestException>(() =>
            UpdateChannelResolver.VerifyFeed(Envelope(Manifest("1.6.0-beta.1")), Keys, UpdateFeeds.Stable));
        Assert.Throws<UpdateManifestException>(() =>
            UpdateChannelResolver.VerifyFeed(Envelope(Manifest("1.6.0")), Keys, UpdateFeeds.Beta));
    }

    [Fact]
    public async Task WhenEveryFeedFailsTheFirstErrorIsThrown()
    {
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => UpdateChannelResolver.ResolveAsync(
            "beta", Serve(null, Encoding.UTF8.GetBytes("not json")), Keys, CancellationToken.None));

        Assert.Contains(UpdateFeeds.Stable.Name, error.Message);
    }

    [Fact]
    public void SignedManifestIsRefusedWhenItsContentIsInvalid()
    {
        void Refused(string manifest) =>
            Assert.Throws<UpdateManifestException>(() => SignedUpdateManifest.Verify(Envelope(manifest), Keys));

        Refused("{ not json");
        Refused(Manifest("1.4"));
        Refused(Manifest("v1.4.0"));
        Refused("""{"version":"1.4.0","packages":{}}""");
        Refused(Manifest("1.4.0", url: "http://updates.example/p.zip"));
        Refused(Manifest("1.4.0", sha: "abc"));
        Refused(Manifest("1.4.0", size: 0));
        Assert.Throws<UpdateManifestException>(() => SignedUpdateManifest.Verify("""{"manifest":"e30="}"""u8, Keys));
    }

}
