/*
 * Writes a click event into a database by running a configured parameterized statement inside a
 * transaction. SendAsync and TestQueryAsync share ExecuteAsync. ExecuteAsync normalizes the query,
 * expands it through SqlCommandTemplate into command text plus parameters in the provider's style,
 * opens a connection from DatabaseConnectionFactory, executes once, and then commits or rolls
 * back. SendAsync turns every failure into a logged, failed IntegrationResult, while
 * TestConnectionAsync and TestQueryAsync let exceptions reach the caller.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using CalnoTor.Core.Config;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Integration;
using CalnoTor.Core.Ipc;
using NpgsqlTypes;

namespace CalnoTor.App.Integration;

/// <summary>
/// Integração "Conexão com banco de dados" do ERP: grava o evento (venda concluída, leitura de
/// código de barras, etc.) diretamente em uma tabela do ERP, executando uma query parametrizada
/// (<c>@eventType</c>, <c>@productCode</c>, <c>@price</c>, <c>@eventId</c> e as chaves do payload).
/// </summary>
public static class DatabaseIntegration
{
    /// <summary>Executa a query do evento recebido e faz commit.</summary>
    public static async Task<IntegrationResult> SendAsync(DatabaseIntegrationConfig config, ClickEventMessage message)
    {
        // A blank query returns before any connection is built or opened.
        if (string.IsNullOrWhiteSpace(config.Query))
        {
            DebugLogService.Instance.Log(LogCategory.Integracao, $"Evento '{message.Type}' ignorado: nenhuma query configurada (erp.database.query).");
            return IntegrationResult.Fail("Integração não configurada", "Falta a query na tela de configuração.");
        }

        try
        {
            var rows = await ExecuteAsync(config, message, rollback: false);
            DebugLogService.Instance.Log(LogCategory.Integracao, $"Evento '{message.Type}' (id={message.EventId}) gravado no banco ({DescribeRows(rows)}).");
            return IntegrationResult.Ok("Enviado ao banco do ERP");
        }
        catch (Exception ex)
        {
            // Any exception lands here, including configuration errors thrown while the connection
            // string is built.
            DebugLogService.Instance.Log(LogCategory.Erro, $"Falha ao executar a query do evento '{message.Type}' ({DatabaseProviders.Get(config.Provider).DisplayName}): {ex.Message}");
            return IntegrationResult.Fail("Não foi possível gravar no banco do ERP", FriendlyError(ex));
        }
    }

    /// <summary>Valida somente a conexão: abre o banco e devolve a versão do servidor.</summary>
    public static Task<string> TestConnectionAsync(DatabaseIntegrationConfig config)
    {
        // No cancellation token is used here, so opening relies only on the connect timeout set by
        // the factory.
        return Task.Run(async () =>
        {
            await using var connection = DatabaseConnectionFactory.Create(config);
            await connection.OpenAsync();
            return connection.ServerVersion;
        });
    }

    /// <summary>Usado pelo botão "Testar query": executa a query com o último evento em rollback.</summary>
    public static Task<int> TestQueryAsync(DatabaseIntegrationConfig config, ClickEventMessage message)
        => ExecuteAsync(config, message, rollback: true);

    public static string FriendlyError(Exception ex)
    {
        // Configuration errors keep their own message; other errors report the innermost
        // exception's message, with line breaks turned into spaces.
        var message = (ex is DatabaseConfigurationException ? ex.Message : ex.GetBaseException().Message ?? ex.Message).ReplaceLineEndings(" ").Trim();
        // Longer messages are cut to 159 characters plus an ellipsis, so the result never exceeds
        // 160.
        return message.Length <= 160 ? message : message[..159] + "…";
    }

    /// <summary>
    /// A negative count, which ADO.NET returns for statements that report no affected rows, is
    /// described as the command having run.
    /// </summary>
    public static string DescribeRows(int rows) => rows switch
    {
        < 0 => "comando executado",
        1 => "1 linha afetada",
        _ => $"{rows} linhas afetadas",
    };

    private static Task<int> ExecuteAsync(DatabaseIntegrationConfig config, ClickEventMessage message, bool rollback)
    {
        return Task.Run(async () =>
        {
            var provider = DatabaseProviders.Get(config.Provider);
            // A null query becomes empty here, because TestQueryAsync reaches this point without
            // the blank check done in SendAsync.
            var prepared = SqlCommandTemplate.Prepare(NormalizeQuery(config.Provider, config.Query ?? string.Empty), message, provider.ParameterStyle);

            // The token covers open, begin and execute together: the command timeout, at least 5
            // s, plus the 15 s connect timeout. For example, a configured 30 gives 45 s.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(5, config.CommandTimeoutSeconds) + DatabaseConnectionFactory.ConnectTimeoutSeconds));
            await using var connection = DatabaseConnectionFactory.Create(config);
            await connection.OpenAsync(timeout.Token);
            await using var transaction = await connection.BeginTransactionAsync(timeout.Token);
            await using var command = connection.CreateCommand();
            // Providers such as SqlClient refuse to run a command on a connection with an open
            // transaction unless the command is enlisted in it.
            command.Transaction = transaction;
            command.CommandText = prepared.CommandText;
            // The same 5-second floor keeps a configured 0 from meaning no time limit at all.
            command.CommandTimeout = Math.Max(5, config.CommandTimeoutSeconds);
            if (command is Oracle.ManagedDataAccess.Client.OracleCommand oracleCommand)
            {
                // Oracle binds by position by default; binding by name lets the named parameters
                // match whatever their order in the query.
                oracleCommand.BindByName = true;
            }

            foreach (var value in prepared.Parameters)
            {
                command.Parameters.Add(CreateParameter(command, value));
            }

            var rows = await command.ExecuteNonQueryAsync(timeout.Token);
            if (rollback)
            {
                // Commit and rollback use CancellationToken.None so that a token that expires
                // after execution cannot abandon the end of the transaction; the test path reports
                // the row count but leaves no changes.
                await transaction.RollbackAsync(CancellationToken.None);
            }
            else
            {
                await transaction.CommitAsync(CancellationToken.None);
            }

            return rows;
        });
    }

    private static DbParameter CreateParameter(DbCommand command, SqlParameterValue value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = value.Name;
        // A null value is sent as DBNull.
        parameter.Value = value.Value ?? DBNull.Value;

        if (parameter is OdbcParameter && value.Value is long longValue)
        {
            // A 64-bit integer value is handed to ODBC as decimal rather than as a long.
            parameter.Value = (decimal)longValue;
        }

        if (parameter is Npgsql.NpgsqlParameter npgsql && value.Value is string)
        {
            // With Unknown, PostgreSQL infers the type of a text parameter from context, so the
            // same string can be compared with numeric or date columns.
            npgsql.NpgsqlDbType = NpgsqlDbType.Unknown;
        }

        if (value.Value is string && (parameter is Oracle.ManagedDataAccess.Client.OracleParameter or OdbcParameter))
        {
            // Oracle deve vincular texto para VARCHAR2/CHAR. Enviar NVARCHAR/NCHAR (padrão do
            // OracleDbType.Varchar2) provoca ORA-01858 e invalida predicados em PCPLIST.CODCOB
            // e PCPLIST.DTINICIOVIGENCIA. O ODBC do Access/Firebird espera ANSI e vincula por
            // posição; DbType.String produziria UNICODE neste último.
            parameter.DbType = DbType.AnsiString;
        }

        return parameter;
    }

    private static string NormalizeQuery(DatabaseProvider provider, string query)
    {
        var trimmed = query.Trim();
        // A trailing semicolon is stripped for plain Oracle statements, so "UPDATE t SET x=1;"
        // becomes "UPDATE t SET x=1". Text ending in "END;" is kept as it is, as a PL/SQL block.
        if (provider == DatabaseProvider.Oracle && trimmed.EndsWith(';') && !trimmed.EndsWith("END;", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed.TrimEnd(';').TrimEnd();
        }

        return trimmed;
    }
}
