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

    [Fact]
    public void ParseRefusesTheInstallerPlaceholder()
    {
        var ex = Assert.Throws<InvalidOperationException>(() => ConnectorConfigFile.Parse(
            $$"""{"Connector":{"RelayUrl":"wss://r","Token":"t","Targets":{"erp":"{{ConnectorConfigFile.AddressPlaceholder}}"}}}"""));

        Assert.Contains("\"erp\"", ex.Message);
    }

    [Fact]
    public void ParseExplainsBrokenFiles()
    {
        Assert.Contains("JSON válido", Assert.Throws<InvalidOperationException>(() => ConnectorConfigFile.Parse("{ nada")).Message);
        Assert.Contains("objeto", Assert.Throws<InvalidOperationException>(() => ConnectorConfigFile.Parse("[]")).Message);
        Assert.Contains("Token precisa ser um texto", Assert.Throws<InvalidOperationException>(
            () => ConnectorConfigFile.Parse("""{"RelayUrl":"wss://r","Token":5}""")).Message);
        Assert.Contains("Token não configurado", Assert.Throws<InvalidOperationException>(
            () => ConnectorConfigFile.Parse("""{"RelayUrl":"wss://r","Targets":{"db":"h:1"}}""")).Message);
    }
}
