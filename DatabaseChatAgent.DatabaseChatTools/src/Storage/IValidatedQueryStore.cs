/*
 * Records SQL under a new Guid so a later call can fetch it by that id. The in-memory store is a
 * plain dictionary owned by a single instance.
 */
namespace DatabaseChatAgent.DatabaseChatTools.Storage;

/// <summary>
/// Holds the SQL that passed validate_sql during one run, keyed by the id execute_sql takes.
/// </summary>
public interface IValidatedQueryStore
{
    ValidatedQuery Store(string sql, string databaseType, string purpose, IReadOnlyList<string> validationWarnings);
    bool TryGet(Guid id, out ValidatedQuery query);
}

public sealed class InMemoryValidatedQueryStore : IValidatedQueryStore
{
    private readonly Dictionary<Guid, ValidatedQuery> _queries = new();

    public ValidatedQuery Store(string sql, string databaseType, string purpose, IReadOnlyList<string> validationWarnings)
    {
        // Each call makes a new id, so storing the same SQL twice gives two entries.
        var query = new ValidatedQuery(Guid.NewGuid(), sql, databaseType, DateTimeOffset.UtcNow, validationWarnings, purpose);
        _queries[query.Id] = query;
        return query;
    }

    /// <summary>
    /// An unknown id returns false and leaves query null despite its non-nullable type.
    /// </summary>
    public bool TryGet(Guid id, out ValidatedQuery query) => _queries.TryGetValue(id, out query!);
}
