namespace CalnoTor.Core.Config;

/// <summary>Modo de sobreposição decidido pela resolução ("Decidir pela resolução do monitor").</summary>
public static class OverlapMitigationPolicy
{
    /// <summary>Abaixo desta largura (px) o painel fica em Gaveta; a partir dela, Fixo.</summary>
    public const int GavetaBelowWidth = 1600;

    public static OverlapMitigationMode ForMonitorWidth(int widthPixels) =>
        widthPixels < GavetaBelowWidth ? OverlapMitigationMode.AutoHideOnOverlap : OverlapMitigationMode.Off;
}
