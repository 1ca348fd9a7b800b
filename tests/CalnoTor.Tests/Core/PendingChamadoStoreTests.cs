using CalnoTor.Core.Chamado;
using Xunit;

namespace CalnoTor.Tests.Core;

public sealed class PendingChamadoStoreTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calnotor-chamados-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, true);
        }
    }

    private PendingChamado Save(PendingChamadoStore store, string id, DateTimeOffset at)
    {
        Directory.CreateDirectory(_dir);
        var chamado = new PendingChamado { LocalId = id, VideoPath = store.NewVideoPath(id), SizeBytes = 3, RecordedAt = at };
        File.WriteAllText(chamado.VideoPath, "mp4");
        store.Save(chamado);
        return chamado;
    }

    [Fact]
    public void SavedOpeningSurvivesReloadAsCamelCaseJson()
    {
        var store = new PendingChamadoStore(_dir);
        var chamado = Save(store, "a", Now);
        chamado.ChamadoId = "c-1";
        chamado.Protocolo = "2025-0001";
        chamado.UploadUrl = "https://upload.example/x";
        chamado.Token = "tok";
        chamado.Uploaded = true;
        store.Save(chamado);

        var json = File.ReadAllText(Path.Combine(_dir, "a.json"));
        var loaded = Assert.Single(store.LoadAll());

        Assert.Contains("\"chamadoId\": \"c-1\"", json);
        Assert.Equal(("c-1", "tok"), (loaded.ChamadoId, loaded.Token));
        Assert.True(loaded.Uploaded);
    }

    [Fact]
    public void LoadAllReturnsOldestFirstAndRemovesOrphanAndCorruptStates()
    {
        var store = new PendingChamadoStore(_dir);
        Save(store, "new", Now);
        Save(store, "old", Now.AddDays(-1));
        File.Delete(Save(store, "orphan", Now).VideoPath);
        File.WriteAllText(Path.Combine(_dir, "corrupt.json"), "{ nope");

        var loaded = store.LoadAll();

        Assert.Equal(new[] { "old", "new" }, loaded.Select(c => c.LocalId));
        Assert.False(File.Exists(Path.Combine(_dir, "orphan.json")));
        Assert.False(File.Exists(Path.Combine(_dir, "corrupt.json")));
    }

    [Fact]
    public void DeleteOrphanVideosKeepsOnlyTheListedOnes()
    {
        var store = new PendingChamadoStore(_dir);
        var kept = Save(store, "kept", Now);
        var orphan = store.NewVideoPath("orphan");
        File.WriteAllText(orphan, "mp4");

        store.DeleteOrphanVideos(new[] { kept.VideoPath });

        Assert.True(File.Exists(kept.VideoPath));
        Assert.False(File.Exists(orphan));
    }
}
