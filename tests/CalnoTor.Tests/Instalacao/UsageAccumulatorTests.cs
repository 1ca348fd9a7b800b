using CalnoTor.Core.Instalacao;

namespace CalnoTor.Tests.Instalacao;

public class UsageAccumulatorTests
{
    private const string Dia = "2025-03-10";
    private static readonly DateTime Day = new(2025, 3, 10);
    private readonly UsageAccumulator _acc = new();

    [Fact]
    public void AddIntervalSplitsByLocalHourAndSnapshotIsOrdered()
    {
        _acc.AddInterval(Day.AddHours(10).AddMinutes(50), Day.AddHours(12).AddMinutes(10), "u", true, true, false);
        _acc.AddInterval(Day.AddHours(11), Day.AddHours(11).AddSeconds(30), "a", false, false, true);

        Assert.Equal(new[] { "10u600/0", "11a0/30", "11u3600/0", "12u600/0" },
            _acc.Snapshot().Select(u => $"{u.Hora}{u.UsuarioWindows}{u.SegVisivel}/{u.SegCanal}"));
    }

    [Fact]
    public void IgnoresEmptyIntervalsAndCapsAnHourAtOneHour()
    {
        _acc.AddInterval(Day, Day.AddMinutes(5), "", true, true, true);
        _acc.AddInterval(Day.AddMinutes(5), Day, "u", true, true, true);
        _acc.AddInterval(Day, Day.AddMinutes(5), "u", false, false, false);
        Assert.Empty(_acc.Snapshot());

        _acc.Add(Dia, 9, "u", 3000, 0, 0);
        _acc.Add(Dia, 9, "u", 3000, 0, 0);
        Assert.Equal(3600, Assert.Single(_acc.Snapshot()).SegAberto);
    }

    [Fact]
    public void CommitSubtractsWhatWasSentAndKeepsWhatCameAfter()
    {
        _acc.Add(Dia, 9, "u", 100, 0, 0);
        _acc.Add(Dia, 10, "u", 50, 0, 0);
        var sent = _acc.Snapshot();
        _acc.Add(Dia, 9, "u", 20, 0, 0);

        _acc.Commit(sent);

        var left = Assert.Single(_acc.Snapshot());
        Assert.Equal((9, 20), (left.Hora, left.SegAberto));
    }

    [Fact]
    public void FractionsLeftAfterCommitAreNotLost()
    {
        _acc.AddInterval(Day, Day.AddSeconds(10.4), "u", true, false, false);
        _acc.Commit(_acc.Snapshot());
        Assert.Empty(_acc.Snapshot());

        _acc.AddInterval(Day, Day.AddSeconds(0.2), "u", true, false, false);

        Assert.Equal(1, Assert.Single(_acc.Snapshot()).SegAberto);
    }

    [Fact]
    public void RestoresPendingUsageKeepingValidRowsOfTheMostRecentDays()
    {
        var rows = Enumerable.Range(0, UsageAccumulator.MaxDias + 1)
            .Select(d => new UsoHora { Dia = UsageAccumulator.DayKey(Day.AddDays(d)), Hora = 9, UsuarioWindows = "u", SegVisivel = 40 })
            .Append(new UsoHora { Dia = UsageAccumulator.DayKey(Day.AddDays(UsageAccumulator.MaxDias)), Hora = 24, UsuarioWindows = "u", SegVisivel = 40 });

        var dias = new UsageAccumulator(rows).Snapshot().Select(u => u.Dia).ToList();

        Assert.Equal(UsageAccumulator.MaxDias, dias.Count);
        Assert.Equal("2025-03-11", dias[0]);
    }
}
