namespace CalnoTor.Core.Captura;

/// <summary>
/// Política de captura: o widget só grava quando há folga real de RAM, e em PCs com pouca
/// memória limita-se a um monitor.
/// </summary>
public static class CapturaPolicy
{
    public const int MinFreeRamMb = 700;

    /// <summary>PC com até 4,5 GB grava só um monitor.</summary>
    public const int LowRamTotalMb = 4608;

    /// <summary>
    /// Quantos monitores gravar dado o momento: 0 sem monitor ou com RAM livre abaixo de
    /// <see cref="MinFreeRamMb"/> (0 = desconhecida, não bloqueia); com até
    /// <see cref="LowRamTotalMb"/>, 1; senão todos.
    /// </summary>
    public static int AllowedMonitors(int ramTotalMb, int ramFreeMb, int monitors)
    {
        // A free-RAM reading of 0 or less counts as unknown and does not block; only a known value
        // under 700 MB stops recording.
        if (monitors <= 0 || (ramFreeMb > 0 && ramFreeMb < MinFreeRamMb))
        {
            return 0;
        }

        // An unknown total (0) allows every monitor. Example: 4096 MB total with 3 monitors gives
        // 1.
        return ramTotalMb > 0 && ramTotalMb <= LowRamTotalMb ? Math.Min(monitors, 1) : monitors;
    }
}
