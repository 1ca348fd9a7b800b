using System.Text.Json;
using CalnoTor.Core.Captura;

namespace CalnoTor.Tests.Captura;

public class CapturaMessageTests
{
    private const string Id = "0F8FAD5B-D9CB-469F-A165-70867728950E";

    private static CapturaMessage? Parse(string json)
    {
        Assert.True(CapturaMessage.TryParse(JsonDocument.Parse(json).RootElement, out var message));
        return message;
    }

    private static bool Refuses(string json) => !CapturaMessage.TryParse(JsonDocument.Parse(json).RootElement, out _);

    [Fact]
    public void StartLowercasesIdAndClampsFpsAndDuration()
    {
        var msg = Parse($$"""{"action":"start","capturaId":"{{Id}}","token":"t","fps":9,"maxSeg":10}""")!;

        Assert.True(msg.IsStart);
        Assert.Equal(Id.ToLowerInvariant(), msg.CapturaId);
        Assert.Equal("t", msg.Token);
        Assert.Equal(CapturaMessage.MaxAllowedFramesPerSecond, msg.FramesPerSecond);
        Assert.Equal(TimeSpan.FromMinutes(1), msg.MaxDuration);
    }

    [Fact]
    public void StartWithoutFpsOrMaxSegTakesDefaults()
    {
        var msg = Parse($$"""{"action":"start","capturaId":"{{Id}}","token":"t","fps":"x"}""")!;

        Assert.Equal(2, msg.FramesPerSecond);
        Assert.Equal(CapturaMessage.MaxAllowedDuration, msg.MaxDuration);
    }

    [Fact]
    public void StopNeedsOnlyActionAndId()
    {
        var msg = Parse($$"""{"action":"stop","capturaId":"{{Id}}"}""")!;

        Assert.False(msg.IsStart);
        Assert.Null(msg.Token);
    }

    [Fact]
    public void RefusesMalformedMessages()
    {
        Assert.True(Refuses("[]"));
        Assert.True(Refuses($$"""{"action":"pause","capturaId":"{{Id}}","token":"t"}"""));
        Assert.True(Refuses("""{"action":"stop","capturaId":"../etc"}"""));
        Assert.True(Refuses($$"""{"action":"stop","capturaId":1}"""));
        Assert.True(Refuses($$"""{"action":"start","capturaId":"{{Id}}"}"""));
        Assert.True(Refuses($$"""{"action":"start","capturaId":"{{Id}}","token":"{{new string('a', 201)}}"}"""));
    }
}
