using CalnoTor.Core.Instalacao;

namespace CalnoTor.Tests.Instalacao;

public class RecursosAcumuladorTests
{
    private static RecursosAmostra Amostra(string? gravando = null, int monitores = 0, int livre = 3000, int widget = 100, double cpu = 5) =>
        new(8192, livre, widget, 2 * widget, cpu, gravando, monitores);

    [Fact]
    public void TakeSummarizesTheWindowAndStartsOver()
    {
        var acc = new RecursosAcumulador();
        acc.Add(Amostra(livre: 3000, widget: 100, cpu: 10));
        acc.Add(Amostra(livre: 2000, widget: 150, cpu: 25, monitores: 2) with { RamTotalMb = 16384 });

        Assert.Equal(new RecursosSinal(16384, 2000, 125, 250, 450, 18, 25, null, 0, 2), acc.Take());
        Assert.Null(acc.Take());
    }

    [Fact]
    public void SupportWinsOverChamadoWithTheMostMonitors()
    {
        var acc = new RecursosAcumulador();
        acc.Add(Amostra(RecursosSinal.GravandoChamado, 1));
        acc.Add(Amostra(RecursosSinal.GravandoSuporte, 3));
        var ambos = acc.Take()!;
        acc.Add(Amostra(RecursosSinal.GravandoChamado, 2));

        Assert.Equal((RecursosSinal.GravandoSuporte, 3), (ambos.Gravando, ambos.MonitoresGravando));
        Assert.Equal(RecursosSinal.GravandoChamado, acc.Take()!.Gravando);
    }
}
