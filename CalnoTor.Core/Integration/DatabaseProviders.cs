using CalnoTor.Core.Config;

namespace CalnoTor.Core.Integration;

/// <summary>Como a tela de configuração apresenta um <see cref="DatabaseProvider"/> e como a query fala com ele.</summary>
public sealed class DatabaseProviderInfo
{
    public required DatabaseProvider Provider { get; init; }

    public required string DisplayName { get; init; }

    public required SqlParameterStyle ParameterStyle { get; init; }

    public required DatabaseConnectionKind ConnectionKind { get; init; }

    public required string SupportedVersions { get; init; }

    /// <summary>Rótulo do campo <see cref="DatabaseIntegrationConfig.Database"/> neste banco.</summary>
    public required string DatabaseLabel { get; init; }

    public required string DatabaseHint { get; init; }

    public int? DefaultPort { get; init; }

    /// <summary>Aceita "Autenticação do Windows" (usuário do SO) no lugar de usuário e senha.</summary>
    public bool SupportsIntegratedSecurity { get; init; }
}

public static class DatabaseProviders
{
    public static IReadOnlyList<DatabaseProviderInfo> All { get; } = new[]
    {
        new DatabaseProviderInfo
        {
            Provider = DatabaseProvider.SqlServer,
            DisplayName = "SQL Server",
            ParameterStyle = SqlParameterStyle.AtNamed,
            ConnectionKind = DatabaseConnectionKind.Server,
            SupportedVersions = "SQL Server 2012 ou mais novo, inclusive Express.",
            DatabaseLabel = "Banco",
            DatabaseHint = "Servidor: nome ou IP, com a instância se houver (ex: SERVIDOR\\SQLEXPRESS). Deixe a porta vazia para instância nomeada.",
            DefaultPort = 1433,
            SupportsIntegratedSecurity = true,
        },
        new DatabaseProviderInfo
        {
            Provider = DatabaseProvider.MySql,
            DisplayName = "MySQL / MariaDB",
            ParameterStyle = SqlParameterStyle.AtNamed,
            ConnectionKind = DatabaseConnectionKind.Server,
            SupportedVersions = "MySQL 5.7 ou mais novo; MariaDB 10.3 ou mais novo.",
            DatabaseLabel = "Banco",
            DatabaseHint = "Nome do banco (schema) do ERP, ex: erp.",
            DefaultPort = 3306,
        },
        new DatabaseProviderInfo
        {
            Provider = DatabaseProvider.PostgreSql,
            DisplayName = "PostgreSQL",
            ParameterStyle = SqlParameterStyle.ColonNamed,
            ConnectionKind = DatabaseConnectionKind.Server,
            SupportedVersions = "PostgreSQL 12 ou mais novo.",
            DatabaseLabel = "Banco",
            DatabaseHint = "Nome do banco do ERP, ex: bdsistema.",
            DefaultPort = 5432,
            SupportsIntegratedSecurity = true,
        },
        new DatabaseProviderInfo
        {
            Provider = DatabaseProvider.Oracle,
            DisplayName = "Oracle",
            ParameterStyle = SqlParameterStyle.ColonNamed,
            ConnectionKind = DatabaseConnectionKind.Server,
            SupportedVersions = "Oracle 11g R2 ou mais novo, sem precisar do Oracle Client.",
            DatabaseLabel = "Service name",
            DatabaseHint = "Service name do banco (ex: ORCL ou XEPDB1), não o SID.",
            DefaultPort = 1521,
            SupportsIntegratedSecurity = true,
        },
        new DatabaseProviderInfo
        {
            Provider = DatabaseProvider.Firebird,
            DisplayName = "Firebird",
            ParameterStyle = SqlParameterStyle.AtNamed,
            ConnectionKind = DatabaseConnectionKind.Server,
            SupportedVersions = "Firebird 2.5 ou mais novo.",
            DatabaseLabel = "Caminho do banco",
            DatabaseHint = "Caminho do arquivo no servidor (ex: C:\\ERP\\DADOS.FDB) ou o alias. Usuário vazio entra como SYSDBA.",
            DefaultPort = 3050,
        },
        new DatabaseProviderInfo
        {
            Provider = DatabaseProvider.Sqlite,
            DisplayName = "SQLite",
            ParameterStyle = SqlParameterStyle.AtNamed,
            ConnectionKind = DatabaseConnectionKind.EmbeddedFile,
            SupportedVersions = "SQLite 3.",
            DatabaseLabel = "Banco",
            DatabaseHint = "Escolha o arquivo do banco (.db, .sqlite). Ele precisa existir e aceitar gravação.",
        },
        new DatabaseProviderInfo
        {
            Provider = DatabaseProvider.Access,
            DisplayName = "Microsoft Access",
            ParameterStyle = SqlParameterStyle.Positional,
            ConnectionKind = DatabaseConnectionKind.EmbeddedFile,
            SupportedVersions = "Access 2007 ou mais novo (.accdb) e .mdb, com o driver ODBC do Access instalado.",
            DatabaseLabel = "Banco",
            DatabaseHint = "Escolha o arquivo do banco (.mdb, .accdb). Usuário e senha só se o arquivo tiver senha.",
        },
        new DatabaseProviderInfo
        {
            Provider = DatabaseProvider.Odbc,
            DisplayName = "Outro (ODBC)",
            ParameterStyle = SqlParameterStyle.Positional,
            ConnectionKind = DatabaseConnectionKind.Dsn,
            SupportedVersions = "Qualquer banco com driver ODBC instalado neste computador.",
            DatabaseLabel = "Fonte de dados (DSN)",
            DatabaseHint = "Nome do DSN configurado no Windows, ou deixe vazio e escreva a connection string nos parâmetros extras.",
            SupportsIntegratedSecurity = true,
        },
    };

    public static DatabaseProviderInfo Get(DatabaseProvider provider) =>
        All.FirstOrDefault(p => p.Provider == provider) ?? throw new NotSupportedException($"Banco não suportado: {provider}");
}
