using System.Reflection;

namespace CalnoTor.Core.Update;

/// <summary>
/// Catálogo embutido das chaves públicas de verificação de atualização.
///
/// As chaves ficam em arquivos <c>.pem</c> embutidos como recursos sob
/// <c>SigningKeys</c>.
/// </summary>
public static class UpdateSigningKeys
{
    /// <summary>Prefixo dos recursos embutidos com as chaves publicadas do catálogo.</summary>
    private const string ResourcePrefix =
        "CalnoTor.Core.Update.SigningKeys.";

    /// <summary>
    /// O catálogo em tempo de execução, com as PEMs ordenadas pelo nome do
    /// recurso, em ordem ordinal.
    /// </summary>
    private static IReadOnlyList<string> Load()
    {
        // Sorting ordinally gives PublicKeyPems a fixed order whatever order the resource names
        // are listed in.
        var assembly = typeof(UpdateSigningKeys).Assembly;
        var keys = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                           && name.EndsWith(".pem", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(name =>
            {
                // The name comes from this assembly's own resource list, so a stream is expected.
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            })
            .ToList();
        // Load runs from the static initializer, so this error surfaces as
        // TypeInitializationException on first use of the class.
        if (keys.Count == 0)
        {
            throw new InvalidOperationException(
                $"Nenhuma chave pública embutida em {ResourcePrefix}*.pem.");
        }
        return keys;
    }

    /// <summary>
    /// Chaves aceitas de verificação. Uma atualização é confiável quando passa
    /// por <b>qualquer</b> uma delas.
    /// </summary>
    public static IReadOnlyList<string> PublicKeyPems { get; } = Load();
}
