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
        Assert.Equal("C:\\status.json", CalnoTor.Connector.Program.ReadStatusPath(json));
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
        // Sem a seção "Connector" vale a raiz, e os nomes não olham maiúsculas.
        Assert.Contains("Token não configurado", Refused("""{"relayurl":"wss://r","TARGETS":{"db":"h:1"}}"""));
    }
}
