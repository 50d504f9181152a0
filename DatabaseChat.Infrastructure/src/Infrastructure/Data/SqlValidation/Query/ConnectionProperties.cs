/*
 * Carries connection string values as raw text, filled by
 * StrictSqlSafetyValidator.GetPropertyValue; flags such as Encrypt stay unparsed strings.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public class ConnectionProperties
    {
        public string DataSource { get; set; }
        public string InitialCatalog { get; set; }
        public string IntegratedSecurity { get; set; }
        public string Encrypt { get; set; }
        public string Certificate { get; set; }
    }
}
