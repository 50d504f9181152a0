/*
 * Carries one query's outcome. Success starts true, so only an explicit failure clears it, and
 * each row maps a column name to a nullable value.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Results
{
    public class QueryResult
    {
        public bool Success { get; set; } = true;
        public string ErrorMessage { get; set; } = string.Empty;
        public List<string> Columns { get; set; } = new();
        public List<Dictionary<string, object?>> Rows { get; set; } = new();
        public string json { get; set; } = string.Empty;
    }
}
