/*
 * Shared JSON settings: web defaults (camelCase names, case-insensitive reading), and null
 * properties are omitted when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalnoTor.Core.Instalacao;

public static class InstalacaoJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
