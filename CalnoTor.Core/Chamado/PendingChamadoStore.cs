/*
 * Keeps each unsent chamado offline as a JSON state file and an MP4, both named by LocalId in one
 * directory. Save writes the state. LoadAll reads every state back, deletes the broken ones and
 * returns the rest oldest first. Delete removes both files of one chamado, and DeleteOrphanVideos
 * clears any MP4 not in a given keep list. Errors from deleting files are swallowed, so cleanup
 * never stops the caller.
 */
using System.Text.Json;

namespace CalnoTor.Core.Chamado;

/// <summary>
/// Buffer offline do chamado remoto: diretório por <see cref="PendingChamado.LocalId"/>
/// (<c>&lt;LocalId&gt;.mp4</c> + <c>&lt;LocalId&gt;.json</c>).
/// </summary>
public sealed class PendingChamadoStore
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public PendingChamadoStore(string directory)
    {
        Directory = directory;
    }

    public static PendingChamadoStore CreateDefault() => new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalnoTor",
            "chamados"));

    public string Directory { get; }

    public string NewVideoPath(string localId) => Path.Combine(Directory, localId + ".mp4");

    /// <summary>Grava via ficheiro temporário + <c>Move</c> (atómico no NTFS): uma paragem a meio da escrita não deixa um JSON truncado que passasse por válido.</summary>
    public void Save(PendingChamado chamado)
    {
        // CreateDirectory does nothing if the directory already exists, so Save also works as the
        // first write on a fresh machine.
        System.IO.Directory.CreateDirectory(Directory);
        var target = StatePath(chamado.LocalId);
        // The temp name ends in ".json.tmp", which the "*.json" filter in LoadAll does not match,
        // so a leftover temp file is never read as a state.
        var temp = target + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(chamado, SerializerOptions));
        File.Move(temp, target, overwrite: true);
    }

    /// <summary>Pendentes válidos pela data da gravação (o mais antigo primeiro). Estados órfãos — vídeo apagado à mão, JSON corrompido — são removidos sozinhos.</summary>
    public IReadOnlyList<PendingChamado> LoadAll()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return Array.Empty<PendingChamado>();
        }

        var loaded = new List<PendingChamado>();
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
        {
            PendingChamado? chamado;
            try
            {
                chamado = JsonSerializer.Deserialize<PendingChamado>(File.ReadAllText(file), SerializerOptions);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                chamado = null;
            }

            // A state whose video is gone cannot be uploaded, so its JSON is deleted here instead
            // of being skipped on every load.
            if (chamado is null || string.IsNullOrEmpty(chamado.LocalId) || !File.Exists(chamado.VideoPath))
            {
                TryDelete(file);
                continue;
            }

            loaded.Add(chamado);
        }

        return loaded.OrderBy(c => c.RecordedAt).ToList();
    }

    public void Delete(PendingChamado chamado)
    {
        // The video goes first: if the state delete fails or never runs, the next LoadAll sees the
        // missing video and removes the state.
        TryDelete(chamado.VideoPath);
        TryDelete(StatePath(chamado.LocalId));
    }

    public void DeleteOrphanVideos(IEnumerable<string> keepPaths)
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return;
        }

        // Keep paths must be full paths, as EnumerateFiles returns them (Directory plus file
        // name). The case-insensitive comparison follows Windows paths.
        var keep = new HashSet<string>(keepPaths, StringComparer.OrdinalIgnoreCase);
        foreach (var path in System.IO.Directory.EnumerateFiles(Directory, "*.mp4"))
        {
            if (!keep.Contains(path))
            {
                TryDelete(path);
            }
        }
    }

    private string StatePath(string localId) => Path.Combine(Directory, localId + ".json");

    /// <summary>
    /// Only IO and access errors are swallowed; a locked file stays for a later pass.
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
