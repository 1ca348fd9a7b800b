using System.Text.Json.Serialization;

namespace CalnoTor.Core.Chamado;

/// <summary>
/// Estado salvo de um chamado: a gravação, o contexto da máquina e, depois da abertura no
/// Syvolia, o id, o protocolo, a URL de upload e o token.
/// </summary>
public sealed class PendingChamado
{
    public string LocalId { get; init; } = string.Empty;

    public string VideoPath { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public int DurationSeconds { get; init; }

    public DateTimeOffset RecordedAt { get; init; }

    public string? Description { get; init; }

    public string MachineName { get; init; } = string.Empty;

    public string WindowsUser { get; init; } = string.Empty;

    public string WidgetVersion { get; init; } = string.Empty;

    public string? ErpName { get; init; }

    public string? PageUrl { get; init; }

    public string Screen { get; init; } = string.Empty;

    public string ChamadoId { get; set; } = string.Empty;

    public string? Protocolo { get; set; }

    public string UploadUrl { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;

    public bool Uploaded { get; set; }

    /// <summary>Aberto no Syvolia: id, URL de upload e token já guardados.</summary>
    [JsonIgnore]
    public bool IsOpened =>
        !string.IsNullOrEmpty(ChamadoId) && !string.IsNullOrEmpty(UploadUrl) && !string.IsNullOrEmpty(Token);

    /// <summary>Esquece a abertura e o upload, para o mesmo vídeo ser aberto de novo.</summary>
    public void ResetOpening()
    {
        ChamadoId = string.Empty;
        Protocolo = null;
        UploadUrl = string.Empty;
        Token = string.Empty;
        Uploaded = false;
    }
}
