using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using CalnoTor.Tunnel.Connector;

namespace CalnoTor.App.Connector;

public sealed record ConnectorServiceResult(bool Ok, string Message);

/// <summary>
/// Instala, testa e remove o serviço do Connector desta máquina. O connector.json e o relatório
/// ao vivo ficam na pasta de dados da máquina (CommonApplicationData\CalnoTor\Connector); o
/// serviço é criado e iniciado por um <c>sc.exe</c> elevado, que pede a permissão de administrador.
/// </summary>
public sealed class ConnectorServiceManager
{
    public const string ServiceName = "CalnoTorConnector";

    private const string ConnectorExe = "CalnoTor.Connector.exe";

    // Códigos do Windows que o sc.exe devolve.
    private const int ErrorServiceExists = 1073;
    private const int ErrorServiceMissing = 1060;
    private const int ErrorCancelled = 1223;

    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalnoTor", "Connector");

    private static readonly string ConfigPath = Path.Combine(DataFolder, "connector.json");

    private static readonly string StatusPath = Path.Combine(DataFolder, "status.json");

    /// <summary>Abre uma conexão TCP com cada destino, no prazo de TargetConnectTimeout: uma linha por destino.</summary>
    public static async Task<IEnumerable<string>> TestTargetsAsync(ConnectorOptions options)
    {
        return await Task.WhenAll(options.Targets.Select(target =>
            TestTargetAsync(target.Key, target.Value, options.TargetConnectTimeout)));
    }

    private static async Task<string> TestTargetAsync(string name, string address, TimeSpan timeout)
    {
        if (!TargetEndpoint.TryParse(address, out TargetEndpoint? endpoint))
        {
            return $"{name}: endereço inválido '{address}' (use host:porta).";
        }

        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await client.ConnectAsync(endpoint!.Host, endpoint.Port, cts.Token);
            return $"{name} ({endpoint}): alcançado.";
        }
        catch (OperationCanceledException)
        {
            return $"{name} ({endpoint}): sem resposta em {timeout.TotalSeconds:0.#} s.";
        }
        catch (SocketException ex)
        {
            return $"{name} ({endpoint}): {ex.Message}";
        }
    }

    /// <summary>Grava o connector.json e cria e inicia o serviço (um só pedido de administrador).</summary>
    public async Task<ConnectorServiceResult> InstallAsync(ConnectorOptions options)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, ConnectorExe);
        if (!File.Exists(exe))
        {
            return new ConnectorServiceResult(false, $"O programa do conector não foi encontrado ao lado do widget ({exe}).");
        }

        Directory.CreateDirectory(DataFolder);
        await File.WriteAllTextAsync(ConfigPath, ConnectorConfigFile.Serialize(options, StatusPath));

        // binPath com aspas escapadas para o sc.exe; o cmd só encadeia os dois comandos.
        var binPath = $"\\\"{exe}\\\" --config \\\"{ConfigPath}\\\"";
        var code = await RunElevatedAsync(
            $"/c sc.exe create {ServiceName} binPath= \"{binPath}\" start= auto DisplayName= \"CalnoTor Connector\""
            + $" && sc.exe start {ServiceName}");

        if (code == ErrorCancelled)
        {
            File.Delete(ConfigPath);
            return new ConnectorServiceResult(false, "Instalação cancelada: a permissão de administrador não foi dada.");
        }
        // Nos outros erros o serviço pode ter ficado criado: o connector.json fica, e o Remover limpa tudo.
        return code switch
        {
            0 => new ConnectorServiceResult(true, "Conector instalado e iniciado."),
            ErrorServiceExists => new ConnectorServiceResult(false,
                "Já existe um serviço do conector nesta máquina: use Remover e instale de novo."),
            _ => new ConnectorServiceResult(false, $"O serviço do conector não foi instalado ou não iniciou (sc.exe código {code})."),
        };
    }

    /// <summary>Para e apaga o serviço e o connector.json.</summary>
    public async Task<ConnectorServiceResult> UninstallAsync()
    {
        var code = await RunElevatedAsync($"/c sc.exe stop {ServiceName} & sc.exe delete {ServiceName}");
        if (code == ErrorCancelled)
        {
            return new ConnectorServiceResult(false, "Remoção cancelada: a permissão de administrador não foi dada.");
        }
        if (code is not (0 or ErrorServiceMissing))
        {
            return new ConnectorServiceResult(false, $"O sc.exe não removeu o serviço (código {code}).");
        }

        File.Delete(ConfigPath);
        try
        {
            File.Delete(StatusPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // O relatório é do serviço (conta do sistema); sem o connector.json ele não conta mais.
        }
        return new ConnectorServiceResult(true, "Conector removido desta máquina.");
    }

    /// <summary>
    /// Relatório ao vivo do serviço; null quando nenhum conector está instalado. Instalado e
    /// ainda sem relatório, fica em Starting desde a gravação do connector.json.
    /// </summary>
    public ConnectorServiceReport? ReadStatus()
    {
        if (!File.Exists(ConfigPath))
        {
            return null;
        }

        try
        {
            // O serviço troca o arquivo enquanto o widget lê: compartilhar leitura, escrita e exclusão.
            using var stream = new FileStream(StatusPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<ConnectorServiceReport>(stream, ConnectorServiceReport.JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ConnectorServiceReport(ConnectorState.Starting, null, null, 0,
                File.GetLastWriteTimeUtc(ConfigPath), null);
        }
    }

    private static async Task<int> RunElevatedAsync(string arguments)
    {
        var startInfo = new ProcessStartInfo("cmd.exe", arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using var process = Process.Start(startInfo)!;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return ErrorCancelled;
        }
    }
}
