/*
 * Renders business-concept metadata as plain-text prompt blocks. ToBusinessConceptPrompt writes
 * the concept name and one block per metric through AppendMetricDefinition. It then walks the
 * sources in ascending Priority and lists each field that shares the source's connection profile
 * as a catalog-qualified column, followed by its aliases, its description or nothing.
 * ToBusinessConceptJoinPrompt looks for an identifier column on each side, formats it with
 * FormatJoinSide and emits one equality line, or a fallback note when either side has none. Both
 * methods build their text in a StringBuilder and collapse doubled catalog prefixes before
 * returning.
 */
using DatabaseChat.DataContracts.Models.BusinessModels;
using System.Text;

namespace DatabaseChat.Shared.Helpers.BusinessConcepts
{
    public static class BusinessConceptFormatter
    {
        public static string ToBusinessConceptPrompt(BusinessConcept concept, string initialCatalog)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"Business concept: {concept.Name}");

            foreach (var metric in concept.Metrics)
                AppendMetricDefinition(sb, metric);

            // Sources are written lowest Priority first. A field appears under every source whose
            // ConnectionProfileId it shares, and a field that matches no source is not written at
            // all.
            foreach (var source in concept.Sources.OrderBy(x => x.Priority))
            {
                sb.AppendLine($"{source.Role} source:");

                foreach (var field in concept.Fields
                                       .Where(f => f.ConnectionProfileId == source.ConnectionProfileId)
                                       .OrderBy(f => f.TableName)
                                       .ThenBy(f => f.ColumnName)
                                       .ToList())
                {
                    // sqlField already starts with the catalog, and the lines below prefix it
                    // again, giving for example "Sales.Sales.dbo.Orders.Total". The Replace after
                    // the loop collapses that to "Sales.dbo.Orders.Total".
                    string sqlField = $"{initialCatalog}.{field.SchemaName}.{field.TableName}.{field.ColumnName}";

                    // A null Aliases list is treated as empty, and blank alias values are dropped.
                    var allTerms =
                        (field.Aliases ?? new())
                            .Select(a => a.Alias)
                            .Where(a => !string.IsNullOrWhiteSpace(a))
                            .ToList()
                        ?? new List<string>();

                    // When NumericSemantic is present it follows the column in brackets, for
                    // example " [currency]". Otherwise the suffix is empty.
                    string semanticSuffix = string.IsNullOrWhiteSpace(field.NumericSemantic)
                        ? ""
                        : $" [{field.NumericSemantic}]";

                    // Aliases take precedence over Description. With aliases "Revenue" and "Sales"
                    // the line ends "= Revenue, Sales" and the description is omitted. With
                    // neither aliases nor a description, only the column path is written.
                    if (allTerms.Count > 0)
                    {
                        sb.AppendLine($"  - {initialCatalog}.{sqlField}{semanticSuffix} = {string.Join(", ", allTerms)}");
                    }
                    else if (!string.IsNullOrWhiteSpace(field.Description))
                    {
                        sb.AppendLine($"  - {initialCatalog}.{sqlField}{semanticSuffix} = {field.Description}");
                    }
                    else
                    {
                        sb.AppendLine($"  - {initialCatalog}.{sqlField}{semanticSuffix}");
                    }
                }

                // A blank line separates one source block from the next.
                sb.AppendLine();
            }

            string pattern = string.Concat(initialCatalog, ".", initialCatalog);
            string result = sb.ToString();
            // The collapse is skipped for an empty catalog, because the pattern would then be just
            // "." and replacing it would strip every dot from the text.
            if (!string.IsNullOrEmpty(initialCatalog))
                result = result.Replace(pattern, initialCatalog);

            return result;
        }

        public static string ToBusinessConceptJoinPrompt(string leftName, 
                                                        BusinessConcept leftconcept,
                                                        string leftInitialCatalog,
                                                        string rightName,
                                                        BusinessConcept rightconcept,
                                                        string rightInitialCatalog)
        {
            // An empty key means no identifier column was found for that side, which is checked
            // after both loops.
            string leftKey = string.Empty;
            string rightKey = string.Empty;

            var sb = new StringBuilder();

            sb.AppendLine("Join rule:");

            foreach (var source in leftconcept.Sources.OrderBy(x => x.Priority))
            {
                foreach (var field in leftconcept.Fields
                                       .Where(f => f.ConnectionProfileId == source.ConnectionProfileId)
                                       .OrderBy(f => f.TableName)
                                       .ThenBy(f => f.ColumnName)
                                       .ToList())
                {
                    // The table name is compared without regard to case, but SemanticType must
                    // equal "identifier" exactly. When several fields match, each later one
                    // overwrites the key, so the last in source-priority, table and column order
                    // wins. For example, with identifier columns "AccountId" and "Id" on the same
                    // table, "Id" is used.
                    if (leftName.ToLower() == field.TableName.ToLower() && field.SemanticType == "identifier")
                        leftKey = FormatJoinSide(leftName, field.SchemaName, field.TableName, field.ColumnName, true, leftInitialCatalog);
                }
            }

            foreach (var source in rightconcept.Sources.OrderBy(x => x.Priority))
            {
                foreach (var field in rightconcept.Fields
                                       .Where(f => f.ConnectionProfileId == source.ConnectionProfileId)
                                       .OrderBy(f => f.TableName)
                                       .ThenBy(f => f.ColumnName)
                                       .ToList())
                {
                    if (rightName.ToLower() == field.TableName.ToLower() && field.SemanticType == "identifier")
                        rightKey = FormatJoinSide(rightName, field.SchemaName, field.TableName, field.ColumnName, true, rightInitialCatalog);
                }
            }

            // The fallback note is returned directly, without the catalog collapse, because it
            // contains no qualified column names.
            if (string.IsNullOrEmpty(leftKey) || string.IsNullOrEmpty(rightKey))
            {
                sb.AppendLine($"  No approved business-context join is configured between {leftName} and {rightName} (this connection may simply have no business-context data set up yet - it does not mean the tables aren't related). Check get_schema for foreign-key-shaped columns connecting them instead.");
                return sb.ToString();
            }

            sb.AppendLine($"  {leftKey} = {rightKey}");

            // Each side's doubled catalog is collapsed separately, since the left and right
            // concepts may use different catalogs.
            string pattern1 = string.Concat(leftInitialCatalog, ".", leftInitialCatalog);
            string pattern2 = string.Concat(rightInitialCatalog, ".", rightInitialCatalog);
            string result = sb.ToString();
            if (!string.IsNullOrEmpty(leftInitialCatalog))
                result = result.Replace(pattern1, leftInitialCatalog);
            if (!string.IsNullOrEmpty(rightInitialCatalog))
                result = result.Replace(pattern2, rightInitialCatalog);

            return result;
        }

        /// <summary>
        /// Writes a header that states whether the metric is authoritative. Each optional section
        /// is written only when it has content.
        /// </summary>
        private static void AppendMetricDefinition(StringBuilder sb, BusinessMetricDefinition metric)
        {
            string header = metric.IsAuthoritative
                ? "AUTHORITATIVE METRIC DEFINITION"
                : "SUGGESTED (NOT AUTHORITATIVE) METRIC DEFINITION";

            sb.AppendLine($"{header} - {metric.Name}:");

            if (!string.IsNullOrWhiteSpace(metric.BusinessMeaning))
                sb.AppendLine($"  Business meaning: {metric.BusinessMeaning}");

            if (!string.IsNullOrWhiteSpace(metric.CalculationConcept))
                sb.AppendLine($"  Calculation concept: {metric.CalculationConcept}");

            // The list sections are tested with Count, so these lists must be non-null. An empty
            // list omits its line, and list items are joined with "; ".
            if (metric.RequiredRelationships.Count > 0)
                sb.AppendLine($"  Required relationships: {string.Join("; ", metric.RequiredRelationships)}");

            if (metric.Filters.Count > 0)
                sb.AppendLine($"  Filters: {string.Join("; ", metric.Filters)}");

            if (!string.IsNullOrWhiteSpace(metric.DateBasis))
                sb.AppendLine($"  Date basis: {metric.DateBasis}");

            if (metric.SemanticDependencies.Count > 0)
                sb.AppendLine($"  Semantic dependency: {string.Join("; ", metric.SemanticDependencies)}");

            // A trailing blank line separates this metric from the next block.
            sb.AppendLine();
        }

        /// <summary>
        /// With includeSchema the output is catalog.schema.table.column, and sourceName is not
        /// used.
        /// </summary>
        static string FormatJoinSide(
            string sourceName,
            string schemaName,
            string tableName,
            string columnName,
            bool includeSchema,
            string initialCatalog)
        {
            if (includeSchema)
            {
                return $"{initialCatalog}.{schemaName}.{tableName}.{columnName}";
            }
            else
            {
                // Without includeSchema, sourceName fills the schema position in the path.
                return $"{initialCatalog}.{sourceName}.{tableName}.{columnName}";
            }

        }

        private static String NormalizeSourceName(string role)
        {
            // Maps exactly "Great Plains" to "GP". Any other role is returned unchanged, and null
            // becomes an empty string.
            return role switch
            {
                "Great Plains" => "GP",
                _ => role ?? "",
            };
        }
    }
}
