using CalnoTor.Core.Instalacao;

namespace CalnoTor.Tests.Instalacao;

public class RecursosAcumuladorTests
{
    private static RecursosAmostra Amostra(int livre, int widget, int webview, double cpu, string? gravando = null, int monitores = 0) =>
        new(8192, livre, widget, webview, cpu, gravando, monitores);

    [Fact]
    public void TakeSummarizesTheWindowAndStartsOver()
    {
        var acc = new RecursosAcumulador();
        acc.Add(Amostra(3000, 100, 300, 10));
        acc.Add(Amostra(2000, 150, 200, 25) with { RamTotalMb = 16384 });

        var sinal = acc.Take()!;

        Assert.Equal(new RecursosSinal(16384, 2000, 125, 250, 400, 18, 25, null, 0, 2), sinal);
        Assert.Equal(0, acc.Count);
        Assert.Null(acc.Take());
    }

    [Fact]
    public void SupportRecordingWinsOverChamadoAndCountsMostMonitors()
    {
        var acc = new RecursosAcumulador();
        acc.Add(Amostra(3000, 100, 100, 5, RecursosSinal.GravandoChamado, 1));
        acc.Add(Amostra(3000, 100, 100, 5, RecursosSinal.GravandoSuporte, 3));

        var sinal = acc.Take()!;

        Assert.Equal((RecursosSinal.GravandoSuporte, 3), (sinal.Gravando, sinal.MonitoresGravando));
    }

    [Fact]
    public void ChamadoAloneIsReported()
    {
        var acc = new RecursosAcumulador();
        acc.Add(Amostra(3000, 100, 100, 5, RecursosSinal.GravandoChamado, 2));

        Assert.Equal(RecursosSinal.GravandoChamado, acc.Take()!.Gravando);
    }

    [Fact]
    public void MonitorsWithoutRecordingReportZero()
    {
        var acc = new RecursosAcumulador();
        acc.Add(Amostra(3000, 100, 100, 5, null, 2));

        Assert.Equal(0, acc.Take()!.MonitoresGravando);
    }
}
