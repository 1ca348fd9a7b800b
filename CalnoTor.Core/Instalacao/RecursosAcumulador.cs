namespace CalnoTor.Core.Instalacao;

/// <summary>
/// Acumula amostras de recursos; a cada Take vira 1 sinal: RAM livre mínima, média e
/// pico de memória do widget e do WebView, média e pico de CPU e o canal que gravou
/// (suporte antes de chamado), com o máximo de monitores gravando.
/// </summary>
public sealed class RecursosAcumulador
{
    private readonly List<RecursosAmostra> _amostras = new();

    public int Count => _amostras.Count;

    public void Add(RecursosAmostra amostra) => _amostras.Add(amostra);

    public RecursosSinal? Take()
    {
        if (_amostras.Count == 0) return null;

        var amostras = _amostras.ToArray();
        _amostras.Clear();

        var suporte = Array.Exists(amostras, a => a.Gravando == RecursosSinal.GravandoSuporte);
        var chamado = Array.Exists(amostras, a => a.Gravando == RecursosSinal.GravandoChamado);
        string? canal = suporte ? RecursosSinal.GravandoSuporte
            : chamado ? RecursosSinal.GravandoChamado
            : null;

        var ramLivre = int.MaxValue;
        var memoria = 0;
        double cpuMax = 0, cpuSoma = 0;
        long widgetSoma = 0, webviewSoma = 0;
        var monitores = 0;
        foreach (var a in amostras)
        {
            ramLivre = Math.Min(ramLivre, a.RamLivreMb);
            memoria = Math.Max(memoria, a.WidgetMb + a.WebviewMb);
            cpuMax = Math.Max(cpuMax, a.CpuPct);
            cpuSoma += a.CpuPct;
            widgetSoma += a.WidgetMb;
            webviewSoma += a.WebviewMb;
            monitores = Math.Max(monitores, a.MonitoresGravando);
        }

        var n = amostras.Length;
        return new RecursosSinal(
            RamTotalMb: amostras[^1].RamTotalMb,
            RamLivreMb: ramLivre,
            WidgetMb: (int)(widgetSoma / n),
            WebviewMb: (int)(webviewSoma / n),
            PicoMb: memoria,
            CpuPct: (int)Math.Round(cpuSoma / n),
            PicoCpuPct: (int)Math.Round(cpuMax),
            Gravando: canal,
            MonitoresGravando: canal == null ? 0 : monitores,
            Amostras: n);
    }
}
