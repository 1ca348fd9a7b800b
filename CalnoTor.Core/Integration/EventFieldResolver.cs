using System.Globalization;
using System.Text.Json;
using CalnoTor.Core.Ipc;

namespace CalnoTor.Core.Integration;

/// <summary>
/// Resolve um campo de template contra o evento: <c>eventType</c>, <c>eventId</c> ou um caminho
/// com pontos dentro do payload (<c>productCode</c>, <c>item.price</c>).
/// </summary>
public sealed class EventFieldResolver
{
    private readonly ClickEventMessage _message;

    public EventFieldResolver(ClickEventMessage message)
    {
        _message = message;
    }

    public bool TryResolve(string path, out JsonElement value)
    {
        var field = path.Trim();
        if (field == "eventType")
        {
            value = JsonSerializer.SerializeToElement(_message.Type);
            return true;
        }

        if (field == "eventId")
        {
            value = JsonSerializer.SerializeToElement(_message.EventId);
            return true;
        }

        value = _message.Payload;
        foreach (var segment in field.Split('.'))
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(segment, out value))
            {
                value = default;
                return false;
            }
        }

        return true;
    }

    /// <summary>O campo como texto, ou <c>null</c> quando o evento não o traz.</summary>
    public string? ResolveText(string path) =>
        TryResolve(path, out var value) ? FormatScalar(value) : null;

    /// <summary>Números na cultura invariante, textos como vieram; objetos e listas como JSON.</summary>
    public static string FormatScalar(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString()!,
        JsonValueKind.Number when element.TryGetDecimal(out var number) => number.ToString(CultureInfo.InvariantCulture),
        JsonValueKind.Number => element.GetDouble().ToString("R", CultureInfo.InvariantCulture),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => element.GetRawText(),
    };
}
