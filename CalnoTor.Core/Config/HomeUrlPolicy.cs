namespace CalnoTor.Core.Config;

/// <summary>Página inicial do painel: a padrão do Syvolia ou um endereço http(s) completo escolhido na configuração.</summary>
public static class HomeUrlPolicy
{
    /// <summary>O endereço do botão "Usar padrão".</summary>
    public const string Default = "https://app.vitrine.example/p/vitrine-geral-default";

    public static string Resolve(WidgetConfig config) => ToOverride(config.HomeUrlOverride) ?? Default;

    public static bool IsValid(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
        && !string.IsNullOrEmpty(uri.Host);

    /// <summary>O que gravar em <see cref="WidgetConfig.HomeUrlOverride"/>: <c>null</c> quando vazio, inválido ou igual ao padrão.</summary>
    public static string? ToOverride(string? url)
    {
        var trimmed = url?.Trim();
        return string.IsNullOrEmpty(trimmed) || !IsValid(trimmed) || string.Equals(trimmed, Default, StringComparison.OrdinalIgnoreCase)
            ? null
            : trimmed;
    }
}
