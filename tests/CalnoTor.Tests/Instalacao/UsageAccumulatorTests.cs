using CalnoTor.Core.Instalacao;

namespace CalnoTor.Tests.Instalacao;

public class UsageAccumulatorTests
{
    private static readonly DateTime Day = new(2025, 3, 10);

    [Fact]
    public void AddIntervalSplitsByLocalHourAndSnapshotIsOrdered()
    {
        var acc = new UsageAccumulator();
        acc.AddInterval(Day.AddHours(10).AddMinutes(50), Day.AddHours(12).AddMinutes(10), "u", aberto: true, visivel: true, canal: false);
        acc.AddInterval(Day.AddHours(11), Day.AddHours(11).AddSeconds(30), "a", aberto: false, visivel: false, canal: true);

        var uso = acc.Snapshot();

        Assert.Equal(new[] { "10u600", "11a0", "11u3600", "12u600" }, uso.Select(u => $"{u.Hora}{u.UsuarioWindows}{u.SegAberto}"));
        Assert.All(uso, u => Assert.Equal("2025-03-10", u.Dia));
        Assert.Equal(30, uso[1].SegCanal);
        Assert.Equal(0, uso[0].SegCanal);
    }

    [Fact]
    public void IgnoresIntervalsWithNothingToCount()
    {
        var acc = new UsageAccumulator();
        acc.AddInterval(Day, Day.AddMinutes(5), "", true, true, true);
        acc.AddInterval(Day.AddMinutes(5), Day, "u", true, true, true);
        acc.AddInterval(Day, Day.AddMinutes(5), "u", false, false, false);

        Assert.Empty(acc.Snapshot());
    }

    [Fact]
    public void HourBucketIsCappedAtOneHour()
    {
        var acc = new UsageAccumulator();
        acc.Add("2025-03-10", 9, "u", 3000, 0, 0);
        acc.Add("2025-03-10", 9, "u", 3000, 0, 0);

        Assert.Equal(3600, Assert.Single(acc.Snapshot()).SegAberto);
    }

    [Fact]
    public void KeepsOnlyTheMostRecentDays()
    {
        var acc = new UsageAccumulator();
        for (var d = 0; d <= UsageAccumulator.MaxDias; d++)
        {
            acc.Add(UsageAccumulator.DayKey(Day.AddDays(d)), 8, "u", 60, 0, 0);
        }

        var dias = acc.Snapshot().Select(u => u.Dia).ToList();
        Assert.Equal(UsageAccumulator.MaxDias, dias.Count);
        Assert.Equal("2025-03-11", dias[0]);
    }

    [Fact]
    public void CommitSubtractsWhatWasSentAndKeepsWhatCameAfter()
    {
        var acc = new UsageAccumulator();
        acc.Add("2025-03-10", 9, "u", 100, 0, 0);
        acc.Add("2025-03-10", 10, "u", 50, 0, 0);
        var sent = acc.Snapshot();
        acc.Add("2025-03-10", 9, "u", 20, 0, 0);

        acc.Commit(sent);

        var left = Assert.Single(acc.Snapshot());
        Assert.Equal((9, 20), (left.Hora, left.SegAberto));
    }

    [Fact]
    public void FractionsLeftAfterCommitAreNotLost()
    {
        var acc = new UsageAccumulator();
        acc.AddInterval(Day, Day.AddSeconds(10.4), "u", true, false, false);
        acc.Commit(acc.Snapshot());
        Assert.Empty(acc.Snapshot());

        acc.AddInterval(Day, Day.AddSeconds(0.2), "u", true, false, false);

        Assert.Equal(1, Assert.Single(acc.Snapshot()).SegAberto);
    }

    [Fact]
    public void RestoresPendingUsageSkippingInvalidRows()
    {
        var acc = new UsageAccumulator(new[]
        {
            new UsoHora { Dia = "2025-03-10", Hora = 9, UsuarioWindows = "u", SegVisivel = 40 },
            new UsoHora { Dia = "2025-03-10", Hora = 24, UsuarioWindows = "u", SegVisivel = 40 },
            new UsoHora { Dia = "", Hora = 9, UsuarioWindows = "u", SegVisivel = 40 },
        });

        Assert.Equal(40, Assert.Single(acc.Snapshot()).SegVisivel);
    }
}
