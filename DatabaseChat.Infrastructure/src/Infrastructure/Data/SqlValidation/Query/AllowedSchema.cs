/*
 * Declares the single view the validators accept and its column names, keyed by view name.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public static class AllowedSchema
    {
        /// <summary>
        /// Lookups ignore case, so "VWSALES" finds the same entry as "vwSales".
        /// </summary>
        public static readonly Dictionary<string, string[]> Views =
                     new(StringComparer.OrdinalIgnoreCase)
                     {
                         ["vwSales"] = new[]
                         {
                            "SaleDate","Category","ProductName","Quantity","NetAmount",
                            "CustomerName","SalespersonName","Region"
                         }
                     };
    }
}
