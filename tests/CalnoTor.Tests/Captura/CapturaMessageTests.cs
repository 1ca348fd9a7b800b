using System.Text.Json;
using CalnoTor.Core.Captura;

namespace CalnoTor.Tests.Captura;

public class CapturaMessageTests
{
    private const string Id = "0F8FAD5B-D9CB-469F-A165-70867728950E";
    private const string Lower = "0f8fad5b-d9cb-469f-a165-70867728950e";

    private static CapturaMessage? Parse(string json) =>
        CapturaMessage.TryParse(JsonDocument.Parse(json).RootElement, out var message) ? message : null;

    [Fact]
    public void StartLowercasesIdAndClampsFpsAndDuration() => Assert.Equal(
        new CapturaMessage("start", Lower, "t", CapturaMessage.MaxAllowedFramesPerSecond, TimeSpan.FromMinutes(1)),
        Parse($$"""{"action":"start","capturaId":"{{Id}}","token":"t","fps":9,"maxSeg":10}"""));

    [Fact]
    public void StartWithoutUsableFpsOrMaxSegTakesDefaults() => Assert.Equal(
        new CapturaMessage("start", Lower, "t", 2, CapturaMessage.MaxAllowedDuration),
        Parse($$"""{"action":"start","capturaId":"{{Id}}","token":"t","fps":"x"}"""));

    [Fact]
    public void StopNeedsOnlyActionAndId() => Assert.Equal(
        new CapturaMessage("stop", Lower, null, 0, TimeSpan.Zero),
        Parse($$"""{"action":"stop","capturaId":"{{Id}}"}"""));

    [Fact]
    public void RefusesMalformedMessages()
    {
        Assert.Null(Parse("[]"));
        Assert.Null(Parse($$"""{"action":"pause","capturaId":"{{Id}}","token":"t"}"""));
        Assert.Null(Parse("""{"action":"stop","capturaId":"../etc"}"""));
        Assert.Null(Parse("""{"action":"stop","capturaId":1}"""));
        Assert.Null(Parse($$"""{"action":"start","capturaId":"{{Id}}"}"""));
        Assert.Null(Parse($$"""{"action":"start","capturaId":"{{Id}}","token":"{{new string('a', 201)}}"}"""));
    }
}
