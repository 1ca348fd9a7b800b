using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalnoTor.Core.Ipc;

/// <summary>
/// Clique vindo da página (ex.: o "+" do carrinho): tipo, id do evento e o payload como chegou.
/// </summary>
public sealed class ClickEventMessage
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    /// <summary>Id do evento; quando a página não manda um, cada mensagem ganha o seu.</summary>
    [JsonPropertyName("eventId")]
    public string EventId { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("payload")]
    public JsonElement Payload { get; set; }
}
