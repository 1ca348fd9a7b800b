using System.Text.Json;
using System.Text.Json.Serialization;
using CalnoTor.Core.Config;
using CalnoTor.Core.Debug;

namespace CalnoTor.Core;

/// <summary>
/// Lê e grava a <see cref="WidgetConfig"/> em JSON na pasta do usuário
/// (<c>%LOCALAPPDATA%\CalnoTor\config.json</c>). Arquivo ausente ou ilegível volta com os padrões.
/// </summary>
public sealed class ConfigStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public ConfigStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoTor", "config.json"))
    {
    }

    public ConfigStore(string filePath) => FilePath = filePath;

    /// <summary>Caminho do arquivo, mostrado pelo "Abrir pasta da configuração".</summary>
    public string FilePath { get; }

    public WidgetConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<WidgetConfig>(File.ReadAllText(FilePath), SerializerOptions) ?? new WidgetConfig();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            DebugLogService.Instance.Log(LogCategory.Erro, $"Configuração ilegível em '{FilePath}', usando os padrões: {ex.Message}");
        }

        return new WidgetConfig();
    }

    /// <summary>Grava num temporário ao lado e troca de uma vez: uma queda no meio não deixa o JSON pela metade.</summary>
    public void Save(WidgetConfig config)
    {
        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(config, SerializerOptions));
        File.Move(tempPath, FilePath, overwrite: true);
    }
}
