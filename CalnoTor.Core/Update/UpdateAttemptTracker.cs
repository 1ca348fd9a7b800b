using System.Text.Json;

namespace CalnoTor.Core.Update;

/// <summary>
/// Contagem de tentativas de atualização da mesma versão, para um upgrade que
/// fracassa parar de reiniciar o app sozinho.
/// </summary>
public sealed class UpdateAttemptTracker
{
    /// <summary>Tentativas seguidas da mesma versão antes de parar.</summary>
    public const int MaxAttempts = 3;

    public const string FileName = "attempt.json";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private sealed record Attempt(Version Version, int Attempts);

    private sealed class AttemptDto
    {
        public string? Version { get; set; }
        public int Attempts { get; set; }
    }

    private readonly string _directory;
    private readonly string _filePath;

    public UpdateAttemptTracker(string directory)
    {
        _directory = directory;
        _filePath = Path.Combine(directory, FileName);
    }

    /// <summary>
    /// Conta outra tentativa da versão <paramref name="version"/> e deixa o
    /// arquivo pronto para o processo do instalador.
    /// </summary>
    public void RecordAttempt(Version version)
    {
        var current = Read();
        int attempts = current is not null && AppVersion.Compare(current.Version, version) == 0
            ? current.Attempts + 1
            : 1;

        Directory.CreateDirectory(_directory);
        var dto = new AttemptDto { Version = AppVersion.ToManifestString(version), Attempts = attempts };
        File.WriteAllText(_filePath, JsonSerializer.Serialize(dto, SerializerOptions));
    }

    /// <summary>
    /// Pelo novo boot: se a versão atual já alcançou a do arquivo, o
    /// instalador concluiu — apaga. Caso contrário, só relata a falha.
    /// </summary>
    public UpdateAttemptResult Reconcile(Version currentVersion)
    {
        var attempt = Read();
        if (attempt is null)
            return new UpdateAttemptResult(UpdateAttemptOutcome.None);

        if (AppVersion.Compare(currentVersion, attempt.Version) >= 0)
        {
            TryDelete();
            return new UpdateAttemptResult(UpdateAttemptOutcome.Succeeded,
                AttemptedVersion: attempt.Version, Attempts: attempt.Attempts);
        }

        return new UpdateAttemptResult(UpdateAttemptOutcome.Failed,
            AttemptedVersion: attempt.Version, Attempts: attempt.Attempts);
    }

    /// <summary>
    /// Pela checagem: a informação serve só para a versão nomeada. Qualquer
    /// outra versão recomeça do zero.
    /// </summary>
    public bool IsBlocked(Version version)
    {
        var attempt = Read();
        return attempt is not null
            && AppVersion.Compare(attempt.Version, version) == 0
            && attempt.Attempts >= MaxAttempts;
    }

    private Attempt? Read()
    {
        try
        {
            if (!File.Exists(_filePath))
                return null;
            var dto = JsonSerializer.Deserialize<AttemptDto>(File.ReadAllText(_filePath), SerializerOptions);
            if (dto is null || !AppVersion.TryParse(dto.Version, out var version))
                return null;
            return new Attempt(version, dto.Attempts);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Ilegível conta como ausente: perder a proteção desta vez vale menos
            // do que perder o boot.
            return null;
        }
    }

    private void TryDelete()
    {
        try
        {
            File.Delete(_filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Uma falha ao apagar não interrompe o boot.
        }
    }
}
