using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CalnoTor.Core.Update;

/// <summary>
/// Manifesto de atualização. <b>URL e SHA-256 estão por arquitetura</b>, para
/// que cada máquina baixe só o pacote da sua.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// Sufixo das chaves dos pacotes do build legado.
    /// </summary>
    public const string LegacySuffix = "-legado";

    /// <summary>
    /// Versão anunciada, no formato que <see cref="AppVersion"/> lê.
    /// </summary>
    public required Version Version { get; init; }

    /// <summary>
    /// Pacote por chave de arquitetura — a sem sufixo ou a com
    /// <see cref="LegacySuffix"/>; <see cref="PackageKey"/> monta a chave.
    /// </summary>
    public required IReadOnlyDictionary<string, UpdatePackage> Packages { get; init; }

    /// <summary>
    /// The lookup ignores case only for manifests built by Parse, whose dictionary uses
    /// OrdinalIgnoreCase, so "X64" finds "x64".
    /// </summary>
    public bool TryGetPackage(string architecture, out UpdatePackage package) =>
        Packages.TryGetValue(architecture, out package!);

    /// <summary>
    /// Chave do manifesto para uma arquitetura do .NET. Arquiteturas não
    /// listadas caem em seu próprio nome em minúsculas, e
    /// <see cref="UpdateManifest.TryGetPackage"/> devolve falso em vez de lançar.
    /// </summary>
    public static string ArchitectureKey(Architecture architecture) => architecture switch
    {
        Architecture.X64 => "x64",
        Architecture.X86 => "x86",
        Architecture.Arm64 => "arm64",
        _ => architecture.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Chave do pacote para a arquitetura, com <see cref="LegacySuffix"/> quando
    /// <paramref name="legacy"/> é verdadeiro.
    /// </summary>
    public static string PackageKey(Architecture architecture, bool legacy) =>
        legacy ? ArchitectureKey(architecture) + LegacySuffix : ArchitectureKey(architecture);

    /// <summary>
    /// Accepts either hex case, because Matches compares against the uppercase output of
    /// Convert.ToHexString ignoring case.
    /// </summary>
    private static readonly Regex Sha256Format = new(
        "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The JSON must use camelCase names ("version", "packages", "url", "sha256", "size"), since
    /// matching stays case-sensitive.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // ── Parsing ──────────────────────────────────────────────────────────────

    internal static UpdateManifest Parse(ReadOnlySpan<byte> json)
    {
        ManifestDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<ManifestDto>(json, SerializerOptions);
        }
        catch (JsonException ex)
        {
            throw new UpdateManifestException("Manifesto de atualização não é um JSON válido.", ex);
        }

        // The JSON literal null deserializes to a null dto and is reported as an invalid version.
        if (dto is null || !AppVersion.TryParse(dto.Version, out var version))
            throw new UpdateManifestException($"Versão inválida no manifesto de atualização: '{dto?.Version}'.");
        // Rejecting an empty map guarantees every parsed manifest offers at least one package key.
        if (dto.Packages is null || dto.Packages.Count == 0)
            throw new UpdateManifestException("Manifesto de atualização sem nenhum pacote.");

        var packages = new Dictionary<string, UpdatePackage>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, package) in dto.Packages)
        {
            // A single bad package fails the whole manifest. Relative URLs and any scheme but
            // https are refused.
            if (!Uri.TryCreate(package.Url, UriKind.Absolute, out var url)
                || url.Scheme != Uri.UriSchemeHttps)
            {
                throw new UpdateManifestException($"URL do pacote {key} precisa ser https: '{package.Url}'.");
            }
            if (package.Sha256 is null || !Sha256Format.IsMatch(package.Sha256))
                throw new UpdateManifestException($"SHA-256 inválido no pacote {key}.");
            // A missing "size" deserializes to 0 and is rejected here.
            if (package.Size <= 0)
                throw new UpdateManifestException($"Tamanho inválido no pacote {key}.");

            // The indexer is used instead of Add, so keys differing only in case collapse to the
            // later one.
            packages[key] = new UpdatePackage { Url = url, Sha256 = package.Sha256, Size = package.Size };
        }

        return new UpdateManifest { Version = version, Packages = packages };
    }

    private sealed class ManifestDto
    {
        public string? Version { get; set; }
        public Dictionary<string, PackageDto>? Packages { get; set; }
    }

    private sealed class PackageDto
    {
        public string? Url { get; set; }
        public string? Sha256 { get; set; }
        public long Size { get; set; }
    }
}

/// <summary>Pacote do runtime self-contained de uma arquitetura.</summary>
public sealed class UpdatePackage
{
    public required Uri Url { get; init; }

    /// <summary>SHA-256 em hexadecimal (64 caracteres). Aceita maiúsculas no JSON.</summary>
    public required string Sha256 { get; init; }

    public required long Size { get; init; }

    /// <summary>
    /// Verifica se o arquivo em <paramref name="filePath"/> confere em tamanho e
    /// SHA-256. Usa o tamanho como filtro barato antes de ler o arquivo inteiro.
    /// </summary>
    public bool Matches(string filePath)
    {
        var info = new FileInfo(filePath);
        // The length check comes first so a file of the wrong size is never hashed.
        if (!info.Exists || info.Length != Size)
            return false;

        using var stream = info.OpenRead();
        return string.Equals(
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)),
            Sha256,
            StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class UpdateManifestException : Exception
{
    public UpdateManifestException(string message) : base(message)
    {
    }

    public UpdateManifestException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
