using System.Collections.Generic;
using System;

namespace DatabaseChatAgent.DatabaseChatTools.Storage;

/// <summary>
/// Represents a validated SQL query with metadata.
/// </summary>
public sealed record ValidatedQuery(
    Guid Id,
    string Sql,
    string DatabaseType,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string> ValidationWarnings,
    string Purpose = ""
);
