/*
 * Gives a generic ADO.NET connector base. Every public call builds a new TConnection from the
 * ConnectionLabel's connection string, opens it, builds a text command through CreateCommand, and
 * disposes the connection, command and reader when the call ends. Parameters go from a name/value
 * dictionary through CreateCommand to CreateParameter and NormalizeParameterName, so subclasses
 * can change naming or parameter handling by overriding those hooks. The ConnectionLabel supplies
 * both the connection string and the command timeout. TestConnectionAsync and ExecuteAsync turn
 * failures into return values; the other executors let exceptions propagate to the caller.
 */
using System.Data.Common;
using DatabaseChat.DataContracts.Models;
using Microsoft.Extensions.Options;

namespace DatabaseChat.Infrastructure.Data.Helpers;

public partial class SqlConnectorBaseHelper
{
    public abstract partial class SqlConnectorBase<TOptions, TConnection, TParameter> : ISqlConnector, IDataConnector
        where TOptions : ConnectorsOptions.SqlConnectorOptionsBase
        where TConnection : DbConnection, new()
        where TParameter : DbParameter, new()
    {
        /// <summary>
        /// Options value read once in the constructor; subclasses reach it through Options.
        /// </summary>
        private readonly TOptions _options;
        /// <summary>
        /// Source of the connection string and the per-command timeout for every connection this
        /// class creates.
        /// </summary>
        private readonly ConnectionLabel _databaseConnectionType;

        public abstract string Name { get; }

        protected SqlConnectorBase(
            IOptions<TOptions> options,
            ConnectionLabel databaseConnectionType)
        {
            _options = options.Value;
            _databaseConnectionType = databaseConnectionType;
        }

        protected TOptions Options => _options;

        public virtual async Task<bool> TestConnectionAsync(
            CancellationToken cancellationToken = default)
        {
            // Any exception, including cancellation, from creating or opening the connection
            // yields false instead of throwing.
            try
            {
                await using var connection = CreateConnection();

                await connection.OpenAsync(cancellationToken);
                await connection.CloseAsync();

                return true;
            }
            catch
            {
                return false;
            }
        }

        public virtual async Task<System.Data.DataTable> ExecuteQueryAsync(
            string sql,
            IReadOnlyDictionary<string, object?>? parameters = null,
            CancellationToken cancellationToken = default)
        {
            // Blank or null SQL is rejected with ArgumentException before any connection is
            // opened.
            ArgumentException.ThrowIfNullOrWhiteSpace(sql);

            await using var connection = CreateConnection();

            await connection.OpenAsync(cancellationToken);

            await using var command = CreateCommand(connection, sql, parameters);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);

            var table = new System.Data.DataTable();
            // Load reads every row into memory, so the whole result is buffered before the reader
            // and connection are disposed.
            table.Load(reader);

            return table;
        }

        public virtual async Task<int> ExecuteNonQueryAsync(
            string sql,
            IReadOnlyDictionary<string, object?>? parameters = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sql);

            await using var connection = CreateConnection();

            await connection.OpenAsync(cancellationToken);

            await using var command = CreateCommand(connection, sql, parameters);
            // Returns the provider's affected-row count.
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }

        public virtual async Task<object?> ExecuteScalarAsync(
            string sql,
            IReadOnlyDictionary<string, object?>? parameters = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sql);

            await using var connection = CreateConnection();

            await connection.OpenAsync(cancellationToken);

            await using var command = CreateCommand(connection, sql, parameters);
            // Returns the first column of the first row, null when there are no rows, or
            // DBNull.Value when that value is SQL NULL.
            return await command.ExecuteScalarAsync(cancellationToken);
        }

        /// <summary>
        /// Runs the SQL on the connection's own connection string and returns its columns and
        /// rows; a failure comes back as a result with Success false, never as an exception.
        /// </summary>
        public virtual async Task<SqlValidation.Results.QueryResult> ExecuteAsync(
            string sql,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await using var connection = CreateConnection();

                await connection.OpenAsync(cancellationToken);

                await using var command = CreateCommand(connection, sql, null);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);

                var result = new SqlValidation.Results.QueryResult();
                // Column names come from the reader's schema, once, before any row is read.
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    result.Columns.Add(reader.GetName(i));
                }

                while (await reader.ReadAsync(cancellationToken))
                {
                    // Keys ignore case, so if a result has columns "Id" and "ID", each row keeps
                    // one key holding the second column's value, while Columns still lists both
                    // names.
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // SQL NULL becomes a plain null so callers test rows with null rather than
                        // DBNull.
                        row[reader.GetName(i)] = await reader.IsDBNullAsync(i, cancellationToken) ? null : reader.GetValue(i);
                    }
                    result.Rows.Add(row);
                }

                return result;
            }
            catch (Exception ex)
            {
                // The error is written to the console with the connector's Name before the failure
                // result is returned.
                Console.WriteLine($"{Name} ExecuteAsync error: {ex.Message}");
                return new SqlValidation.Results.QueryResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        protected virtual TConnection CreateConnection()
        {
            // The new() constraint lets the provider connection be built directly without a
            // factory.
            var connection = new TConnection();
            connection.ConnectionString =
                _databaseConnectionType.ConnectionString
                ?? string.Empty;
            return connection;
        }

        protected virtual DbCommand CreateCommand(
            DbConnection connection,
            string sql,
            IReadOnlyDictionary<string, object?>? parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandType = System.Data.CommandType.Text;
            // Timeout is in seconds and is applied to every command this connector builds.
            command.CommandTimeout =
                _databaseConnectionType.CommandTimeoutSeconds;

            // A null dictionary adds no parameters; otherwise each entry becomes one parameter, in
            // the dictionary's enumeration order.
            if (parameters is not null)
            {
                foreach (var item in parameters)
                {
                    command.Parameters.Add(CreateParameter(item.Key, item.Value));
                }
            }

            return command;
        }

        protected virtual DbParameter CreateParameter(
            string name,
            object? value)
        {
            var parameter = new TParameter();
            parameter.ParameterName = NormalizeParameterName(name);
            // ADO.NET providers expect DBNull.Value, not null, to send SQL NULL.
            parameter.Value = value ?? DBNull.Value;

            return parameter;
        }

        protected virtual string NormalizeParameterName(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            // Examples: "@Id" stays "@Id"; "Id" and ":Id" become "@Id"; ":@Id" has both leading
            // characters trimmed and also becomes "@Id".
            return name.StartsWith("@", StringComparison.Ordinal)
                ? name
                : "@" + name.TrimStart('@', ':');
        }
    }
}
