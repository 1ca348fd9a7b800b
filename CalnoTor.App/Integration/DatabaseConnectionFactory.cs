/*
 * Turns a structured database configuration into an ADO.NET connection for one of eight providers.
 * Create picks a provider-specific builder. The builder checks required fields through Required
 * and fills in host, port, credentials and a shared connect timeout. AppendExtraParameters then
 * merges the free-form extra parameters over those values, and a second switch wraps the final
 * connection string in the matching connection class. Missing or unparsable input surfaces as
 * DatabaseConfigurationException, whose message DatabaseIntegration.FriendlyError shows as it is.
 */
using System.Data.Common;
using System.Data.Odbc;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using CalnoTor.Core.Config;

namespace CalnoTor.App.Integration;

/// <summary>
/// Raised for problems the user can correct on the configuration screen: an empty required field,
/// no DSN and no connection string for ODBC, or extra parameters that cannot be parsed.
/// </summary>
public sealed class DatabaseConfigurationException : Exception
{
    public DatabaseConfigurationException(string message) : base(message) { }
}

/// <summary>Transforma a conexão estruturada da tela no objeto concreto de cada ADO.NET.</summary>
public static class DatabaseConnectionFactory
{
    /// <summary>
    /// Also read by DatabaseIntegration, which adds it to the command timeout when it sizes the
    /// overall cancellation window.
    /// </summary>
    internal const int ConnectTimeoutSeconds = 15;

    public static DbConnection Create(DatabaseIntegrationConfig config)
    {
        // An unknown provider value throws NotSupportedException here, before any connection
        // string or connection is built.
        DbConnectionStringBuilder builder = config.Provider switch
        {
            DatabaseProvider.SqlServer => BuildSqlServer(config),
            DatabaseProvider.MySql => BuildMySql(config),
            DatabaseProvider.PostgreSql => BuildPostgreSql(config),
            DatabaseProvider.Oracle => BuildOracle(config),
            DatabaseProvider.Firebird => BuildFirebird(config),
            DatabaseProvider.Sqlite => BuildSqlite(config),
            DatabaseProvider.Access => BuildAccess(config),
            DatabaseProvider.Odbc => BuildOdbc(config),
            _ => throw new NotSupportedException($"Banco não suportado: {config.Provider}"),
        };

        // Extra parameters are applied after the provider defaults, so a key repeated there
        // replaces the value the builder set.
        AppendExtraParameters(builder, config.ExtraParameters);

        // The default arm covers both Access and Odbc, whose builders are both
        // OdbcConnectionStringBuilder.
        return config.Provider switch
        {
            DatabaseProvider.SqlServer => new SqlConnection(builder.ConnectionString),
            DatabaseProvider.MySql => new MySqlConnection(builder.ConnectionString),
            DatabaseProvider.PostgreSql => new NpgsqlConnection(builder.ConnectionString),
            DatabaseProvider.Oracle => new OracleConnection(builder.ConnectionString),
            DatabaseProvider.Firebird => new FbConnection(builder.ConnectionString),
            DatabaseProvider.Sqlite => new SqliteConnection(builder.ConnectionString),
            _ => new OdbcConnection(builder.ConnectionString),
        };
    }

    private static DbConnectionStringBuilder BuildSqlServer(DatabaseIntegrationConfig c)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = c.Port is { } port ? $"{Required(c.Server, "Servidor")},{port}" : Required(c.Server, "Servidor"),
            InitialCatalog = c.Database ?? string.Empty,
            IntegratedSecurity = c.UseIntegratedSecurity,
            Encrypt = SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = true,
            ConnectTimeout = ConnectTimeoutSeconds,
            ApplicationName = "Solnefen",
        };

        // Credentials are written only when integrated security is off, and a null user or
        // password becomes an empty string.
        if (!c.UseIntegratedSecurity)
        {
            builder.UserID = c.User ?? string.Empty;
            builder.Password = c.Password ?? string.Empty;
        }

        return builder;
    }

    private static DbConnectionStringBuilder BuildMySql(DatabaseIntegrationConfig c)
    {
        return new MySqlConnectionStringBuilder
        {
            Server = Required(c.Server, "Servidor"),
            Port = (uint)(c.Port ?? 3306),
            Database = c.Database ?? string.Empty,
            UserID = c.User ?? string.Empty,
            Password = c.Password ?? string.Empty,
            SslMode = MySqlSslMode.Preferred, // muitos ERPs ainda usam instalações LAN sem certificado.
            AllowPublicKeyRetrieval = true,
            ConnectionTimeout = ConnectTimeoutSeconds,
        };
    }

    private static DbConnectionStringBuilder BuildPostgreSql(DatabaseIntegrationConfig c)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = Required(c.Server, "Servidor"),
            Port = c.Port ?? 5432,
            Database = c.Database,
            Timeout = ConnectTimeoutSeconds,
            ApplicationName = "Solnefen",
        };

        // With integrated security, the name of the current OS account is sent as the PostgreSQL
        // user and no password is set.
        if (c.UseIntegratedSecurity)
        {
            builder.Username = Environment.UserName;
        }
        else
        {
            builder.Username = c.User;
            builder.Password = c.Password;
        }

        return builder;
    }

    private static DbConnectionStringBuilder BuildOracle(DatabaseIntegrationConfig c)
    {
        var builder = new OracleConnectionStringBuilder
        {
            DataSource = $"//{Required(c.Server, "Servidor")}:{c.Port ?? 1521}/{Required(c.Database, "Service name")}",
            ConnectionTimeout = ConnectTimeoutSeconds,
        };

        // "/" = autenticação de SO/wallet; evita o Oracle interpretar vazio como prompt de login interativo.
        if (c.UseIntegratedSecurity)
        {
            builder.UserID = "/";
        }
        else
        {
            builder.UserID = c.User ?? string.Empty;
            builder.Password = c.Password ?? string.Empty;
        }

        return builder;
    }

    private static DbConnectionStringBuilder BuildFirebird(DatabaseIntegrationConfig c)
    {
        return new FbConnectionStringBuilder
        {
            DataSource = Required(c.Server, "Servidor"),
            Port = c.Port ?? 3050,
            Database = Required(c.Database, "Caminho do banco"),
            UserID = string.IsNullOrWhiteSpace(c.User) ? "SYSDBA" : c.User,
            Password = c.Password ?? string.Empty,
            Dialect = 3,
            ConnectionTimeout = ConnectTimeoutSeconds,
            WireCrypt = FbWireCrypt.Enabled,
        };
    }

    private static DbConnectionStringBuilder BuildSqlite(DatabaseIntegrationConfig c)
    {
        return new SqliteConnectionStringBuilder
        {
            DataSource = Required(c.Server, "Arquivo do banco"),
            Mode = SqliteOpenMode.ReadWrite,
        };
    }

    private static DbConnectionStringBuilder BuildAccess(DatabaseIntegrationConfig c)
    {
        var builder = new OdbcConnectionStringBuilder
        {
            Driver = "Microsoft Access Driver (*.mdb, *.accdb)",
        };
        // Access reads the database file path from the Server field; UID and PWD are added only
        // when they are non-empty.
        builder["DBQ"] = Required(c.Server, "Arquivo do banco");
        if (!string.IsNullOrEmpty(c.User))
        {
            builder["UID"] = c.User;
        }

        if (!string.IsNullOrEmpty(c.Password))
        {
            builder["PWD"] = c.Password;
        }

        return builder;
    }

    private static DbConnectionStringBuilder BuildOdbc(DatabaseIntegrationConfig c)
    {
        var builder = new OdbcConnectionStringBuilder();
        // The Database field is read as a DSN name. If it is blank but extra parameters exist, the
        // builder stays empty and AppendExtraParameters supplies the whole connection string; if
        // both are blank, it fails early.
        if (!string.IsNullOrWhiteSpace(c.Database))
        {
            builder.Dsn = c.Database.Trim();
        }
        else if (string.IsNullOrWhiteSpace(c.ExtraParameters))
        {
            throw new DatabaseConfigurationException("Informe a fonte de dados (DSN) ou uma connection string nos parâmetros adicionais.");
        }

        if (c.UseIntegratedSecurity)
        {
            // Trusted_Connection is passed as a raw keyword, and user and password are skipped
            // entirely in this mode.
            builder["Trusted_Connection"] = "Yes";
        }
        else
        {
            if (!string.IsNullOrEmpty(c.User))
            {
                builder["UID"] = c.User;
            }

            if (!string.IsNullOrEmpty(c.Password))
            {
                builder["PWD"] = c.Password;
            }
        }

        return builder;
    }

    private static void AppendExtraParameters(DbConnectionStringBuilder builder, string? extraParameters)
    {
        if (string.IsNullOrWhiteSpace(extraParameters))
        {
            return;
        }

        try
        {
            // The constructor flag turns on ODBC parsing rules when the target is an ODBC builder.
            // Blanks and edge semicolons are trimmed first, so " Encrypt=True; " parses as one
            // pair.
            var extra = new DbConnectionStringBuilder(builder is OdbcConnectionStringBuilder) { ConnectionString = extraParameters.Trim().Trim(';') };
            foreach (string key in extra.Keys)
            {
                // Each key goes through the provider builder's indexer, so a keyword or value that
                // builder rejects raises ArgumentException, which the catch below turns into a
                // configuration error.
                builder[key] = extra[key];
            }
        }
        catch (ArgumentException ex)
        {
            throw new DatabaseConfigurationException("Parâmetros adicionais inválidos: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the trimmed value. Null, empty or whitespace input throws with the field label in
    /// the message.
    /// </summary>
    private static string Required(string? value, string fieldName)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        throw new DatabaseConfigurationException("Preencha o campo \"" + fieldName + "\".");
    }
}
