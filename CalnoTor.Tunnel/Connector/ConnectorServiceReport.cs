using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalnoTor.Tunnel.Connector;

/// <summary>
/// Relatório ao vivo do Connector da caixa: em qual estado de conexão ele está, pra qual
/// tenant aponta, qual foi o último erro e quantos streams estão ativos.
/// </summary>
public sealed record ConnectorServiceReport(
    ConnectorState State,
    string? Tenant,
    string? LastError,
    int ActiveStreams,
    DateTimeOffset UpdatedAt,
    string? Version)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. State is written as the enum
    /// name, not a number.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
