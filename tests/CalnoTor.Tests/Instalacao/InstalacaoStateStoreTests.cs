using CalnoTor.Core.Instalacao;

namespace CalnoTor.Tests.Instalacao;

public sealed class InstalacaoStateStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calnotor-instalacao-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SaveAndLoadRoundTripWithPendingBatch()
    {
        var store = new InstalacaoStateStore(Path.Combine(_dir, "sub", "instalacao.json"));
        var state = new InstalacaoState
        {
            InstalacaoId = "inst-1",
            Token = "tok",
            Aceite = new AceiteGravacao { Aceito = true, Versao = TermoGravacao.Versao },
            Lote = new LoteSinal { Uso = { new UsoHora { Dia = "2025-03-10", Hora = 9, UsuarioWindows = "u", SegAberto = 60 } } },
            EventosPendentes = { EventoUso.Create(EventoUso.Aberto, DateTime.UtcNow, "u") },
        };

        store.Save(state);
        var loaded = store.Load();

        Assert.True(loaded.IsRegistered && loaded.GravacaoAceita);
        Assert.Equal(state.Lote.EnvioId, loaded.Lote!.EnvioId);
        Assert.Equal(60, Assert.Single(loaded.Lote.Uso).SegAberto);
        Assert.Equal(state.EventosPendentes[0].Em, Assert.Single(loaded.EventosPendentes).Em);
    }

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
