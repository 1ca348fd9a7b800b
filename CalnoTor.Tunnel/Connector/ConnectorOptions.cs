using System.Net;
using CalnoTor.Tunnel.Protocol;

namespace CalnoTor.Tunnel.Connector;

/// <summary>
/// Configuração do Connector (seção <c>Connector</c> do connector.json). Os defaults moram
/// aqui; o arquivo só carrega o que precisa mudar.
/// </summary>
public sealed class ConnectorOptions
{
    /// <summary>URL do relay, ex.: <c>wss://relay.example</c>.</summary>
    public string RelayUrl { get; set; } = "";

    /// <summary>Segredo do tenant: tem que bater com o token do tenant no Relay.</summary>
    public string Token { get; set; } = "";

    /// <summary>
    /// Destinos permitidos por nome: <c>firebird: "192.168.0.10:3050"</c>. O pedido de abertura
    /// só traz o nome; o endereço sai daqui.
    /// </summary>
    public Dictionary<string, string> Targets { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Validate rejects values below 1.
    /// </summary>
    public int MaxConcurrentStreams { get; set; } = 32;

    /// <summary>Quanto o Connector espera abrir a conexão no destino antes de responder <c>open-failed</c>.</summary>
    public TimeSpan TargetConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public TimeSpan InitialReconnectDelay { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaxReconnectDelay { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>Ping do canal de controle. Sem isto, sessão TCP morrendo no meio trava a caixa por minutos (keepalive default do Windows).</summary>
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// RunHeartbeatAsync checks for silence only on each interval tick. A dead session is caught
    /// between timeout and timeout + interval, so 60 s + 20 s gives at most 80 s.
    /// </summary>
    public TimeSpan HeartbeatTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Valida a configuração e devolve a URL parseada + destinos parseados. Levanta
    /// <see cref="InvalidOperationException"/> com a orientação do que falta.
    /// </summary>
    public (Uri RelayUri, IReadOnlyDictionary<string, TargetEndpoint> Targets) Validate()
    {
        if (!Uri.TryCreate(RelayUrl, UriKind.Absolute, out Uri? relayUri)
            || (relayUri.Scheme != "wss" && relayUri.Scheme != "ws"))
        {
            throw new InvalidOperationException($"RelayUrl precisa ser um endereço wss://: '{RelayUrl}'.");
        }
        if (relayUri.Scheme == "ws" && !IsLoopback(relayUri))
        {
            throw new InvalidOperationException($"RelayUrl sem TLS (ws://) só é aceito pra localhost: '{RelayUrl}'.");
        }
        if (string.IsNullOrWhiteSpace(Token))
        {
            throw new InvalidOperationException("Token não configurado.");
        }
        if (Targets.Count == 0)
        {
            throw new InvalidOperationException("Nenhum destino configurado em Targets.");
        }

        // Ordinal comparison. IsValidName allows only lowercase, so "Firebird" is rejected rather
        // than treated as "firebird".
        var parsed = new Dictionary<string, TargetEndpoint>(StringComparer.Ordinal);
        foreach ((string name, string address) in Targets)
        {
            if (!TunnelProtocol.IsValidName(name))
            {
                throw new InvalidOperationException(
                    $"Nome de destino inválido: '{name}' (use minúsculas, números e hífen).");
            }
            if (!TargetEndpoint.TryParse(address, out TargetEndpoint? endpoint))
            {
                throw new InvalidOperationException(
                    $"Endereço do destino '{name}' precisa ser host:porta: '{address}'.");
            }
            parsed[name] = endpoint!;
        }
        // Checked after the targets, so a bad target is reported first.
        if (MaxConcurrentStreams < 1)
        {
            throw new InvalidOperationException("MaxConcurrentStreams precisa ser pelo menos 1.");
        }

        return (relayUri, parsed);
    }

    /// <summary>
    /// The second check covers IP literals through DnsSafeHost, which drops IPv6 brackets, e.g.
    /// [::1].
    /// </summary>
    private static bool IsLoopback(Uri uri)
    {
        return uri.IsLoopback
               || (IPAddress.TryParse(uri.DnsSafeHost, out IPAddress? ip) && IPAddress.IsLoopback(ip));
    }
}

/// <summary>
/// Destino da rede do cliente: <c>host:porta</c>. IPv6 entre colchetes (<c>[::1]:3050</c>);
/// <c>System.Uri</c> é quem resolve a sintaxe sem montarmos regex de IP na mão.
/// </summary>
public sealed record TargetEndpoint(string Host, int Port)
{
    public static bool TryParse(string? value, out TargetEndpoint? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(value) || value.Contains('/') || value.Contains('@'))
        {
            return false;
        }
        if (!Uri.TryCreate("tcp://" + value.Trim(), UriKind.Absolute, out Uri? uri)
            || uri.Port is < 1 or > 65535)
        {
            return false;
        }
        // Example: "[::1]:3050" gives Host "::1", without brackets.
        if (string.IsNullOrEmpty(uri.DnsSafeHost))
        {
            return false;
        }
        endpoint = new TargetEndpoint(uri.DnsSafeHost, uri.Port);
        return true;
    }

    /// <summary>
    /// Brackets are added back for IPv6 hosts. ("::1", 3050) becomes "[::1]:3050", which TryParse
    /// reads back the same.
    /// </summary>
    public override string ToString() => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";
}
