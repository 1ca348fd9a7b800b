using System.Text.Json.Nodes;
using CalnoTor.Tunnel.Connector;

namespace CalnoTor.Tests.Tunnel;

public class ConnectorConfigFileTests
{
    [Fact]
    public void SerializeThenParseRoundTrips()
    {
        var options = new ConnectorOptions { RelayUrl = "wss://relay.example", Token = "segredo" };
        options.Targets["firebird"] = "192.168.0.10:3050";
        options.Targets["pg"] = "[::1]:5432";

        var json = ConnectorConfigFile.Serialize(options, "C:\\status.json");
        var parsed = ConnectorConfigFile.Parse(json);

        Assert.Equal(("wss://relay.example", "segredo"), (parsed.RelayUrl, parsed.Token));
        Assert.Equal(options.Targets, parsed.Targets);
        Assert.Equal("C:\\status.json", (string?)JsonNode.Parse(json)!["Service"]!["StatusPath"]);
    }

    [Fact]
    public void ParseAcceptsRootSectionAnyCaseCommentsAndTrailingCommas()
    {
        var parsed = ConnectorConfigFile.Parse("""
            { // sem a seção Connector
              "relayurl": "ws://localhost:8080", "TOKEN": "t",
              "targets": { "db": "servidor:1433", },
            }
            """);

        Assert.Equal("servidor:1433", parsed.Targets["db"]);
        Assert.Equal("t", parsed.Token);
    }

    private static string Refused(string json) =>
        Assert.Throws<InvalidOperationException>(() => ConnectorConfigFile.Parse(json)).Message;

    [Fact]
    public void ParseRefusesTheInstallerPlaceholder() => Assert.Contains("\"erp\"", Refused(
        """{"Connector":{"RelayUrl":"wss://r","Token":"t","Targets":{"erp":"ip_do_banco:porta"}}}"""));

    [Fact]
    public void ParseExplainsBrokenFiles()
    {
        Assert.Contains("JSON válido", Refused("{ nada"));
        Assert.Contains("objeto", Refused("[]"));
        Assert.Contains("Token precisa ser um texto", Refused("""{"RelayUrl":"wss://r","Token":5}"""));
        Assert.Contains("Token não configurado", Refused("""{"RelayUrl":"wss://r","Targets":{"db":"h:1"}}"""));
    }
}
