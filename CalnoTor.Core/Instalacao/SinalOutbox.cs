using System.Net;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace CalnoTor.Core.Instalacao;

/// <summary>
/// Lote de uso e eventos enviado ao Syvolia, com um envioId fixo para o reenvio.
/// </summary>
public sealed class LoteSinal
{
    [JsonIgnore]
    public bool IsEmpty => Uso.Count == 0 && Eventos.Count == 0;

    [JsonPropertyName("envioId")]
    public string EnvioId { get; set; } = Guid.NewGuid().ToString();

    [JsonPropertyName("uso")]
    public List<UsoHora> Uso { get; set; } = new();

    [JsonPropertyName("eventos")]
    public List<EventoUso> Eventos { get; set; } = new();
}

/// <summary>
/// O Syvolia recusou o sinal. Guarda o status HTTP; só o 400 descarta o lote.
/// </summary>
public sealed class SinalRecusadoException : HttpRequestException
{
    /// <summary>
    /// The int status becomes StatusCode, which ShouldDiscardBatch checks.
    /// </summary>
    public SinalRecusadoException(int status)
        : base($"O Syvolia recusou o pedido (HTTP {status}).", null, (HttpStatusCode)status)
    {
    }

    /// <summary>
    /// Only 400 discards the batch; any other status or network error keeps it for resending.
    /// </summary>
    public static bool ShouldDiscardBatch(Exception ex) =>
        ex is SinalRecusadoException { StatusCode: HttpStatusCode.BadRequest };
}

/// <summary>
/// Uma tentativa por lote a cada chamada. O lote recém-formado vira Lote e, se o
/// envio falhar, sai no próximo envio sob o mesmo envioId.
/// </summary>
public sealed class SinalOutbox
{
    private readonly UsageAccumulator _usage;
    private readonly EventoBuffer _eventos;

    public SinalOutbox(UsageAccumulator usage, EventoBuffer eventos, LoteSinal? pendente = null)
    {
        _usage = usage;
        _eventos = eventos;
        // A restored empty batch is dropped so it is never resent.
        Lote = pendente is { IsEmpty: false } ? pendente : null;
    }

    /// <summary>Lote em espera (falhou ou foi restaurado); o chamador o guarda via persist.</summary>
    public LoteSinal? Lote { get; private set; }

    /// <summary>
    /// Envia o lote em espera e, em seguida, um lote novo com o que acumulou.
    /// Devolve o resultado do lote novo se o Syvolia o aceitou; senão, o do lote pendente.
    /// </summary>
    public async Task<T?> FlushAsync<T>(
        Func<LoteSinal, Task<T>> send,
        Action persist,
        Action<string> log)
    {
        var result = default(T);

        var pendente = Lote;
        if (pendente != null)
        {
            // Failures other than 400 throw out of FlushAsync here, so Lote keeps the pending
            // batch and no new batch is formed or committed.
            var (ok, r) = await TrySendAsync(pendente, send, persist, log);
            if (ok)
            {
                result = r;
            }
        }

        // An empty batch is still sent, but it never becomes Lote, so Resolve leaves Lote alone
        // for it.
        var novo = FormarLote(persist);
        var (okNovo, rNovo) = await TrySendAsync(novo, send, persist, log);
        // The pending result is returned only when the new batch was discarded with a 400.
        return okNovo ? rNovo : result;
    }

    /// <summary>Fotografa o que os medidores trouxeram e confirma o avanco na memoria.</summary>
    private LoteSinal FormarLote(Action persist)
    {
        var uso = _usage.Snapshot();
        var (eventos, seqLido) = _eventos.Snapshot();
        var novo = new LoteSinal { Uso = uso.ToList(), Eventos = eventos.ToList() };
        if (!novo.IsEmpty)
        {
            // Lote is null here: a pending batch was either resolved above or made FlushAsync
            // throw.
            Lote = novo;
            // The counters are reduced before sending, so until the send succeeds this data lives
            // only in Lote; persist stores it.
            _usage.Commit(uso);
            _eventos.Commit(seqLido);
            persist();
        }

        return novo;
    }

    /// <summary>
    /// Tenta o lote uma vez: sai do outbox no 200, fica pendente em falha de rede ou
    /// 5xx, e no 400 e descartado com log.
    /// </summary>
    private async Task<(bool Ok, T? Result)> TrySendAsync<T>(
        LoteSinal lote,
        Func<LoteSinal, Task<T>> send,
        Action persist,
        Action<string> log)
    {
        try
        {
            var result = await send(lote);
            Resolve(lote, persist);
            return (true, result);
        }
        catch (Exception ex) when (SinalRecusadoException.ShouldDiscardBatch(ex))
        {
            log($"O Syvolia recusou o lote {lote.EnvioId} (HTTP 400): descartado, não vai ser reenviado.");
            Resolve(lote, persist);
            return (false, default);
        }
    }

    /// <summary>Solta o lote no 200 ou no 400 e chama persist.</summary>
    private void Resolve(LoteSinal lote, Action persist)
    {
        // A batch that is not the current Lote, such as an empty one, does not clear the pending
        // batch.
        if (!ReferenceEquals(Lote, lote))
        {
            return;
        }

        Lote = null;
        persist();
    }
}
