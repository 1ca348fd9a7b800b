using System.Text.Json.Serialization;

namespace CalnoTor.Core.Instalacao;

/// <summary>
/// Consumo deste computador ao subir o sinal: o que o widget usa agora, o pico
/// na janela e a memória da máquina, em MB e porcentagem inteiros.
/// </summary>
public sealed record RecursosSinal(
    [property: JsonPropertyName("ramTotalMb")] int RamTotalMb,
    [property: JsonPropertyName("ramLivreMb")] int RamLivreMb,
    [property: JsonPropertyName("widgetMb")] int WidgetMb,
    [property: JsonPropertyName("webviewMb")] int WebviewMb,
    [property: JsonPropertyName("picoMb")] int PicoMb,
    [property: JsonPropertyName("cpuPct")] int CpuPct,
    [property: JsonPropertyName("picoCpuPct")] int PicoCpuPct,
    [property: JsonPropertyName("gravando")] string? Gravando,
    [property: JsonPropertyName("monitoresGravando")] int MonitoresGravando,
    [property: JsonPropertyName("amostras")] int Amostras)
{
    /// <summary>
    /// Allowed values for Gravando, which is nullable and can also be absent. Unlike
    /// RecursosAmostra, this record carries CPU as an integer percentage and also carries the peaks
    /// and the sample count.
    /// </summary>
    public const string GravandoSuporte = "suporte";
    public const string GravandoChamado = "chamado";
}

/// <summary>
/// Um recorte do consumo para o registro local de uma amostra, sem pico.
/// </summary>
public sealed record RecursosAmostra(int RamTotalMb, int RamLivreMb, int WidgetMb, int WebviewMb, double CpuPct, string? Gravando, int MonitoresGravando);
