/*
 * Describes one executed SQL query with its purpose, columns, result rows, row count, truncation
 * flag, duration and validation status.
 */
using System.Text.Json;

namespace DatabaseChat.Shared;

public sealed record ExecutedQueryView(
    Guid QueryId,
    string Purpose,
    string Sql,
    IReadOnlyList<string> Columns,
    IReadOnlyList<Dictionary<string, object?>> Rows,
    int RowCount,
    bool IsTruncated,
    int DurationMs,
    string ValidationStatus);
