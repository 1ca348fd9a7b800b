using System.Net;
using System.Net.Sockets;
using CalnoTor.App.Connector;
using CalnoTor.Tunnel.Connector;

namespace CalnoTor.Tests.Connector;

public sealed class ConnectorServiceManagerTests
{
    [Fact]
    public async Task TestTargetsGivesOneLinePerTargetReachedOrWhyNot()
    {
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        string reachable = open.LocalEndpoint.ToString()!;
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        string unreachable = closed.LocalEndpoint.ToString()!;
        closed.Stop();
        var options = new ConnectorOptions
        {
            Targets = { ["banco"] = reachable, ["reserva"] = unreachable, ["torto"] = "sem-porta" },
        };

        var lines = (await ConnectorServiceManager.TestTargetsAsync(options)).ToList();
        open.Stop();

        Assert.Equal($"banco ({reachable}): alcançado.", lines[0]);
        Assert.StartsWith($"reserva ({unreachable}): ", lines[1]);
        Assert.DoesNotContain("alcançado", lines[1]);
        Assert.StartsWith("torto: endereço inválido", lines[2]);
        Assert.Equal(3, lines.Count);
    }
}
