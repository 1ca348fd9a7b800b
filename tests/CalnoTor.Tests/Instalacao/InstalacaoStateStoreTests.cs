using CalnoTor.Core.Instalacao;

namespace CalnoTor.Tests.Instalacao;

public sealed class InstalacaoStateStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calnotor-instalacao-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void MissingOrUnreadableStateLoadsEmpty()
    {
        var store = new InstalacaoStateStore(Path.Combine(_dir, "instalacao.json"));
        Assert.False(store.Load().IsRegistered);

        Directory.CreateDirectory(_dir);
        File.WriteAllText(store.FilePath, "{\"instalacaoId\": ");

        Assert.False(store.Load().IsRegistered);
    }
}
