using System.Text.RegularExpressions;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Integration;
using CalnoTor.Core.Ipc;

namespace CalnoTor.App.Integration;

/// <summary>Monta a URL do deeplink do ERP a partir do template configurado (<c>erp.urlTemplate</c>).</summary>
public static class ErpEventUrlBuilder
{
    private static readonly Regex PlaceholderPattern = new(@"\{(eventType|productCode|price|eventId)\}", RegexOptions.Compiled);

    /// <summary>
    /// Troca <c>{eventType}</c>, <c>{productCode}</c>, <c>{price}</c> e <c>{eventId}</c> pelos valores do
    /// evento, escapados para URL (campo ausente vira vazio), como os campos <c>{{...}}</c> do dicionário de campos.
    /// <c>null</c> quando não há template.
    /// </summary>
    public static string? TryBuildUrl(string? template, ClickEventMessage message)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return null;
        }

        var resolver = new EventFieldResolver(message);
        var url = TemplateRenderer.Render(template.Trim(), message, Uri.EscapeDataString, LogCategory.DeeplinkSaida);
        return PlaceholderPattern.Replace(url, match => Uri.EscapeDataString(resolver.ResolveText(match.Groups[1].Value) ?? string.Empty));
    }
}
