/*
 * Wire shapes for the signal request. UsoHora carries one counter row, and SinalRequest bundles
 * the rows with events, the page and state, and optional fields. JSON names are fixed by
 * attributes, so renaming a C# property does not change the payload.
 */
using System.Text.Json.Serialization;

namespace CalnoTor.Core.Instalacao;

public sealed class UsoHora
{
    /// <summary>
    /// As filled by UsageAccumulator.Snapshot, this is a yyyy-MM-dd local day key, and Hora runs
    /// 0–23.
    /// </summary>
    [JsonPropertyName("dia")]
    public string Dia { get; set; } = string.Empty;

    [JsonPropertyName("hora")]
    public int Hora { get; set; }

    [JsonPropertyName("usuarioWindows")]
    public string UsuarioWindows { get; set; } = string.Empty;

    /// <summary>
    /// Whole seconds within that hour; Snapshot clamps each of these three fields to 0–3600.
    /// </summary>
    [JsonPropertyName("segAberto")]
    public int SegAberto { get; set; }

    [JsonPropertyName("segVisivel")]
    public int SegVisivel { get; set; }

    [JsonPropertyName("segCanal")]
    public int SegCanal { get; set; }
}

public sealed record SinalRequest(
    [property: JsonPropertyName("usuarioWindows")] string UsuarioWindows,
    [property: JsonPropertyName("versaoWidget")] string VersaoWidget,
    [property: JsonPropertyName("monitores")] int? Monitores,
    [property: JsonPropertyName("pagina")] string Pagina,
    [property: JsonPropertyName("estado")] string Estado,
    [property: JsonPropertyName("envioId")] string EnvioId,
    [property: JsonPropertyName("uso")] IReadOnlyList<UsoHora> Uso,
    [property: JsonPropertyName("eventos")] IReadOnlyList<EventoUso> Eventos,
    [property: JsonPropertyName("nome")] string? Nome = null,
    [property: JsonPropertyName("atualizacao")] AtualizacaoAtendida? Atualizacao = null,
    [property: JsonPropertyName("recursos")] RecursosSinal? Recursos = null,
    [property: JsonPropertyName("podeGravar")] bool? PodeGravar = null)
{
    /// <summary>
    /// The fixed strings accepted for Estado.
    /// </summary>
    public const string EstadoAberto = "aberto";
    public const string EstadoLigado = "ligado";
}
