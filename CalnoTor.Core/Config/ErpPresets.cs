using System.Text.Json;
using System.Text.Json.Serialization;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Integration;

namespace CalnoTor.Core.Config;

/// <summary>ERPs da lista da tela de configuração, com a grafia de cada um.</summary>
public static class KnownErps
{
    public const string Visatel = "Visatel";

    public static string[] Names { get; } = { Visatel };
}

/// <summary>
/// Integrações prontas por ERP, usadas pela tela de configuração e pelo instalador
/// (<c>--configurar-erp=&lt;ERP&gt; [--dados-banco=&lt;json&gt;]</c>).
/// </summary>
public static class ErpPresets
{
    /// <summary>Query do Visatel: grava o item clicado na fila de itens que o ERP lê.</summary>
    public const string VisatelQuery =
        "INSERT INTO syvolia_itens (evento_id, codigo_produto, quantidade, registrado_em) VALUES ('{{eventId}}', '{{productCode}}', {{quantity}}, now())";

    private static readonly JsonSerializerOptions InstallerJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>Um ERP conhecido ganha a grafia da lista; os demais só perdem os espaços das pontas.</summary>
    public static string? NormalizeName(string? erpName)
    {
        if (string.IsNullOrWhiteSpace(erpName))
        {
            return null;
        }

        var trimmed = erpName.Trim();
        return Array.Find(KnownErps.Names, name => string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase)) ?? trimmed;
    }

    /// <summary>O método que o ERP já tem pronto, ou <c>null</c> quando nenhum preset o conhece.</summary>
    public static LocalIntegrationMethod? PresetMethod(string? erpName) =>
        string.Equals(NormalizeName(erpName), KnownErps.Visatel, StringComparison.Ordinal) ? LocalIntegrationMethod.Database : null;

    /// <summary>Banco do Visatel: PostgreSQL bdsistema em localhost:5434; usuário e senha vêm da instalação.</summary>
    public static DatabaseIntegrationConfig VisatelDatabase() => new()
    {
        Provider = DatabaseProvider.PostgreSql,
        Server = "localhost",
        Port = 5434,
        Database = "bdsistema",
        Query = VisatelQuery,
    };

    /// <summary>
    /// Aplica o ERP na configuração: integração local com o método do preset ou, sem preset, o
    /// deeplink com o template padrão do nome do ERP.
    /// </summary>
    public static void Apply(WidgetConfig config, string erpName)
    {
        var name = NormalizeName(erpName) ?? throw new ArgumentException("Informe o nome do ERP.", nameof(erpName));
        var erp = config.Erp;
        erp.ErpName = name;
        erp.CaptureMode = CartCaptureMode.LocalIntegration;

        if (PresetMethod(name) == LocalIntegrationMethod.Database)
        {
            erp.LocalMethod = LocalIntegrationMethod.Database;
            erp.Database = VisatelDatabase();
        }
        else
        {
            erp.LocalMethod = LocalIntegrationMethod.Deeplink;
            erp.UrlTemplate = ErpProtocolSlug.BuildDefaultUrlTemplate(name);
        }
    }

    /// <summary>
    /// Dados do banco gravados pelo instalador (<c>server</c>, <c>port</c>, <c>database</c>, <c>user</c>,
    /// <c>password</c>): os campos presentes substituem os do preset. JSON inválido não muda nada.
    /// </summary>
    public static void ApplyInstallerDatabaseData(DatabaseIntegrationConfig database, string json)
    {
        InstallerDatabaseData? data;
        try
        {
            data = JsonSerializer.Deserialize<InstallerDatabaseData>(json, InstallerJsonOptions);
        }
        catch (JsonException ex)
        {
            DebugLogService.Instance.Log(LogCategory.Erro, $"Dados do banco da instalação ilegíveis; mantida a configuração do ERP: {ex.Message}");
            return;
        }

        if (data is null)
        {
            return;
        }

        database.Server = string.IsNullOrWhiteSpace(data.Server) ? database.Server : data.Server.Trim();
        database.Port = data.Port is > 0 and <= 65535 ? data.Port : database.Port;
        database.Database = string.IsNullOrWhiteSpace(data.Database) ? database.Database : data.Database.Trim();
        database.User = string.IsNullOrWhiteSpace(data.User) ? database.User : data.User.Trim();
        database.Password = string.IsNullOrEmpty(data.Password) ? database.Password : data.Password;
    }

    private sealed record InstallerDatabaseData(string? Server, int? Port, string? Database, string? User, string? Password);
}
