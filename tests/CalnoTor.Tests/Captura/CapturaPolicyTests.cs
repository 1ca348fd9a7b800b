using CalnoTor.Core.Captura;

namespace CalnoTor.Tests.Captura;

public class CapturaPolicyTests
{
    [Fact]
    public void AllowedMonitorsFollowsFreeAndTotalRam()
    {
        Assert.Equal(3, CapturaPolicy.AllowedMonitors(16384, 4000, 3));
        Assert.Equal(1, CapturaPolicy.AllowedMonitors(CapturaPolicy.LowRamTotalMb, 2000, 2));
        Assert.Equal(2, CapturaPolicy.AllowedMonitors(0, 0, 2));
    }

    [Fact]
    public void BlocksWithoutMonitorOrFreeRam()
    {
        Assert.Equal(0, CapturaPolicy.AllowedMonitors(16384, 4000, 0));
        Assert.Equal(0, CapturaPolicy.AllowedMonitors(16384, CapturaPolicy.MinFreeRamMb - 1, 2));
    }
}
