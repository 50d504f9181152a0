/*
 * Static helpers for building query text: one classifies a column type name as numeric, and the
 * other renders a value as an SQL literal.
 */
namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Helper;

public static class NaturalLanguageHelper
{
    /// <summary>
    /// The match ignores case, so "BigInt" and "DECIMAL" return true and "varchar" returns false. A
    /// null, empty or whitespace name returns false rather than throwing.
    /// </summary>
    public static bool IsNumericType(string dataType)
    {
        if (string.IsNullOrWhiteSpace(dataType))
        {
            return false;
        }

        return dataType.ToLowerInvariant() switch
               {
                   "int32" or "int64" or "int" or "long" or "number" or "integer" or "smallint" or "bigint" or "decimal"
                       or "decimal128" or "numeric" or "money" or "amount" or "smallmoney" or "float" or "real"
                       or "double" or "double precision" => true,

                   _ => false
               };
    }

    /// <summary>
    /// Dates lose their time part and are quoted. Strings have each single quote doubled, so it's
    /// becomes 'it''s'. Any other value uses ToString unquoted, so 42 stays 42.
    /// </summary>
    public static string FormatDateValue(object value)
        => value switch
           {
               null => "NULL",
               DateTime date => $"'{date:yyyy-MM-dd}'",
               DateOnly date => $"'{date:yyyy-MM-dd}'",
               string text => $"'{text.Replace("'", "''")}'",
               _ => value.ToString() ?? string.Empty
           };
}
