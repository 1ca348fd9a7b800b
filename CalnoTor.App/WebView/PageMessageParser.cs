using System.Text.Json;
using CalnoTor.Core.Ipc;

namespace CalnoTor.App.WebView;

/// <summary>Uma mensagem da página já parseada: o tipo, o JSON inteiro e, quando é um clique, o evento pronto.</summary>
public sealed record PageMessage(string Type, JsonElement Root, ClickEventMessage? Click)
{
    /// <summary>Um campo de texto da mensagem, ou <c>null</c> quando não vem como texto.</summary>
    public string? Text(string name) =>
        Root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

/// <summary>
/// Lê uma vez o JSON que a página manda (postMessage ou o envelope da captura de rede). Um clique é toda mensagem
/// com <c>type</c> fora do prefixo <c>syvolia:</c> e <c>payload</c> em objeto (ex.: o <c>add_to_cart</c>).
/// </summary>
public static class PageMessageParser
{
    private const string ControlPrefix = "syvolia:";

    /// <summary>A mensagem parseada, ou <c>null</c> quando o JSON está quebrado ou não traz <c>type</c>.</summary>
    public static PageMessage? Parse(string json)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();

            // `postMessage(JSON.stringify(...))` chega como uma string JSON com o objeto dentro.
            if (root.ValueKind == JsonValueKind.String)
            {
                using var inner = JsonDocument.Parse(root.GetString()!);
                root = inner.RootElement.Clone();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("type", out var typeElement)
            || typeElement.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(typeElement.GetString()))
        {
            return null;
        }

        var type = typeElement.GetString()!;
        ClickEventMessage? click = null;
        if (!type.StartsWith(ControlPrefix, StringComparison.OrdinalIgnoreCase)
            && root.TryGetProperty("payload", out var payload)
            && payload.ValueKind == JsonValueKind.Object)
        {
            click = new ClickEventMessage { Type = type, Payload = payload };
            if (root.TryGetProperty("eventId", out var eventId)
                && eventId.ValueKind is JsonValueKind.String or JsonValueKind.Number
                && eventId.ToString() is { Length: > 0 } id)
            {
                click.EventId = id;
            }
        }

        return new PageMessage(type, root, click);
    }
}
