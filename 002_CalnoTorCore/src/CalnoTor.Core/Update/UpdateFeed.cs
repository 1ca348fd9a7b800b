namespace CalnoTor.Core.Update;

/// <summary>Um arquivo de atualização e o canal que ele serve.</summary>
public sealed record UpdateFeed(string Name, string Url, bool IsBeta);

/// <summary>
/// Os arquivos que um canal consulta.
/// </summary>
public static class UpdateFeeds
{
    /// <summary>Raiz de todos os feeds.</summary>
    public const string BaseUrl = "https://updates.example/downloads/calnotor";

    /// <summary>O feed estável.</summary>
    public static UpdateFeed Stable { get; } = new(
        Name: "update.json",
        Url: $"{BaseUrl}/update.json",
        IsBeta: false);

    /// <summary>O feed do build BETA.</summary>
    public static UpdateFeed Beta { get; } = new(
        Name: "update-beta.json",
        Url: $"{BaseUrl}/update-beta.json",
        IsBeta: true);

    /// <summary>
    /// Os feeds consultados no canal dado.
    ///
    /// O canal estável consulta só o feed estável; o Beta consulta os dois,
    /// com o estável primeiro na lista.
    /// </summary>
    public static IReadOnlyList<UpdateFeed> For(string? channel) =>
        UpdateChannels.IsBeta(channel) ? [Stable, Beta] : [Stable];
}
