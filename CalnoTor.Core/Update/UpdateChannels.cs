namespace CalnoTor.Core.Update;

/// <summary>
/// Canais de atualização — sempre <see cref="Stable"/> ou <see cref="Beta"/>,
/// nunca o nome da versão.
/// </summary>
public static class UpdateChannels
{
    /// <summary>
    /// Lowercase stored values; Normalize only ever returns one of these two.
    /// </summary>
    public const string Stable = "stable";
    public const string Beta = "beta";

    /// <summary>
    /// Reduz o valor gravado a um dos canais conhecidos. Qualquer coisa que
    /// não seja Beta cai em Estável.
    /// </summary>
    public static string Normalize(string? channel) =>
        string.Equals(channel?.Trim(), Beta, StringComparison.OrdinalIgnoreCase) ? Beta : Stable;

    /// <summary>
    /// Goes through Normalize, so " BETA " counts as Beta and null counts as Stable.
    /// </summary>
    public static bool IsBeta(string? channel) => Normalize(channel) == Beta;

    /// <summary>Rótulo curto do canal.</summary>
    public static string DisplayName(string? channel) =>
        IsBeta(channel) ? "Beta" : "Estável";
}
