using System.Text;

namespace CalnoTor.Core.Integration;

/// <summary>Nomes dos arquivos da integração por arquivo: um arquivo por evento.</summary>
public static class IntegrationFileName
{
    private const int MaxExtensionLength = 10;
    private const int MaxContentLength = 40;

    /// <summary>
    /// Início do conteúdo (primeira linha, só letras, números, <c>-</c> e <c>_</c>) seguido do id do
    /// evento, para dois cliques nunca disputarem o mesmo arquivo.
    /// </summary>
    public static string BaseNameFromContent(string content, string eventId)
    {
        var firstLine = content.Trim().Split('\n', 2)[0];
        var prefix = Sanitize(firstLine);
        var id = Sanitize(eventId);
        if (prefix.Length > MaxContentLength)
        {
            prefix = prefix[..MaxContentLength];
        }

        return prefix.Length == 0 ? id : id.Length == 0 ? prefix : prefix + "_" + id;
    }

    /// <summary>Letras e números (até 10), com ou sem o ponto na frente.</summary>
    public static bool IsValidExtension(string extension)
    {
        var bare = extension.Trim().TrimStart('.');
        return bare.Length is > 0 and <= MaxExtensionLength && bare.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>A extensão com o ponto e em minúsculas; vazia ou inválida volta <paramref name="fallback"/>.</summary>
    public static string NormalizeExtension(string? extension, string fallback) =>
        extension is not null && IsValidExtension(extension)
            ? "." + extension.Trim().TrimStart('.').ToLowerInvariant()
            : fallback;

    private static string Sanitize(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var c in value.Trim())
        {
            builder.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_');
        }

        return builder.ToString().Trim('_');
    }
}
