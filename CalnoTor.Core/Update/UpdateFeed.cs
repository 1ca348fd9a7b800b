namespace CalnoTor.Core.Update;

/// <summary>Um arquivo de atualização e o canal que ele serve.</summary>
public sealed record UpdateFeed(string Name, string Url, bool IsBeta);

/// <summary>
/// Os arquivos que um canal consulta.
/// </summary>
public static class UpdateFeeds
{
    /// <summary>Variável de ambiente que troca a raiz dos feeds (um servidor nesta máquina).</summary>
    public const string BaseUrlVariable = "CALNOTOR_UPDATE_URL";

    /// <summary>Raiz de todos os feeds, lida a cada consulta.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable(BaseUrlVariable)?.TrimEnd('/') is { Length: > 0 } url
            ? url
            : "https://updates.example/downloads/calnotor";

    /// <summary>O feed estável.</summary>
    public static UpdateFeed Stable => new(
        Name: "update.json",
        Url: $"{BaseUrl}/update.json",
        IsBeta: false);

    /// <summary>O feed do build BETA.</summary>
    public static UpdateFeed Beta => new(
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
