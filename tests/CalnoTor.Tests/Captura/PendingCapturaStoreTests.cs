using CalnoTor.Core.Captura;

namespace CalnoTor.Tests.Captura;

public sealed class PendingCapturaStoreTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calnotor-capturas-" + Guid.NewGuid().ToString("N"));
    private readonly PendingCapturaStore _store;

    public PendingCapturaStoreTests()
    {
        _store = new PendingCapturaStore(_dir, maxTotalBytes: 250);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private PendingCaptura Save(string id, DateTimeOffset at, long size = 10, int monitors = 1)
    {
        Directory.CreateDirectory(_dir);
        var captura = new PendingCaptura { CapturaId = id, Token = "t", RecordedAt = at };
        for (var i = 0; i < monitors; i++)
        {
            File.WriteAllText(_store.NewVideoPath(id, i), "mp4");
            captura.Monitores.Add(new PendingCapturaMonitor { VideoPath = _store.NewVideoPath(id, i), Indice = i, SizeBytes = size });
        }

        _store.Save(captura);
        return captura;
    }

    [Fact]
    public void LoadAllReturnsOldestFirstAndDropsMonitorsWhoseVideoIsGone()
    {
        Assert.Empty(_store.LoadAll());
        Save("b", Now);
        File.Delete(Save("a", Now.AddHours(-1), monitors: 2).Monitores[1].VideoPath);

        var loaded = _store.LoadAll();

        Assert.Equal(new[] { "a", "b" }, loaded.Select(c => c.CapturaId));
        Assert.Equal(0, Assert.Single(loaded[0].Monitores).Indice);
    }

    [Fact]
    public void LoadAllRemovesOrphanAndCorruptStates()
    {
        File.Delete(Save("gone", Now).Monitores[0].VideoPath);
        File.WriteAllText(Path.Combine(_dir, "bad.json"), "{ truncado");

        Assert.Empty(_store.LoadAll());
        Assert.Empty(Directory.GetFiles(_dir, "*.json"));
    }

    [Fact]
    public void PruneDeletesCapturasOlderThanMaxAge()
    {
        var old = Save("old", Now - PendingCapturaStore.MaxAge - TimeSpan.FromMinutes(1));
        Save("new", Now.AddDays(-1));

        Assert.Equal("new", Assert.Single(_store.Prune(Now)).CapturaId);
        Assert.False(File.Exists(old.Monitores[0].VideoPath));
        Assert.False(File.Exists(Path.Combine(_dir, "old.json")));
    }

    [Fact]
    public void PruneDropsOldestUntilUnderTotalSize()
    {
        Save("c1", Now.AddHours(-3), size: 100);
        Save("c2", Now.AddHours(-2), size: 100);
        Save("c3", Now.AddHours(-1), size: 50, monitors: 2);

        Assert.Equal(new[] { "c2", "c3" }, _store.Prune(Now).Select(c => c.CapturaId));
        Assert.Equal(new[] { "c2", "c3" }, _store.LoadAll().Select(c => c.CapturaId));
    }
}
