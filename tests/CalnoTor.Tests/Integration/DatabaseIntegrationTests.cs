using System.Text.Json;
using CalnoTor.App.Integration;
using CalnoTor.Core.Config;
using CalnoTor.Core.Ipc;
using Npgsql;
using Xunit;

namespace CalnoTor.Tests.Integration;

/// <summary>
/// Contra PostgreSQL e MariaDB reais (tests/run-tests.sh os sobe e exporta CALNOTOR_TEST_PG_* e
/// CALNOTOR_TEST_MYSQL_*) e um arquivo SQLite temporário.
/// </summary>
public sealed class DatabaseIntegrationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calnotor-db-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    internal static ClickEventMessage Click() => new()
    {
        Type = "add_to_cart",
        EventId = "e-1",
        Payload = JsonSerializer.SerializeToElement(new { productCode = "7890000000001", quantity = 2, price = 12.5 }),
    };

    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException($"Defina {name}: tests/run-tests.sh sobe os bancos de teste e exporta as variáveis.");

    private static DatabaseIntegrationConfig Server(DatabaseProvider provider, string prefix) => new()
    {
        Provider = provider,
        Server = Env($"CALNOTOR_TEST_{prefix}_SERVER"),
        Port = int.Parse(Env($"CALNOTOR_TEST_{prefix}_PORT")),
        Database = "calnotor",
        User = "calnotor",
        Password = "calnotor",
    };

    private static async Task<List<object[]>> RunSql(DatabaseIntegrationConfig config, string sql)
    {
        await using var connection = DatabaseConnectionFactory.Create(config);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>Testar conexão e query como a tela de configuração, depois um clique de verdade lido de volta.</summary>
    private static async Task AssertClickIsWrittenAndReadBack(DatabaseIntegrationConfig config)
    {
        var table = "itens_" + Guid.NewGuid().ToString("N")[..8];
        await RunSql(config, $"CREATE TABLE {table} (evento_id VARCHAR(40), codigo VARCHAR(40), quantidade INT, preco DECIMAL(10,2))");
        try
        {
            config.Query = $"INSERT INTO {table} (evento_id, codigo, quantidade, preco) VALUES ({{{{ eventId }}}}, '{{{{productCode}}}}', {{{{quantity}}}}, {{{{price}}}});";

            Assert.Matches(@"^\d+\.\d+", await DatabaseIntegration.TestConnectionAsync(config));
            Assert.Equal(1, await DatabaseIntegration.TestQueryAsync(config, Click()));
            Assert.Empty(await RunSql(config, $"SELECT * FROM {table}"));

            var result = await DatabaseIntegration.SendAsync(config, Click());

            Assert.True(result.Success, result.Detail);
            var row = Assert.Single(await RunSql(config, $"SELECT evento_id, codigo, quantidade, preco FROM {table}"));
            Assert.Equal(("e-1", "7890000000001", 2L, 12.5m), ((string)row[0], (string)row[1], Convert.ToInt64(row[2]), Convert.ToDecimal(row[3])));
        }
        finally
        {
            await RunSql(config, $"DROP TABLE {table}");
        }
    }

    [Fact]
    public Task PostgreSql_WritesClickWithColonParameters() => AssertClickIsWrittenAndReadBack(Server(DatabaseProvider.PostgreSql, "PG"));

    [Fact]
    public Task MariaDb_WritesClickWithAtParameters() => AssertClickIsWrittenAndReadBack(Server(DatabaseProvider.MySql, "MYSQL"));

    [Fact]
    public async Task Sqlite_WritesClickIntoFile()
    {
        var file = Path.Combine(_dir, "erp.db");
        File.WriteAllBytes(file, Array.Empty<byte>());

        await AssertClickIsWrittenAndReadBack(new DatabaseIntegrationConfig { Provider = DatabaseProvider.Sqlite, Server = file });
    }

    [Fact]
    public async Task SendAsync_WrongOrMissingQuery_GivesFriendlyFailure()
    {
        var file = Path.Combine(_dir, "erp.db");
        File.WriteAllBytes(file, Array.Empty<byte>());
        var config = new DatabaseIntegrationConfig { Provider = DatabaseProvider.Sqlite, Server = file, Query = "INSERT INTO tabela_que_nao_existe VALUES ({{productCode}})" };

        var wrong = await DatabaseIntegration.SendAsync(config, Click());
        config.Query = "  ";
        var missing = await DatabaseIntegration.SendAsync(config, Click());

        Assert.False(wrong.Success);
        Assert.Equal("Não foi possível gravar no banco do ERP", wrong.Message);
        Assert.Contains("tabela_que_nao_existe", wrong.Detail);
        Assert.DoesNotContain("\n", wrong.Detail);
        Assert.Equal(("Integração não configurada", "Falta a query na tela de configuração."), (missing.Message, missing.Detail));
    }

    [Fact]
    public void ConnectionFactory_RequiredFieldsNamed()
    {
        string Missing(DatabaseIntegrationConfig config) =>
            Assert.Throws<DatabaseConfigurationException>(() => DatabaseConnectionFactory.Create(config)).Message;

        Assert.Equal("Preencha o campo \"Servidor\".", Missing(new() { Provider = DatabaseProvider.PostgreSql, Server = " " }));
        Assert.Equal("Preencha o campo \"Service name\".", Missing(new() { Provider = DatabaseProvider.Oracle, Server = "ora" }));
        Assert.Equal("Preencha o campo \"Arquivo do banco\".", Missing(new() { Provider = DatabaseProvider.Sqlite }));
    }

    [Fact]
    public void ConnectionFactory_MergesExtraParametersAndRejectsInvalidOnes()
    {
        var config = new DatabaseIntegrationConfig { Provider = DatabaseProvider.PostgreSql, Server = " db ", Port = 5433, ExtraParameters = " Pooling=false; Command Timeout=7;" };

        using (var connection = DatabaseConnectionFactory.Create(config))
        {
            var built = new NpgsqlConnectionStringBuilder(connection.ConnectionString);
            Assert.Equal(("db", 5433, false, 7), (built.Host, built.Port, built.Pooling, built.CommandTimeout));
        }

        config.ExtraParameters = "Chave Que Nao Existe=1";
        var ex = Assert.Throws<DatabaseConfigurationException>(() => DatabaseConnectionFactory.Create(config));
        Assert.StartsWith("Parâmetros adicionais inválidos: ", ex.Message);
    }

    [Fact]
    public void ConnectionFactory_OdbcNeedsDsnOrConnectionString()
    {
        var config = new DatabaseIntegrationConfig { Provider = DatabaseProvider.Odbc, User = "u" };
        var ex = Assert.Throws<DatabaseConfigurationException>(() => DatabaseConnectionFactory.Create(config));
        Assert.Contains("DSN", ex.Message);

        config.Database = " ERP ";
        using (var withDsn = DatabaseConnectionFactory.Create(config))
        {
            Assert.Equal("Dsn=ERP;UID=u", withDsn.ConnectionString);
        }

        config.Database = null;
        config.ExtraParameters = "Driver={PostgreSQL Unicode};Server=db;";
        using var withString = DatabaseConnectionFactory.Create(config);
        Assert.Contains("Driver={PostgreSQL Unicode};", withString.ConnectionString);
        Assert.Contains("UID=u", withString.ConnectionString);
    }
}
