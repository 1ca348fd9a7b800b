using CalnoTor.Core.Instalacao;

namespace CalnoTor.Tests.Instalacao;

public class MachineIdentityTests
{
    [Fact]
    public void HashIsStableAcrossCaseAndSpacesAndNullWithoutGuid()
    {
        // Valor publicado: mudar o sal ou a normalização troca o hash de todas as instalações.
        const string Published = "36387320e115d93306853b49df2e4a1ece2ccc38409c028487d50d6310c73c75";

        Assert.Equal(Published, MachineIdentity.HashMachineGuid(" 0F8FAD5B-D9CB-469F-A165-70867728950E "));
        Assert.Null(MachineIdentity.HashMachineGuid("  "));
    }
}
