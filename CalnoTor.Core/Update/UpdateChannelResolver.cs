namespace CalnoTor.Core.Update;

/// <summary>Um feed que trouxe uma oferta verificada de verdade.</summary>
public sealed record UpdateOffer(UpdateFeed Feed, UpdateManifest Manifest, byte[] Envelope);

/// <summary>Um feed que não forneceu uma oferta.</summary>
public sealed record UpdateFeedFailure(UpdateFeed Feed, Exception Error);

/// <summary>
/// O que sobrou depois de consultar os feeds do canal: a oferta mais nova e
/// os feeds que falharam pelo caminho.
/// </summary>
public sealed record UpdateResolution(UpdateOffer? Newest, IReadOnlyList<UpdateFeedFailure> Failures);

/// <summary>
/// Reúne as ofertas dos feeds de um canal. Não fala com a rede: recebe a
/// função de download do chamador.
/// </summary>
public static class UpdateChannelResolver
{
    /// <summary>
    /// Baixa e verifica a oferta de cada feed do canal.
    ///
    /// Lança o erro do primeiro feed só quando todos falharam.
    /// </summary>
    public static async Task<UpdateResolution> ResolveAsync(
        string channel,
        Func<UpdateFeed, CancellationToken, Task<byte[]>> download,
        IEnumerable<string> publicKeyPems,
        CancellationToken token)
    {
        var keys = publicKeyPems.ToList();
        var offers = new List<UpdateOffer>();
        var failures = new List<UpdateFeedFailure>();

        foreach (var feed in UpdateFeeds.For(channel))
        {
            try
            {
                var envelope = await download(feed, token);
                offers.Add(new UpdateOffer(feed, VerifyFeed(envelope, keys, feed), envelope));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                failures.Add(new UpdateFeedFailure(feed, ex));
            }
        }

        if (offers.Count == 0)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0].Error).Throw();

        // A versão mais alta ganha; o empate entre os feeds fica com o primeiro,
        // o estável.
        UpdateOffer? newest = offers.MaxBy(offer => offer.Manifest.Version, AppVersion.Comparer);
        return new UpdateResolution(newest, failures);
    }

    /// <summary>
    /// Verificação da assinatura mais o cruzamento com o feed: a versão
    /// anunciada precisa pertencer ao canal do feed que a trouxe.
    /// </summary>
    public static UpdateManifest VerifyFeed(
        ReadOnlySpan<byte> envelope, IEnumerable<string> publicKeyPems, UpdateFeed feed)
    {
        var manifest = SignedUpdateManifest.Verify(envelope, publicKeyPems);
        if (AppVersion.IsBeta(manifest.Version) != feed.IsBeta)
        {
            throw new UpdateManifestException(
                $"{feed.Name} traz a versão {AppVersion.ToDisplay(manifest.Version)}, " +
                $"que não é do canal {(feed.IsBeta ? "beta" : "estável")}. Ignorado.");
        }
        return manifest;
    }
}
