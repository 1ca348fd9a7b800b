using System.Text.Json;

namespace CalnoTor.Core.Captura;

/// <summary>O vídeo de um monitor de uma captura; <see cref="Uploaded"/> segue o progresso.</summary>
public sealed class PendingCapturaMonitor
{
    public string VideoPath { get; set; } = string.Empty;

    /// <summary>Índice do monitor, usado no nome do arquivo (<c>&lt;CapturaId&gt;-m{n}.mp4</c>).</summary>
    public int Indice { get; set; }

    public long SizeBytes { get; set; }

    /// <summary>Duração medida do vídeo.</summary>
    public int DurationSeconds { get; set; }

    /// <summary>Destino próprio do upload deste monitor.</summary>
    public string? UploadUrl { get; set; }

    /// <summary>Feito neste monitor assim que confirmado — na volta, só os restantes sobem.</summary>
    public bool Uploaded { get; set; }
}

/// <summary>
/// Estado de uma captura gravada e ainda não confirmada na central (multi-monitor): um estado
/// por <see cref="CapturaId"/>, um vídeo por monitor. Tudo persiste no upload — quedas de
/// internet e reinícios não enviam de novo o que já subiu.
/// </summary>
public sealed class PendingCaptura
{
    public string CapturaId { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;

    public DateTimeOffset RecordedAt { get; set; }

    public List<PendingCapturaMonitor> Monitores { get; set; } = new();

    /// <summary>
    /// Recomputed on every read, so monitors that LoadAll dropped for a missing video no longer
    /// count toward Prune's limit.
    /// </summary>
    public long TotalBytes => Monitores.Sum(m => m.SizeBytes);
}

/// <summary>
/// Buffer offline da captura via web (um arquivo por <see cref="PendingCaptura.CapturaId"/>, um
/// MP4 por monitor): mesma função do <see cref="CalnoTor.Core.Chamado.PendingChamadoStore"/>,
/// multi-monitor.
/// </summary>
public sealed class PendingCapturaStore
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>Teto do somatório de todos os arquivos: pressão de disco descarta o mais antigo em vez de travar a gravação.</summary>
    public const long DefaultMaxTotalBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Save and LoadAll share these options, so JSON is written and read back with the same
    /// camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public PendingCapturaStore(string directory, long maxTotalBytes = DefaultMaxTotalBytes)
    {
        Directory = directory;
        MaxTotalBytes = maxTotalBytes;
    }

    public static PendingCapturaStore CreateDefault() => new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalnoTor",
            "capturas"),
        DefaultMaxTotalBytes);

    public string Directory { get; }

    public long MaxTotalBytes { get; }

    /// <summary>
    /// Example: id "abc" and monitor 2 give abc-m2.mp4 in the same directory that
    /// DeleteOrphanVideos scans for *.mp4.
    /// </summary>
    public string NewVideoPath(string capturaId, int indice) =>
        Path.Combine(Directory, $"{capturaId}-m{indice}.mp4");

    /// <summary>Gravação via arquivo temporário + <c>Move</c> (atómico no NTFS): queda a meio do save não deixa JSON truncado que passasse por válido.</summary>
    public void Save(PendingCaptura captura)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var target = StatePath(captura.CapturaId);
        // The .tmp suffix keeps a half-written file out of LoadAll's *.json scan.
        var temp = target + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(captura, SerializerOptions));
        // overwrite lets later saves of the same CapturaId replace its state, for example after a
        // monitor's Uploaded is set.
        File.Move(temp, target, overwrite: true);
    }

    /// <summary>Pendentes válidos pela data da gravação (o mais antigo primeiro). Estados órfãos — vídeos apagados à mão, JSON corrompido — são removidos sozinhos; monitores cujo vídeo sumiu saem da lista.</summary>
    public IReadOnlyList<PendingCaptura> LoadAll()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return Array.Empty<PendingCaptura>();
        }

        var loaded = new List<PendingCaptura>();
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
        {
            PendingCaptura? captura;
            try
            {
                captura = JsonSerializer.Deserialize<PendingCaptura>(File.ReadAllText(file), SerializerOptions);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                captura = null;
            }

            // Monitors are dropped only from the returned object, and the file keeps them until
            // the next Save. When every video is gone, the state counts as orphaned below.
            captura?.Monitores.RemoveAll(m => !File.Exists(m.VideoPath));
            if (captura is null || string.IsNullOrEmpty(captura.CapturaId) || captura.Monitores.Count == 0)
            {
                TryDelete(file);
                continue;
            }

            loaded.Add(captura);
        }

        // Prune relies on this order and treats kept[0] as the oldest.
        return loaded.OrderBy(c => c.RecordedAt).ToList();
    }

    /// <summary>
    /// Limpeza ANTES do upload: um servidor parado não pode encher o disco — passou da validade
    /// ou do limite total (o mais antigo sai primeiro), o estado e os vídeos vão.
    /// Devolve os sobreviventes na ordem de gravação.
    /// </summary>
    public IReadOnlyList<PendingCaptura> Prune(DateTimeOffset now)
    {
        var kept = LoadAll().ToList();
        // The snapshot is needed because removing from kept while enumerating it would throw.
        foreach (var expired in kept.Where(c => now - c.RecordedAt > MaxAge).ToList())
        {
            Delete(expired);
            kept.Remove(expired);
        }

        var total = kept.Sum(c => c.TotalBytes);
        // The Count guard ends the loop once the list is empty, even with a limit of 0. Example:
        // 2.5 GiB total with a 1 GiB oldest capture needs one removal to reach 1.5 GiB.
        while (total > MaxTotalBytes && kept.Count > 0)
        {
            var oldest = kept[0];
            total -= oldest.TotalBytes;
            Delete(oldest);
            kept.RemoveAt(0);
        }

        return kept;
    }

    /// <summary>Apaga os vídeos de todos os monitores e o estado da captura.</summary>
    public void Delete(PendingCaptura captura)
    {
        foreach (var monitor in captura.Monitores)
        {
            TryDelete(monitor.VideoPath);
        }

        // TryDelete swallows IO failures, so Delete does not throw for a locked or denied file.
        TryDelete(StatePath(captura.CapturaId));
    }

    /// <summary>Startup: vídeo/MP4 truncado de um Save abortado, ou vídeo de captura apagada à mão.</summary>
    public void DeleteOrphanVideos(IEnumerable<string> keepPaths)
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return;
        }

        // Matching ignores case, as Windows paths do. Kept paths must have the same
        // Directory-plus-name form that EnumerateFiles returns, as NewVideoPath builds them.
        var keep = new HashSet<string>(keepPaths, StringComparer.OrdinalIgnoreCase);
        foreach (var path in System.IO.Directory.EnumerateFiles(Directory, "*.mp4"))
        {
            if (!keep.Contains(path))
            {
                TryDelete(path);
            }
        }
    }

    private string StatePath(string capturaId) => Path.Combine(Directory, capturaId + ".json");

    /// <summary>
    /// File.Delete does not throw for a missing file. A locked or denied file stays for a later
    /// pass.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
