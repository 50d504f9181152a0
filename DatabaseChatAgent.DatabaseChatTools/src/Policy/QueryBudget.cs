namespace DatabaseChatAgent.DatabaseChatTools.Policy;

/// <summary>
/// Per-run limits on the queries execute_sql runs and on what their results may cost.
/// </summary>
public sealed class QueryBudget
{
    public int MaxQueriesPerRun { get; init; } = 5;
    public int MaxRowsPerQuery { get; init; } = 200;
    public int MaxOutputBytesPerRun { get; init; } = 1_000_000;
}

public interface IQueryBudgetTracker
{
    int QueriesExecuted { get; }
    bool TryReserve(int rowCount, int outputByteSize, out string failure);
}

/// <summary>
/// Counts one run's executed queries and result bytes against its <see cref="QueryBudget"/>.
/// </summary>
public sealed class QueryBudgetTracker : IQueryBudgetTracker
{
    private readonly QueryBudget _budget;
    private int _outputBytes;

    public QueryBudgetTracker(QueryBudget budget)
    {
        _budget = budget;
    }

    public int QueriesExecuted { get; private set; }

    public bool TryReserve(int rowCount, int outputByteSize, out string failure)
    {
        if (QueriesExecuted >= _budget.MaxQueriesPerRun)
        {
            failure = $"{QueriesExecuted} of {_budget.MaxQueriesPerRun} queries already run.";
            return false;
        }

        if (_outputBytes + outputByteSize > _budget.MaxOutputBytesPerRun)
        {
            failure = $"results would exceed {_budget.MaxOutputBytesPerRun} bytes for this run.";
            return false;
        }

        QueriesExecuted++;
        _outputBytes += outputByteSize;
        failure = "";
        return true;
    }
}
