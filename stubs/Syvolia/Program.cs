// Stand-in do servidor Syvolia (a API que o widget chama): não é o Syvolia real, que não
// está disponível aqui. Faz o trabalho de verdade em memória para que o widget e os testes
// rodem contra ele em loopback. Uso: dotnet run --project stubs/Syvolia -- --urls http://127.0.0.1:5080
namespace Syvolia.Stub;

public static class SyvoliaStub
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<UploadSessions>();
        var app = builder.Build();
        app.MapUploads();
        app.MapChamados();
        app.MapCapturas();
        app.MapAtualizacoes();
        app.MapInstalacoes();
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
