using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalnoTor.Core.Instalacao;

/// <summary>
/// O último pedido de atualização que este computador já atendeu, com o
/// resultado obtido.
/// </summary>
public sealed record AtualizacaoAtendida(
    [property: JsonPropertyName("pedidoEm")] string PedidoEm,
    [property: JsonPropertyName("resultado")] string Resultado,
    [property: JsonPropertyName("versao")] string Versao,
    [property: JsonPropertyName("detalhe")] string Detalhe)
{
    public const string Instalando = "instalando";
    public const string Atualizado = "atualizado";
    public const string Erro = "erro";
}

public sealed class EventoUso
{
    public const string Aberto = "aberto";
    public const string Fechado = "fechado";

    [JsonPropertyName("tipo")] public string Tipo { get; set; } = string.Empty;
    [JsonPropertyName("em")] public DateTime Em { get; set; }
    [JsonPropertyName("usuarioWindows")] public string UsuarioWindows { get; set; } = string.Empty;

    public static EventoUso Create(string tipo, DateTime emUtc, string usuarioWindows)
    {
        var utc = emUtc.Kind == DateTimeKind.Utc ? emUtc : emUtc.ToUniversalTime();
        return new EventoUso
        {
            Tipo = tipo,
            Em = new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc),
            UsuarioWindows = usuarioWindows,
        };
    }
}

public sealed class EventoBuffer
{
    public const int Max = 50;

    private long _seq;
    private readonly object _lock = new();
    private readonly List<(long Seq, EventoUso Item)> _items = [];

    public EventoBuffer(IEnumerable<EventoUso>? pendente = null)
    {
        if (pendente is null)
            return;
        foreach (var evento in pendente)
            Add(evento);
    }

    public void Add(EventoUso evento)
    {
        if (string.IsNullOrEmpty(evento.Tipo) || string.IsNullOrEmpty(evento.UsuarioWindows))
            return;

        lock (_lock)
        {
            _items.Add((++_seq, evento));
            if (_items.Count > Max)
                _items.RemoveRange(0, _items.Count - Max);
        }
    }

    public (IReadOnlyList<EventoUso> Itens, long Geracao) Snapshot()
    {
        lock (_lock)
        {
            return (_items.Select(i => new EventoUso { Tipo = i.Item.Tipo, Em = i.Item.Em, UsuarioWindows = i.Item.UsuarioWindows }).ToList(), _seq);
        }
    }

    public void Commit(long ate)
    {
        lock (_lock)
        {
            _items.RemoveAll(i => i.Seq <= ate);
        }
    }
}

/// <summary>
/// Aceite da gravação de tela.
/// </summary>
public sealed class AceiteGravacao
{
    public bool Aceito { get; set; }
    /// <summary>Versão dos termos aceita.</summary>
    public string Versao { get; set; } = string.Empty;
    /// <summary>Há um aceite que ainda não chegou ao servidor.</summary>
    public bool Pendente { get; set; }
    public DateTimeOffset Em { get; set; }
}

/// <summary>
/// O que este PC já sabe sobre si mesmo entre uma execução e outra.
/// </summary>
public sealed class InstalacaoState
{
    /// <summary>Identificador público da instalação.</summary>
    public string? InstalacaoId { get; set; }
    /// <summary>Token entregue na ativação.</summary>
    public string? Token { get; set; }

    public AceiteGravacao? Aceite { get; set; }
    /// <summary>Último sinal publicado com sucesso.</summary>
    public LoteSinal? Lote { get; set; }

    public string? UltimoPedidoAtualizacao { get; set; }
    public AtualizacaoAtendida? AtualizacaoAtendida { get; set; }

    public bool IsRegistered => !string.IsNullOrEmpty(InstalacaoId) && !string.IsNullOrEmpty(Token);

    /// <summary>O termo precisa de resposta do usuário: nunca foi respondido ou foi para outra edição do texto.</summary>
    public bool PrecisaPerguntarTermo => Aceite is null || Aceite.Versao != TermoGravacao.Versao;

    /// <summary>Gravação aceita para a edição vigente do termo; aceite de edição antiga não conta.</summary>
    public bool GravacaoAceita => Aceite is { Aceito: true } && Aceite.Versao == TermoGravacao.Versao;

    /// <summary>
    /// Tempo de uso ainda não entregue ao servidor.
    /// </summary>
    public List<UsoHora> UsoPendente { get; set; } = [];

    /// <summary>Eventos discretos de abertura e fechamento ainda não comprovados pelo servidor.</summary>
    public List<EventoUso> EventosPendentes { get; set; } = [];
}

/// <summary>
/// Isola a leitura e a escrita do estado em um arquivo só. A escrita passa por
/// um arquivo temporário ao lado e troca de uma vez só, para uma queda no meio
/// nunca deixar o JSON pela metade.
/// </summary>
public sealed class InstalacaoStateStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public InstalacaoStateStore(string filePath) => FilePath = filePath;

    public static InstalacaoStateStore CreateDefault() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoTor", "instalacao.json"));

    public string FilePath { get; }

    /// <summary>Um estado ilegível nunca derruba quem o lê: volta vazio.</summary>
    public InstalacaoState Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<InstalacaoState>(File.ReadAllText(FilePath), SerializerOptions) ?? new InstalacaoState();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return new InstalacaoState();
    }

    public void Save(InstalacaoState state)
    {
        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(state, SerializerOptions));
        File.Move(tempPath, FilePath, true);
    }
}

/// <summary>
/// Identidade da máquina: só o hash SHA-256 do GUID de máquina com um sal é
/// publicado; o GUID em si não sai do computador.
/// </summary>
public static class MachineIdentity
{
    /// <summary>Sal do hash do identificador de máquina; mudar este valor troca o hash publicado por todas as instalações.</summary>
    private const string Salt = "syvolia-siprinho-maquina:v1:";

    /// <summary>Hash SHA-256 (hex minúsculo) do GUID de máquina, ou nulo quando o GUID falta ou é vazio.</summary>
    public static string? HashMachineGuid(string? machineGuid)
    {
        var guid = machineGuid?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(guid))
            return null;

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + guid))).ToLowerInvariant();
    }
}
