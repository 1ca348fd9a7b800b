namespace CalnoTor.Core.Config;

/// <summary>Como os cliques no "+" chegam ao ERP (JSON <c>erp</c>).</summary>
public sealed class ErpIntegrationConfig
{
    public string? ErpName { get; set; }

    /// <summary>Template do deeplink (<c>erp.urlTemplate</c>), ex.: <c>meuerp://...{productCode}</c>.</summary>
    public string? UrlTemplate { get; set; }

    public CartCaptureMode CaptureMode { get; set; } = CartCaptureMode.Native;

    public LocalIntegrationMethod LocalMethod { get; set; } = LocalIntegrationMethod.Deeplink;

    public DatabaseIntegrationConfig Database { get; set; } = new();

    public FileIntegrationConfig File { get; set; } = new();

    public ClipboardIntegrationConfig Clipboard { get; set; } = new();
}

/// <summary>Conexão estruturada com o banco do ERP e a query de cada clique (<c>erp.database</c>).</summary>
public sealed class DatabaseIntegrationConfig
{
    public DatabaseProvider Provider { get; set; } = DatabaseProvider.SqlServer;

    /// <summary>Servidor; nos bancos de arquivo (SQLite, Access), o caminho do arquivo.</summary>
    public string? Server { get; set; }

    public int? Port { get; set; }

    /// <summary>Nome do banco; no Oracle o service name, no Firebird o caminho, no ODBC o DSN.</summary>
    public string? Database { get; set; }

    public bool UseIntegratedSecurity { get; set; }

    public string? User { get; set; }

    public string? Password { get; set; }

    /// <summary>Pares <c>chave=valor;</c> somados à conexão montada.</summary>
    public string? ExtraParameters { get; set; }

    public string? Query { get; set; }

    public int CommandTimeoutSeconds { get; set; } = 30;
}

/// <summary>Integração por arquivo (<c>erp.file</c>): um arquivo por clique numa pasta que o ERP acompanha.</summary>
public sealed class FileIntegrationConfig
{
    /// <summary>Pasta usada quando nenhuma foi escolhida.</summary>
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalnoTor",
        "integracao");

    public string? Folder { get; set; }

    public string Template { get; set; } = "{{productCode}}";

    public string TempExtension { get; set; } = ".tmp";

    public string FinalExtension { get; set; } = ".txt";

    public FileEncodingOption Encoding { get; set; } = FileEncodingOption.Utf8;

    public string ResolveFolder() => string.IsNullOrWhiteSpace(Folder) ? DefaultFolder : Folder.Trim();
}

/// <summary>Integração pela área de transferência (<c>erp.clipboard</c>): o usuário cola no ERP com Ctrl+V.</summary>
public sealed class ClipboardIntegrationConfig
{
    public string Template { get; set; } = "{{productCode}}";
}
