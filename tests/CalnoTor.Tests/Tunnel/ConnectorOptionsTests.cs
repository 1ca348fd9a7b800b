using CalnoTor.Tunnel.Connector;

namespace CalnoTor.Tests.Tunnel;

public class ConnectorOptionsTests
{
    private static ConnectorOptions Valid(string relayUrl = "wss://relay.example/v1")
    {
        var options = new ConnectorOptions { RelayUrl = relayUrl, Token = "t" };
        options.Targets["firebird"] = "192.168.0.10:3050";
        return options;
    }

    private static void Refused(Action<ConnectorOptions> change, string fragment)
    {
        var options = Valid();
        change(options);
        Assert.Contains(fragment, Assert.Throws<InvalidOperationException>(() => options.Validate()).Message);
    }

    [Fact]
    public void ValidateParsesRelayAndTargetsAndTakesWsOnlyOnLoopback()
    {
        var (relay, targets) = Valid().Validate();

        Assert.Equal(new Uri("wss://relay.example/v1"), relay);
        Assert.Equal(new TargetEndpoint("192.168.0.10", 3050), targets["firebird"]);
        Valid("ws://localhost:5000").Validate();
        Valid("ws://127.0.0.1:5000").Validate();
        Refused(o => o.RelayUrl = "ws://relay.example", "só é aceito pra localhost");
        Refused(o => o.RelayUrl = "https://relay.example", "wss://");
    }

    [Fact]
    public void ValidateNamesWhatIsMissingOrWrong()
    {
        Refused(o => o.Token = " ", "Token");
        Refused(o => o.Targets.Clear(), "Nenhum destino");
        Refused(o => o.Targets["Banco"] = "h:1", "Nome de destino inválido");
        Refused(o => o.Targets["firebird"] = "192.168.0.10", "host:porta");
        Refused(o => o.MaxConcurrentStreams = 0, "MaxConcurrentStreams");
    }

    [Fact]
    public void TargetEndpointReadsOnlyHostPort()
    {
        Assert.True(TargetEndpoint.TryParse(" db.local:5432 ", out var host));
        Assert.True(TargetEndpoint.TryParse("[::1]:3050", out var ipv6));
        Assert.Equal(("db.local:5432", "::1", "[::1]:3050"), (host!.ToString(), ipv6!.Host, ipv6.ToString()));
        foreach (var value in new[] { "", "db.local", "db.local:0", "db.local:70000", "db.local:1/x", "u@db.local:1" })
        {
            Assert.False(TargetEndpoint.TryParse(value, out _), value);
        }
    }
}
