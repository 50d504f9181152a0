/*
 * Builds search terms that link natural-language words to table names, starting from a flat list
 * of table columns. BuildTableSynonyms groups the columns by table. For each table and each of its
 * columns, it adds the raw name, the word parts from SplitName and fixed business words from
 * substring rules. Each term is tagged with a SynonymSource. Terms derived from columns are
 * attached to the owning table, not to the column. Duplicates are removed and the list is sorted
 * before it is returned.
 */
using DatabaseChat.DataContracts.Models.NaturalLanguage;
using System.Text.RegularExpressions;

namespace DatabaseChat.Shared.Helpers.NaturalLanguage
{
    public static class NaturalLanguageTableSynonyms
    {
        private static IEnumerable<string> SplitName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                yield break;

            // A space is inserted only where a lowercase letter is followed by an uppercase one.
            // So "OrderItem_line" becomes "Order Item line" and yields "order", "item" and "line",
            // while "SKUCode" is not split and yields "skucode".
            var withSpaces = Regex.Replace(value, "([a-z])([A-Z])", "$1 $2");
            var parts = withSpaces
                .Replace("_", " ")
                .Replace("-", " ")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in parts)
                yield return part.ToLowerInvariant();
        }

        private static IEnumerable<string> GenerateTableBusinessTerms(string tableName)
        {
            // Matching is by substring on the lowercased name, and the rules are independent. So
            // "ProductInventory" yields both the product terms and the inventory terms.
            var table = tableName.ToLowerInvariant();

            if (table.Contains("account"))
            {
                yield return "customer";
                yield return "customers";
                yield return "client";
                yield return "clients";
            }

            if (table.Contains("invoice"))
            {
                yield return "sale";
                yield return "sales";
                yield return "revenue";
                yield return "order";
                yield return "orders";
            }

            if (table.Contains("product"))
            {
                yield return "product";
                yield return "products";
                yield return "item";
                yield return "items";
            }

            if (table.Contains("inventory"))
            {
                yield return "inventory";
                yield return "stock";
                yield return "sku";
                yield return "supplier";
            }

            if (table.Contains("region"))
            {
                yield return "territory";
                yield return "area";
            }
        }

        private static IEnumerable<string> GenerateColumnBusinessTerms(string columnName)
        {
            // Each rule fires at most once however many of its substrings match. "ShippedDate"
            // yields date, time and period once, and "UnitPrice" yields sales, revenue, amount and
            // money.
            var column = columnName.ToLowerInvariant();

            if (column.Contains("total") ||
                column.Contains("subtotal") ||
                column.Contains("price") ||
                column.Contains("tax") ||
                column.Contains("shipping"))
            {
                yield return "sales";
                yield return "revenue";
                yield return "amount";
                yield return "money";
            }

            if (column.Contains("qty") ||
                column.Contains("quantity") ||
                column.Contains("stock"))
            {
                yield return "quantity";
                yield return "units";
                yield return "count";
            }

            if (column.Contains("date") ||
                column.Contains("created") ||
                column.Contains("added") ||
                column.Contains("shipped"))
            {
                yield return "date";
                yield return "time";
                yield return "period";
            }
        }

        public static List<TableSynonym> BuildTableSynonyms(
            List<TableColumn> tableColumns)
        {
            var synonyms = new List<TableSynonym>();

            // Terms are trimmed, and blank or whitespace-only terms are dropped before they are
            // stored.
            void AddSynonym(string tableName, string term, SynonymSource source)
            {
                if (!string.IsNullOrWhiteSpace(term))
                    synonyms.Add(new TableSynonym(tableName, term.Trim(), source));
            }

            // Grouping uses exact TableName equality, so names that differ only in case form
            // separate groups here. Deduplication later ignores case.
            var tables = tableColumns.GroupBy(c => c.TableName);

            foreach (var table in tables)
            {
                string tableName = table.Key;

                AddSynonym(tableName, tableName, SynonymSource.ApplicationGenerated);

                foreach (var term in SplitName(tableName))
                    AddSynonym(tableName, term, SynonymSource.ApplicationGenerated);

                foreach (var term in GenerateTableBusinessTerms(tableName))
                    AddSynonym(tableName, term, SynonymSource.BusinessContextGenerated);

                foreach (var column in table)
                {
                    // Each column contributes its raw name and split parts as ConventionGenerated
                    // and its rule words as BusinessContextGenerated.
                    AddSynonym(tableName, column.ColumnName, SynonymSource.ConventionGenerated);

                    foreach (var term in SplitName(column.ColumnName))
                        AddSynonym(tableName, term, SynonymSource.ConventionGenerated);

                    foreach (var term in GenerateColumnBusinessTerms(column.ColumnName))
                        AddSynonym(tableName, term, SynonymSource.BusinessContextGenerated);
                }
            }

            // The deduplication key ignores case in table and term but keeps Source, so the same
            // word from two sources stays twice. DistinctBy keeps the first occurrence, so table
            // "Invoice" keeps "Invoice" and drops its split part "invoice". The result is sorted
            // by table name, then by Source enum value, then by term.
            return synonyms
                .DistinctBy(x =>
                    new
                    {
                        Table = x.TableName.ToLowerInvariant(),
                        Term = x.Term.ToLowerInvariant(),
                        x.Source
                    })
                .OrderBy(x => x.TableName)
                .ThenBy(x => x.Source)
                .ThenBy(x => x.Term)
                .ToList();
        }
    }
}
