using CalnoTor.Core.Instalacao;

namespace CalnoTor.Tests.Instalacao;

public class EventoBufferTests
{
    private static EventoUso Evento(int minuto) =>
        EventoUso.Create(EventoUso.Aberto, new DateTime(2025, 3, 10, 9, minuto, 0, DateTimeKind.Utc), "u");

    [Fact]
    public void CommitRemovesOnlyWhatTheSnapshotSaw()
    {
        var buffer = new EventoBuffer(new[] { Evento(1), Evento(2) });
        var (itens, geracao) = buffer.Snapshot();
        buffer.Add(Evento(3));

        buffer.Commit(geracao);

        Assert.Equal(2, itens.Count);
        Assert.Equal(Evento(3).Em, Assert.Single(buffer.Snapshot().Itens).Em);
    }

    [Fact]
    public void KeepsTheLatestMaxAndIgnoresIncompleteEvents()
    {
        var buffer = new EventoBuffer();
        for (var i = 0; i < EventoBuffer.Max + 2; i++)
        {
            buffer.Add(Evento(i));
        }
        buffer.Add(new EventoUso { Tipo = EventoUso.Aberto });
        buffer.Add(new EventoUso { UsuarioWindows = "u" });

        var itens = buffer.Snapshot().Itens;

        Assert.Equal(EventoBuffer.Max, itens.Count);
        Assert.Equal(Evento(2).Em, itens[0].Em);
    }
}
