using System.Text.Json;
using System.Text.Json.Nodes;
using CalnoTor.Tunnel.Connector;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CalnoTor.Connector;

/// <summary>
/// Programa do Connector: <c>CalnoTor.Connector --config connector.json</c>. Roda como serviço do
/// Windows quando o gerenciador de serviços o inicia e como programa de console nos outros casos
/// (Ctrl+C encerra).
/// </summary>
public static class Program
{
    public const string ServiceName = "CalnoTorConnector";

    public static int Main(string[] args)
    {
        int index = Array.IndexOf(args, "--config");
        if (index < 0 || index + 1 >= args.Length)
        {
            Console.Error.WriteLine("Uso: CalnoTor.Connector --config <connector.json>");
            return 2;
        }

        ConnectorOptions options;
        string? statusPath;
        try
        {
            string json = File.ReadAllText(args[index + 1]);
            options = ConnectorConfigFile.Parse(json);
            statusPath = ReadStatusPath(json);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine($"Não foi possível ler {args[index + 1]}: {exc.Message}");
            return 1;
        }

        HostApplicationBuilder builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(service => service.ServiceName = ServiceName);
        builder.Services.AddHostedService(_ => new ConnectorWorker(options, statusPath));
        builder.Build().Run();
        return 0;
    }

    /// <summary>Caminho do relatório ao vivo: seção <c>Service.StatusPath</c>, que o instalador grava.</summary>
    public static string? ReadStatusPath(string json)
    {
        JsonNode? root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        });
        return Property(Property(root as JsonObject, "Service") as JsonObject, "StatusPath") is JsonValue value
               && value.TryGetValue(out string? path) && !string.IsNullOrWhiteSpace(path)
            ? path
            : null;
    }

    private static JsonNode? Property(JsonObject? node, string name) =>
        node?.FirstOrDefault(property => string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    private sealed class ConnectorWorker(ConnectorOptions options, string? statusPath) : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
            ConnectorRunner.RunAsync(options, statusPath, stoppingToken);
    }
}
