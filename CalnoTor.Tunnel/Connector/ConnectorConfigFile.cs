using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalnoTor.Tunnel.Connector;

/// <summary>
/// Le e grava o connector.json. O backend o monta e o Connector o le — os dois moram neste
/// assembly, entao o formato nao se desencontra.
/// </summary>
public static class ConnectorConfigFile
{
    /// <summary>
    /// Endereco que o backend e o instalador pre-preenchem. O Parse recusa o arquivo enquanto
    /// ele nao for trocado pelo endereco real do banco.
    /// </summary>
    public const string AddressPlaceholder = "IP_DO_BANCO:PORTA";

    /// <summary>
    /// Indented output. Parse accepts comments and trailing commas, so the file can be edited by
    /// hand and still read back.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Every failure comes out as InvalidOperationException. A missing RelayUrl or Token reads as
    /// "" and is rejected later by Validate.
    /// </summary>
    public static ConnectorOptions Parse(string json)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException exc)
        {
            throw new InvalidOperationException($"O connector.json não é um JSON válido: {exc.Message}");
        }

        // Names are matched ignoring case. If there is no "Connector" object, the root is taken as
        // the section itself. A root that is not an object throws.
        JsonObject section = Property(root as JsonObject, "Connector") as JsonObject
                             ?? root as JsonObject
                             ?? throw new InvalidOperationException(
                                 "O connector.json precisa ser um objeto com a seção \"Connector\".");

        var options = new ConnectorOptions
        {
            RelayUrl = Text(Property(section, "RelayUrl"), "RelayUrl"),
            Token = Text(Property(section, "Token"), "Token"),
        };

        // If Targets is missing or is not an object, it is skipped here. Validate then rejects the
        // empty Targets.
        if (Property(section, "Targets") is JsonObject targets)
        {
            foreach ((string name, JsonNode? address) in targets)
            {
                // A JSON null address turns into "". TargetEndpoint.TryParse then rejects it
                // inside Validate.
                options.Targets[name] = Text(address, $"Targets.{name}");
            }
        }

        // O instalador pre-preenche o endereco com o placeholder: se nao for trocado, o destino
        // nao aponta pra lugar nenhum. Falha aqui, na instalacao, com a orientacao.
        KeyValuePair<string, string> placeholder = options.Targets
            .FirstOrDefault(target => target.Value.Contains(AddressPlaceholder, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on a KeyValuePair gives a null Key when no target matches.
        if (placeholder.Key is not null)
        {
            throw new InvalidOperationException(
                $"Troque {AddressPlaceholder} do destino \"{placeholder.Key}\" pelo endereço do banco na rede do cliente (ex: 192.168.0.10:5432).");
        }

        // Called only for its checks. The parsed endpoints it returns are dropped here.
        options.Validate();

        return options;
    }

    /// <summary>
    /// Grava o connector.json no formato que o Parse le de volta. Campos nao preenchidos
    /// saem vazios — o Parse aponta o que falta ao ler o arquivo.
    /// </summary>
    public static string Serialize(ConnectorOptions options, string? statusPath)
    {
        var section = new JsonObject
        {
            ["RelayUrl"] = options.RelayUrl,
            ["Token"] = options.Token,
            ["Targets"] = new JsonObject(options.Targets.Select(
                target => KeyValuePair.Create(target.Key, (JsonNode?)JsonValue.Create(target.Value)))),
        };

        var root = new JsonObject { ["Connector"] = section };
        // The Service section is written only when a path is given. Parse never reads it.
        if (statusPath is not null)
        {
            root["Service"] = new JsonObject { ["StatusPath"] = statusPath };
        }
        return root.ToJsonString(WriteOptions);
    }

    /// <summary>
    /// A missing property or JSON null becomes "". Numbers, booleans, objects and arrays throw.
    /// </summary>
    private static string Text(JsonNode? node, string field)
    {
        if (node is null)
        {
            return "";
        }
        if (node is JsonValue value && value.TryGetValue<string>(out string? result))
        {
            return result;
        }
        throw new InvalidOperationException($"{field} precisa ser um texto entre aspas no connector.json.");
    }

    /// <summary>
    /// When a name appears more than once with different casing, the first match wins.
    /// </summary>
    private static JsonNode? Property(JsonObject? node, string name) =>
        node?.FirstOrDefault(property => string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
}
