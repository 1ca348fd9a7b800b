using CalnoTor.Core.Captura;

namespace CalnoTor.Tests.Captura;

public sealed class PendingCapturaStoreTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calnotor-capturas-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, true);
        }
    }

    private PendingCaptura Save(PendingCapturaStore store, string id, DateTimeOffset at, long size = 10, int monitors = 1)
    {
        Directory.CreateDirectory(_dir);
        var captura = new PendingCaptura { CapturaId = id, Token = "t", RecordedAt = at };
        for (var i = 0; i < monitors; i++)
        {
            var path = store.NewVideoPath(id, i);
            File.WriteAllText(path, "mp4");
            captura.Monitores.Add(new PendingCapturaMonitor { VideoPath = path, Indice = i, SizeBytes = size });
        }

        store.Save(captura);
        return captura;
    }

    [Fact]
    public void LoadAllReturnsOldestFirstAndDropsMonitorsWhoseVideoIsGone()
    {
        var store = new PendingCapturaStore(_dir);
        Save(store, "b", Now);
        var older = Save(store, "a", Now.AddHours(-1), monitors: 2);
        File.Delete(older.Monitores[1].VideoPath);

        var loaded = store.LoadAll();

        Assert.Equal(new[] { "a", "b" }, loaded.Select(c => c.CapturaId));
        Assert.Equal(0, Assert.Single(loaded[0].Monitores).Indice);
    }

    [Fact]
    public void LoadAllRemovesOrphanAndCorruptStates()
    {
        var store = new PendingCapturaStore(_dir);
        Assert.Empty(store.LoadAll());
        var gone = Save(store, "gone", Now);
        File.Delete(gone.Monitores[0].VideoPath);
        File.WriteAllText(Path.Combine(_dir, "bad.json"), "{ truncado");

        Assert.Empty(store.LoadAll());
        Assert.Empty(Directory.GetFiles(_dir, "*.json"));
    }

    [Fact]
    public void PruneDeletesCapturasOlderThanMaxAge()
    {
        var store = new PendingCapturaStore(_dir);
        var old = Save(store, "old", Now - PendingCapturaStore.MaxAge - TimeSpan.FromMinutes(1));
        Save(store, "new", Now.AddDays(-1));

        var kept = store.Prune(Now);

        Assert.Equal("new", Assert.Single(kept).CapturaId);
        Assert.False(File.Exists(old.Monitores[0].VideoPath));
        Assert.False(File.Exists(Path.Combine(_dir, "old.json")));
    }

    [Fact]
    public void PruneDropsOldestUntilUnderTotalSize()
    {
        var store = new PendingCapturaStore(_dir, maxTotalBytes: 250);
        Save(store, "c1", Now.AddHours(-3), size: 100);
        Save(store, "c2", Now.AddHours(-2), size: 100);
        Save(store, "c3", Now.AddHours(-1), size: 50, monitors: 2);

        var kept = store.Prune(Now);

        Assert.Equal(new[] { "c2", "c3" }, kept.Select(c => c.CapturaId));
        Assert.Equal(new[] { "c2", "c3" }, store.LoadAll().Select(c => c.CapturaId));
    }

    [Fact]
    public void DeleteOrphanVideosKeepsOnlyListedPaths()
    {
        var store = new PendingCapturaStore(_dir);
        var kept = Save(store, "k", Now);
        var orphan = store.NewVideoPath("x", 0);
        File.WriteAllText(orphan, "mp4");

        store.DeleteOrphanVideos(new[] { kept.Monitores[0].VideoPath.ToUpperInvariant() });

        Assert.True(File.Exists(kept.Monitores[0].VideoPath));
        Assert.False(File.Exists(orphan));
    }
}
