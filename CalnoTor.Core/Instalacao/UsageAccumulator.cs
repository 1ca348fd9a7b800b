/*
 * Sums three second counters (Aberto, Visivel, Canal) per day key, local hour and Windows user,
 * under one lock. AddInterval splits time at hour boundaries. Each bucket is capped at 3600 s per
 * counter. Snapshot reads whole seconds without clearing anything, and Commit subtracts exactly
 * what was sent, so seconds added in between carry over to the next batch. Every add prunes the
 * buckets down to the 14 most recent day keys.
 */
using System.Globalization;

namespace CalnoTor.Core.Instalacao;

/// <summary>
/// Agrega segundos por (dia, hora local, usuário Windows). AddInterval divide os
/// intervalos por hora e o Snapshot empacota; retenção de no máximo os últimos 14 dias.
/// </summary>
public sealed class UsageAccumulator
{
    /// <summary>
    /// This counts distinct day keys present, not calendar days back from today, so gaps between
    /// days use up no retention.
    /// </summary>
    public const int MaxDias = 14;
    private const int HourSeconds = 3600;

    private sealed class Bucket
    {
        public double Aberto;
        public double Visivel;
        public double Canal;
    }

    private readonly object _lock = new();
    private readonly Dictionary<(string Dia, int Hora, string Usuario), Bucket> _buckets = new();

    /// <summary>
    /// Rows with an empty day or user, or an hour outside 0–23, are skipped. The rest go through
    /// Add, so the caps and pruning apply to them too.
    /// </summary>
    public UsageAccumulator(IEnumerable<UsoHora>? pendente = null)
    {
        if (pendente == null)
        {
            return;
        }

        foreach (var uso in pendente)
        {
            if (string.IsNullOrEmpty(uso.Dia) || string.IsNullOrEmpty(uso.UsuarioWindows) ||
                uso.Hora is < 0 or > 23)
            {
                continue;
            }

            Add(uso.Dia, uso.Hora, uso.UsuarioWindows, uso.SegAberto, uso.SegVisivel, uso.SegCanal);
        }
    }

    /// <summary>
    /// The invariant, fixed-width format makes ordinal string order match chronological order,
    /// which PruneOldDays and Snapshot rely on.
    /// </summary>
    public static string DayKey(DateTime localTime) =>
        localTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Divide [ini, fim) nas horas locais cheias e soma os segundos de cada trecho.
    /// </summary>
    public void AddInterval(DateTime startLocal, DateTime endLocal, string usuarioWindows,
        bool aberto, bool visivel, bool canal)
    {
        if (string.IsNullOrEmpty(usuarioWindows) || endLocal <= startLocal || !(aberto || visivel || canal))
        {
            return;
        }

        // Example: 10:40 to 12:15 adds 1200 s to hour 10, 3600 s to hour 11 and 900 s to hour 12.
        // A slice after midnight gets the next day key because DayKey reads each slice's own
        // start.
        for (var cursor = startLocal; cursor < endLocal;)
        {
            var nextHour = new DateTime(cursor.Year, cursor.Month, cursor.Day, cursor.Hour, 0, 0)
                .AddHours(1);
            var segEnd = nextHour < endLocal ? nextHour : endLocal;
            var seg = (segEnd - cursor).TotalSeconds;
            AddSeconds(DayKey(cursor), cursor.Hour, usuarioWindows, aberto ? seg : 0, visivel ? seg : 0, canal ? seg : 0);
            cursor = segEnd;
        }
    }

    public void Add(string dia, int hora, string usuarioWindows,
        int segAberto, int segVisivel, int segCanal) =>
        AddSeconds(dia, hora, usuarioWindows, segAberto, segVisivel, segCanal);

    private void AddSeconds(string dia, int hora, string usuarioWindows,
        double aberto, double visivel, double canal)
    {
        // When there is nothing to add, no empty bucket is created. A negative value next to
        // positive ones counts as 0 below.
        if (string.IsNullOrEmpty(dia) || string.IsNullOrEmpty(usuarioWindows) ||
            aberto <= 0 && visivel <= 0 && canal <= 0)
        {
            return;
        }

        lock (_lock)
        {
            var key = (dia, hora, usuarioWindows);
            if (!_buckets.TryGetValue(key, out var bucket))
            {
                bucket = new Bucket();
                _buckets[key] = bucket;
            }

            // Each counter saturates at one hour, so overlapping intervals for the same key cannot
            // report more than 3600 s.
            bucket.Aberto = Math.Min(HourSeconds, bucket.Aberto + Math.Max(0, aberto));
            bucket.Visivel = Math.Min(HourSeconds, bucket.Visivel + Math.Max(0, visivel));
            bucket.Canal = Math.Min(HourSeconds, bucket.Canal + Math.Max(0, canal));
            PruneOldDays();
        }
    }

    /// <summary>Mantém só os <see cref="MaxDias"/> dias mais recentes.</summary>
    private void PruneOldDays()
    {
        var dias = _buckets.Keys.Select(k => k.Dia).Distinct(StringComparer.Ordinal).OrderBy(d => d, StringComparer.Ordinal).ToList();
        if (dias.Count <= MaxDias)
        {
            return;
        }

        // Example: with 15 distinct day keys, the earliest is removed for every hour and user.
        var drop = dias.Take(dias.Count - MaxDias).ToHashSet(StringComparer.Ordinal);
        foreach (var key in _buckets.Keys.Where(k => drop.Contains(k.Dia)).ToList())
        {
            _buckets.Remove(key);
        }
    }

    /// <summary>
    /// Fotografia para envio, na ordem dia → hora → usuário; nada se apaga, Commit
    /// confirma.
    /// </summary>
    public IReadOnlyList<UsoHora> Snapshot()
    {
        lock (_lock)
        {
            // The buckets stay untouched. Rows that round to zero in all three counters are left
            // out.
            return _buckets
                .Select(pair => new UsoHora
                {
                    Dia = pair.Key.Dia,
                    Hora = pair.Key.Hora,
                    UsuarioWindows = pair.Key.Usuario,
                    SegAberto = Whole(pair.Value.Aberto),
                    SegVisivel = Whole(pair.Value.Visivel),
                    SegCanal = Whole(pair.Value.Canal),
                })
                .Where(u => u.SegAberto > 0 || u.SegVisivel > 0 || u.SegCanal > 0)
                .OrderBy(u => u.Dia, StringComparer.Ordinal)
                .ThenBy(u => u.Hora)
                .ThenBy(u => u.UsuarioWindows, StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>Arredonda para segundos inteiros, entre 0 e 3600.</summary>
    private static int Whole(double seconds) =>
        (int)Math.Clamp(Math.Round(seconds, MidpointRounding.AwayFromZero), 0, HourSeconds);

    /// <summary>Abate o que entrou no lote; o acumulado depois do snapshot fica.</summary>
    public void Commit(IEnumerable<UsoHora> sent)
    {
        lock (_lock)
        {
            foreach (var u in sent)
            {
                var key = (u.Dia, u.Hora, u.UsuarioWindows);
                if (!_buckets.TryGetValue(key, out var bucket))
                {
                    continue;
                }

                // The rounded amounts sent are subtracted, so seconds added after Snapshot remain,
                // and so does any rounding fraction: 100.4 s sent as 100 leaves 0.4 s.
                bucket.Aberto -= u.SegAberto;
                bucket.Visivel -= u.SegVisivel;
                bucket.Canal -= u.SegCanal;
                // A bucket holding a leftover 0.4 s is kept, but Snapshot omits it until it
                // reaches 0.5 s.
                if (Math.Abs(bucket.Aberto) < 0.001 && Math.Abs(bucket.Visivel) < 0.001 &&
                    Math.Abs(bucket.Canal) < 0.001)
                {
                    _buckets.Remove(key);
                }
            }
        }
    }
}
