/*
 * Turns an LlmSqlParameter's type name and string value into a typed SqlParameter, parsing numbers
 * and dates with the invariant culture. The type name is trimmed and lower-cased before matching,
 * and any type outside the six listed cases throws InvalidOperationException.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public static class SqlParameterFactory
    {
        public static SqlParameter Create(LlmSqlParameter model)
        {
            // A null Type throws NullReferenceException. Only nvarchar maps a null Value to
            // DBNull; the other cases throw from Parse on null or malformed text. Example: Type "
            // INT " with Value "42" gives an Int parameter of 42. "date" parses a DateOnly and
            // sends midnight of that day, and "bit" needs "true" or "false", not "1".
            return model.Type.Trim().ToLowerInvariant() switch
            {
                "nvarchar" => new SqlParameter(model.Name, SqlDbType.NVarChar)
                {
                    Value = (object?)model.Value ?? DBNull.Value
                },
                "int" => new SqlParameter(model.Name, SqlDbType.Int)
                {
                    Value = int.Parse(model.Value, System.Globalization.CultureInfo.InvariantCulture)
                },
                "decimal" => new SqlParameter(model.Name, SqlDbType.Decimal)
                {
                    Precision = 18,
                    Scale = 2,
                    Value = decimal.Parse(model.Value, System.Globalization.CultureInfo.InvariantCulture)
                },
                "date" => new SqlParameter(model.Name, SqlDbType.Date)
                {
                    Value = DateOnly.Parse(model.Value, System.Globalization.CultureInfo.InvariantCulture).ToDateTime(TimeOnly.MinValue)
                },
                "datetime2" => new SqlParameter(model.Name, SqlDbType.DateTime2)
                {
                    Value = DateTime.Parse(model.Value, System.Globalization.CultureInfo.InvariantCulture)
                },
                "bit" => new SqlParameter(model.Name, SqlDbType.Bit)
                {
                    Value = bool.Parse(model.Value)
                },
                _ => throw new InvalidOperationException($"Unsupported parameter type '{model.Type}'.")
            };
        }
    }
}
