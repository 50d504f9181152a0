/*
 * Tests that QueryExecutionTool runs only SQL held in the validated-query store, and only within
 * the per-run query budget. CountingExecution answers for the database: it counts pre-validated
 * runs and returns one row, while its unvalidated path throws. The constructor gives both the tool
 * and its tracker a budget of one query per run.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Infrastructure.Data.SqlValidation.Results;
using DatabaseChat.Infrastructure.Data.SqlValidation.Services;
using DatabaseChatAgent.Core.Tools;
using DatabaseChatAgent.DatabaseChatTools.Policy;
using DatabaseChatAgent.DatabaseChatTools.RunContext;
using DatabaseChatAgent.DatabaseChatTools.Storage;
using DatabaseChatAgent.DatabaseChatTools.Tools;
using DatabaseChatAgent.DatabaseChatTools.Workspace;

namespace Agent.Tests;

public class QueryExecutionToolTests
{
    private sealed class CountingExecution : IQueryExecutionService
    {
        /// <summary>
        /// Runs shows whether the database was reached at all.
        /// </summary>
        public int Runs;
        public Task<QueryResult> ExecuteSelectAsync(ConnectionLabel connection, string sql, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
        public Task<QueryResult> ExecutePreValidatedSelectAsync(ConnectionLabel connection, string sql, CancellationToken cancellationToken = default)
        {
            Runs++;
            return Task.FromResult(new QueryResult { Columns = ["n"], Rows = [new() { ["n"] = 1 }] });
        }
    }

    private readonly CountingExecution _execution = new();
    private readonly InMemoryValidatedQueryStore _store = new();
    private readonly QueryExecutionTool _tool;

    public QueryExecutionToolTests()
    {
        // The same budget object goes to both the tool and the tracker, so a second execution goes
        // past MaxQueriesPerRun = 1.
        var budget = new QueryBudget { MaxQueriesPerRun = 1 };
        var context = new AgentRunContext { Connection = new ConnectionLabel { DatabaseType = "sqlite", ConnectionString = "Data Source=x" } };
        _tool = new QueryExecutionTool(context, _execution, _store, new InMemoryAgentAnalysisWorkspace(), budget, new QueryBudgetTracker(budget));
    }

    [Fact]
    public async Task UnvalidatedIdIsRefusedWithoutRunning()
    {
        // A fresh Guid was never stored, so the lookup fails. This is reported as
        // InvalidArguments, and Runs stays 0.
        var result = await _tool.ExecuteAsync($"{{\"validatedQueryId\":\"{Guid.NewGuid()}\"}}", CancellationToken.None);

        Assert.False(result.ToolSucceeded);
        Assert.Equal(AgentToolErrorCategory.InvalidArguments, result.ErrorCategory);
        Assert.Equal(0, _execution.Runs);
    }

    [Fact]
    public async Task QueryOverBudgetIsRefused()
    {
        // Store registers the SQL as validated and returns the entry whose Id the tool looks up.
        var id = _store.Store("SELECT 1 AS n", "sqlite", "one", []).Id;
        var args = $"{{\"validatedQueryId\":\"{id}\"}}";

        Assert.True((await _tool.ExecuteAsync(args, CancellationToken.None)).ToolSucceeded);
        // The same id a second time finds the budget already spent by the first run. It is refused
        // as PolicyViolation, and Runs stays at 1.
        var second = await _tool.ExecuteAsync(args, CancellationToken.None);

        Assert.False(second.ToolSucceeded);
        Assert.Equal(AgentToolErrorCategory.PolicyViolation, second.ErrorCategory);
        Assert.Equal(1, _execution.Runs);
    }
}
