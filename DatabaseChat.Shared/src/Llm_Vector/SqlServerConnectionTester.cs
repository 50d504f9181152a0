/*
 * Checks whether a database can be reached. The model overload asks the first builder service that
 * claims the provider to turn the wizard model into a connection string, then hands it to the
 * string overload. The string overload opens a provider-specific connection, or sends a ping for
 * MongoDB, and reports the outcome as a ConnectionTestResult. Exception messages from that step
 * are mostly reduced by SummarizeException to a few generic texts. A second class returns two
 * fixed strings as retrieval results, whatever the query or topK.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using DatabaseChat.DataContracts.Models;
using System.Collections.Generic;
using DatabaseChat.Shared.Llm_Vector;
using System.Linq;


namespace DatabaseChat.Shared.Llm_Vector
{
    // Connection tester for the supported database providers.
    public class SqlServerConnectionTester : IConnectionTester
    {
        /// <summary>
        /// Searched in enumeration order, so the order in which services are supplied decides which
        /// builder handles a provider.
        /// </summary>
        private readonly IEnumerable<IConnectionStringBuilderService> _builderServices;

        public SqlServerConnectionTester(IEnumerable<IConnectionStringBuilderService> builderServices)
        {
            _builderServices = builderServices;
        }
        /// <summary>
        /// Validates the provider and builds the connection string from the model, then delegates
        /// the runtime check to the string overload, so both entry points share the same provider
        /// switch.
        /// </summary>
        public async Task<ConnectionTestResult> TestAsync(ConnectionWizardModel model,
            CancellationToken cancellationToken = default)
        {
            if (model.Provider == null)
            {
                return ConnectionTestResult.Failed("No database provider was selected.");
            }

            // 1) Pick the matching ConnectionStringBuilderService
            var builder = _builderServices.FirstOrDefault(x => x.CanHandle(model.Provider));
            // Null here means no service's CanHandle accepted the provider; if several accept it,
            // FirstOrDefault above has already taken the earliest one.
            if (builder == null)
            {
                return ConnectionTestResult.Failed($"Provider {model.Provider} is not supported for testing.");
            }

            // 2) Build the connection string from the wizard model (host, db, user, pwd...)
            string connectionString;
            try
            {
                // A Build failure is returned with its raw message, not passed through
                // SummarizeException as connection errors are.
                connectionString = builder.Build(model);
            }
            catch (Exception ex)
            {
                // e.g. missing port, bad SID, etc.
                return ConnectionTestResult.Failed(ex.Message);
            }

            // 3) Let the shared TestAsync(connectionString, provider) do the actual runtime test
            return await TestAsync(connectionString, model.Provider, cancellationToken);
        }

        /// <summary>
        /// Opening a connection, with no query run, is the whole test for most providers; the await
        /// using in each case disposes the connection after the result is produced.
        /// </summary>
        public async Task<ConnectionTestResult> TestAsync(string connectionString,
            string provider,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return ConnectionTestResult.Failed("No connection string was provided.");
            }

            if (string.IsNullOrWhiteSpace(provider))
            {
                return ConnectionTestResult.Failed("No database provider was selected.");
            }

            try
            {
                // Lowercasing makes the match case-insensitive, so "SqlServer" and "SQLSERVER"
                // both reach the "sqlserver" case.
                switch (provider.ToLower())
                {
                    case "sqlserver":
                    {
                        await using var connection = new SqlConnection(connectionString);
                        await connection.OpenAsync(cancellationToken);
                        return ConnectionTestResult.Passed("Connection succeeded.");
                    }
                    case "postgresql":
                    {
                        await using var connection = new Npgsql.NpgsqlConnection(connectionString);
                        await connection.OpenAsync(cancellationToken);
                        return ConnectionTestResult.Passed("Connection succeeded.");
                    }
                    case "oracle":
                    {
                        await using var connection = new Oracle.ManagedDataAccess.Client.OracleConnection(connectionString);
                        await connection.OpenAsync(cancellationToken);
                        return ConnectionTestResult.Passed("Connection succeeded.");
                    }
                    case "sqlite":
                    {
                        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
                        await connection.OpenAsync(cancellationToken);
                        return ConnectionTestResult.Passed("Connection succeeded.");
                    }
                    case "mongodb":
                    {
                        // Parsing sits outside the inner try, so a malformed MongoDB URL falls to
                        // the outer general catch and yields "Connection failed:" plus a summary.
                        var url = new MongoDB.Driver.MongoUrl(connectionString);
                        // A URL with no database path yields a null name; the ping then goes to
                        // "admin", since GetDatabase rejects an empty name.
                        var dbName = url.DatabaseName ?? "admin";

                        var client = new MongoDB.Driver.MongoClient(MongoDB.Driver.MongoClientSettings.FromConnectionString(connectionString));
                        // Unlike the other providers, a ping failure returns the raw exception
                        // message and also writes it to the console, bypassing SummarizeException.
                        try
                        {
                            await client.GetDatabase(dbName)
                                .RunCommandAsync<MongoDB.Bson.BsonDocument>(new MongoDB.Bson.BsonDocument("ping", 1), cancellationToken: cancellationToken);
                            return ConnectionTestResult.Passed("Connection succeeded.");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("MongoDB connection error: " + ex.Message);
                            return ConnectionTestResult.Failed($"Provider MongoDB failed {ex.Message}.");
                        }
                    }
                    // No connection is attempted; the result is a failure with the same wording as
                    // an unknown provider.
                    case "redis":
                    {
                        return ConnectionTestResult.Failed($"Provider {provider} is not yet supported for testing.");
                    }
                    case "db2":
                    {
                        await using var connection = new IBM.Data.Db2.DB2Connection(connectionString);
                        await connection.OpenAsync(cancellationToken);
                        return ConnectionTestResult.Passed("Connection succeeded.");
                    }
                    case "snowflake":
                    {
                        await using var connection = new Snowflake.Data.Client.SnowflakeDbConnection(connectionString);
                        await connection.OpenAsync(cancellationToken);
                        return ConnectionTestResult.Passed("Connection succeeded.");
                    }
                    case "mysql":
                    {
                        await using var connection = new MySqlConnector.MySqlConnection(connectionString);
                        await connection.OpenAsync(cancellationToken);
                        return ConnectionTestResult.Passed("Connection succeeded.");
                    }
                    case "firebird":
                    {
                        // The linked source cancels when either the caller's token fires or 15
                        // seconds pass, whichever comes first. The resulting exception is handled
                        // by the outer general catch.
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(TimeSpan.FromSeconds(15));
                        await using var connection = new FirebirdSql.Data.FirebirdClient.FbConnection(
                            connectionString
                        );
                        await connection.OpenAsync(cts.Token);
                        return ConnectionTestResult.Passed("Connection succeeded.");
                    }
                    default:
                    {
                        // Any provider string not matched above lands here, so adding a provider
                        // needs a new case as well as a builder service.
                        return ConnectionTestResult.Failed($"Provider {provider} is not yet supported for testing.");
                    }
                }
            }

            // SQL Server when wrong password, network is down or machine unresponsive
            catch (SqlException sqlEx)
            {
                // This catch has to stay ahead of the general one because SqlException derives
                // from Exception. In this switch only the SqlConnection case raises it.
                return ConnectionTestResult.Failed($"SQL Server error: {SummarizeException(sqlEx)}");
            }
            // database doesn't exist, insufficient permissions, database is suspended
            catch (Exception ex)
            {
                // Handles failures from every other provider, including MongoDB URL parsing and
                // Firebird's timeout cancellation.
                return ConnectionTestResult.Failed($"Connection failed: {SummarizeException(ex)}");
            }
        }

        /// <summary>
        /// Lowercases the message and checks substrings in a fixed order, returning the first
        /// match. For example, a message containing both "network-related" and "timeout" gives the
        /// network text because that check runs first. A message matching none of the checks gives
        /// the generic text, and the original detail is dropped.
        /// </summary>
        private string SummarizeException(Exception ex)
        {
            var msg = ex.Message.ToLower();

            if (msg.Contains("could not open a connection") || msg.Contains("network-related"))
                return "Unable to connect to the database. Please check the server and network connection.";

            if (msg.Contains("timeout"))
                return "The operation timed out. Please try again.";

            if (msg.Contains("login failed"))
                return "Database authentication failed. Please verify credentials.";

            return "An unexpected error occurred. Please contact support.";
        }
    }
    // Vector database service returning fixed sample documents.
    public class VectorDbService : IVectorDatabase
    {
        /// <summary>
        /// Ignores query and topK and always yields the same two strings, even when topK is 0 or 1.
        /// </summary>
        public Task<IEnumerable<string>> RetrieveAsync(string query, int topK = 5)
        {
            return Task.FromResult(new List<string>
            {
                "Document 1: Example information from database.",
                "Document 2: Additional context for the chat."
            }.AsEnumerable());
        }
    }
}
