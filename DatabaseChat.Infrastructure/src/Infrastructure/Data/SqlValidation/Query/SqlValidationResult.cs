/*
 * Collects validation messages. A result is valid while none have been added, and blank messages
 * are dropped so they never make a result invalid.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public sealed class SqlValidationResult
    {
        public List<string> Errors { get; } = new();

        public bool IsValid => Errors.Count == 0;

        public string ErrorMessage => string.Join(" ", Errors);

        public void Add(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                Errors.Add(message);
        }
    }
}
