/*
 * Marks whether a query arrives as SQL text or as natural language.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation
{
    public enum QueryInputMode
    {
        Sql = 0,
        NaturalLanguage = 1
    }
}
