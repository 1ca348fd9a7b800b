using CalnoTor.Core.Instalacao;

namespace CalnoTor.Tests.Instalacao;

public class SinalOutboxTests
{
    private readonly UsageAccumulator _usage = new();
    private readonly EventoBuffer _eventos = new();
    private readonly List<string> _log = new();
    private int _persisted;

    public SinalOutboxTests()
    {
        _usage.Add("2025-03-10", 9, "u", 60, 60, 0);
        _eventos.Add(EventoUso.Create(EventoUso.Aberto, DateTime.UtcNow, "u"));
    }

    private Task<string?> Flush(SinalOutbox outbox, Func<LoteSinal, Task<string>> send) =>
        outbox.FlushAsync(send, () => _persisted++, _log.Add);

    [Fact]
    public async Task BadRequestDiscardsTheBatchWithLog()
    {
        var outbox = new SinalOutbox(_usage, _eventos);
        LoteSinal? sent = null;

        var result = await Flush(outbox, lote => { sent = lote; throw new SinalRecusadoException(400); });

        Assert.Null(result);
        Assert.Null(outbox.Lote);
        Assert.Contains(sent!.EnvioId, Assert.Single(_log));
        Assert.Empty(_usage.Snapshot());
    }

    [Fact]
    public async Task FailedBatchIsKeptAndSentAgainUnderTheSameEnvioId()
    {
        var outbox = new SinalOutbox(_usage, _eventos);
        await Assert.ThrowsAsync<SinalRecusadoException>(() => Flush(outbox, _ => throw new SinalRecusadoException(503)));
        var kept = outbox.Lote!;

        // Reinício: o lote guardado volta pelo estado, e o uso novo sai num lote à parte.
        _usage.Add("2025-03-10", 10, "u", 30, 0, 0);
        var restored = new SinalOutbox(_usage, new EventoBuffer(), kept);
        var sent = new List<LoteSinal>();
        var result = await Flush(restored, lote => { sent.Add(lote); return Task.FromResult(lote.EnvioId); });

        Assert.Equal(kept.EnvioId, sent[0].EnvioId);
        Assert.Equal(10, Assert.Single(sent[1].Uso).Hora);
        Assert.Equal(sent[1].EnvioId, result);
        Assert.Null(restored.Lote);
    }
}
