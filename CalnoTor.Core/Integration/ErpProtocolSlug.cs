using System.Text;

namespace CalnoTor.Core.Integration;

/// <summary>Protocolo (<c>&lt;slug&gt;://</c>) que um ERP sem preset registra, tirado do nome dele.</summary>
public static class ErpProtocolSlug
{
    /// <summary>Nome sem acentos, só letras e números, minúsculo; começa com letra (exigência de esquema de URI).</summary>
    private static string FromName(string erpName)
    {
        var builder = new StringBuilder();
        foreach (var c in erpName.Normalize(NormalizationForm.FormD))
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                builder.Append(char.ToLowerInvariant(c));
            }
        }

        return builder.Length == 0 || !char.IsAsciiLetter(builder[0]) ? "erp" + builder : builder.ToString();
    }

    /// <summary>Template do deeplink com as placeholders que o DeeplinkIntegration troca.</summary>
    public static string BuildDefaultUrlTemplate(string erpName) =>
        FromName(erpName) + "://carrinho?evento={eventType}&produto={productCode}&preco={price}&id={eventId}";
}
