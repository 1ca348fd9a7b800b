using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalnoTor.Tunnel.Protocol;

/// <summary>
/// Todas as mensagens do canal de controle (JSON, uma por frame de texto do WebSocket).
/// <para>
/// Connector→Relay: <c>hello</c> (nome da máquina + destinos permitidos) e <c>open-failed</c>
/// (não conseguiu alcançar o destino pedido). Relay→Connector: <c>welcome</c> e <c>open</c>
/// (client pediu um destino). <c>ping</c> é o heartbeat do canal.
/// </para>
/// </summary>
public sealed class ControlMessage
{
    public const string HelloType = "hello";
    public const string WelcomeType = "welcome";
    public const string OpenType = "open";
    public const string OpenFailedType = "open-failed";
    public const string PingType = "ping";

    /// <summary>
    /// Null properties are left out, so each message carries only its own fields. For example,
    /// Ping() serializes to {"type":"ping"}.
    /// </summary>
    internal static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// A message with no "type" property deserializes with Type "", which matches none of the type
    /// constants.
    /// </summary>
    public string Type { get; init; } = "";

    public string? Version { get; init; }

    // hello
    public string? Machine { get; init; }
    public IReadOnlyList<string>? Targets { get; init; }

    // welcome
    public string? Tenant { get; init; }

    // open / open-failed
    public string? Stream { get; init; }
    public string? Target { get; init; }
    public string? Reason { get; init; }

    /// <summary>
    /// Only hello sets Version. Every other message leaves it out.
    /// </summary>
    public static ControlMessage Hello(string machine, IReadOnlyList<string> targets) =>
        new() { Type = HelloType, Version = TunnelProtocol.Version, Machine = machine, Targets = targets };

    public static ControlMessage Welcome(string tenant) => new() { Type = WelcomeType, Tenant = tenant };

    public static ControlMessage Open(string stream, string target) =>
        new() { Type = OpenType, Stream = stream, Target = target };

    public static ControlMessage OpenFailed(string stream, string reason) =>
        new() { Type = OpenFailedType, Stream = stream, Reason = reason };

    public static ControlMessage Ping() => new() { Type = PingType };
}
