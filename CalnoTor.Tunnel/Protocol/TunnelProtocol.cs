using System.Text.RegularExpressions;

namespace CalnoTor.Tunnel.Protocol;

/// <summary>
/// Constantes e validação do protocolo do túnel de saída. Compartilhado por Relay e Connector,
/// que são programas separados e não se referenciam.
/// </summary>
public static class TunnelProtocol
{
    /// <summary>Rota do canal de controle no Relay.</summary>
    public const string ControlPath = "/v1/connector";

    /// <summary>Rota do data plane no Relay.</summary>
    public const string StreamPath = "/v1/stream";

    /// <summary>
    /// Sent as Version in the hello message.
    /// </summary>
    public const string Version = "1";

    /// <summary>Mesmas regras do slug do tenant: minúsculas, números e hífen.</summary>
    public static bool IsValidName(string? value) => value is not null && NamePattern.IsMatch(value);

    /// <summary>Id de stream é hex de 32 chars: impede path traversal e colisão acidental no registro.</summary>
    public static bool IsValidStreamId(string? value) => value is not null && StreamIdPattern.IsMatch(value);

    /// <summary>Gera um id de stream aleatório.</summary>
    public static string NewStreamId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// 1 to 63 characters, starting with a lowercase letter or digit. "db-1" passes; "-db" and "Db"
    /// fail.
    /// </summary>
    private static readonly Regex NamePattern = new("^[a-z0-9][a-z0-9-]{0,62}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lowercase only, exactly the form Guid.ToString("N") returns from NewStreamId.
    /// </summary>
    private static readonly Regex StreamIdPattern = new("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);
}
