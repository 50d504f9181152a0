/*
 * Turns the selected workspace connection profiles into a BusinessConcept. It builds one source
 * per selected workspace, one field per column whose table and column names are set, and keeps the
 * metric definitions whose name or alias matches the concept. Each field's labels and flags come
 * from the column name alone, through separate string rules that do not consult one another.
 * NumericSemanticDetector supplies the numeric semantic. The class keeps no state, so each call
 * depends only on its arguments and on what the new concept holds after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.BusinessModels;

namespace DatabaseChat.Shared.Helpers.BusinessConcepts;

// DatabaseChat.Shared — Shared C# helper library for building BusinessConcept catalogs
// from database connection profiles. Provides WorkspaceConnectionModel →
// BusinessConcept conversion, field/alias generation, and semantic type detection.

public static class BusinessConceptHelper
{
    /// <summary>
    /// Builds the concept in dependency order: the concept object first, because fields copy its
    /// BusinessConceptId, then sources, fields and metrics from the same filtered workspace list.
    /// Workspaces not flagged IsSelected contribute nothing. With none selected, the concept still
    /// comes back active, with empty Sources and Fields.
    /// </summary>
    public static BusinessConcept CreateBusinessConcept(
        string name,
        string description,
        IEnumerable<WorkspaceConnectionModel> workspaces,
        string initialCatalog,
        IEnumerable<BusinessMetricDefinition>? metricDefinitions = null)
    {
        // Materialized once so that sources and fields are built from the same snapshot instead of
        // enumerating the caller's sequence twice.
        var selectedWorkspaces = workspaces
            .Where(x => x.IsSelected)
            .ToList();

        var concept = new BusinessConcept
        {
            Name = name,
            Description = description,
            IsActive = true
        };

        concept.Sources = selectedWorkspaces
            .Select(w => ToBusinessConceptSource(w, initialCatalog))
            .ToList();

        // Fields take the BusinessConceptId the concept holds right after construction. The value
        // is read here, so an id assigned to the concept later is not copied into these fields.
        concept.Fields = selectedWorkspaces
            .SelectMany(x => ToBusinessConceptFields(x, concept.BusinessConceptId, initialCatalog))
            .ToList();

        // A null metric list is treated as empty, giving an empty Metrics list rather than null.
        // For concept "Sales", a metric named "sales" or aliased "SALES" is kept.
        concept.Metrics = (metricDefinitions ?? Array.Empty<BusinessMetricDefinition>())
            .Where(m => MatchesConceptName(m, name))
            .ToList();

        return concept;
    }

    /// <summary>
    /// True when the metric's name, or any one of its aliases, equals the concept name ignoring
    /// case. The search stops at the first matching alias.
    /// </summary>
    private static bool MatchesConceptName(BusinessMetricDefinition metric, string conceptName)
    {
        if (string.Equals(metric.Name, conceptName, StringComparison.OrdinalIgnoreCase))
            return true;

        return metric.Aliases.Any(a =>
            string.Equals(a, conceptName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Produces one field per column whose table and column names are both non-blank; other columns
    /// are dropped silently. Every field records the connection profile, role and alias it came
    /// from. Its semantic type, numeric semantic and flags are each computed from the column name
    /// by their own helper.
    /// </summary>
    private static List<BusinessConceptField> ToBusinessConceptFields(
        WorkspaceConnectionModel workspace,
        long businessConceptId,
        string initialCatalog)
    {
        // A blank schema name falls back to "dbo". Every field gets IsFilterable true and an empty
        // Description, and a null workspace Role or Alias becomes an empty string.
        return workspace.QueryWorkspaceTableColumns
            .Where(c => !string.IsNullOrWhiteSpace(c.tableName) && !string.IsNullOrWhiteSpace(c.columnName))
            .Select(c => new BusinessConceptField
            {
                BusinessConceptId = businessConceptId,
                ConnectionProfileId = workspace.Id,
                SourceRole = workspace.Role ?? "",
                SourceAlias = workspace.Alias ?? "",
                InitialCatalog = initialCatalog,

                ConceptField = ToConceptFieldName(c.columnName),
                SchemaName = string.IsNullOrWhiteSpace(c.schemaName) ? "dbo" : c.schemaName,
                TableName = c.tableName,
                ColumnName = c.columnName,
                Description = "",
                SemanticType = GuessSemanticType(c.columnName),
                NumericSemantic = NumericSemanticDetector.Detect(c.columnName),
                IsPrimaryKeyLike = IsPrimaryKeyLike(c.columnName),
                IsDefaultDisplay = IsDefaultDisplay(c.columnName),
                IsFilterable = true,
                IsMeasure = IsMeasure(c.columnName),
                Aliases = GuessAliases(c.columnName)
            })
            .ToList();
    }

    /// <summary>
    /// Maps one workspace to a source, turning null text properties into empty strings and giving
    /// every source Priority 0. ConnectionProfileId comes from the workspace Id, while
    /// WorkspaceConnectionId comes from DatabaseConnectionMasterId.
    /// </summary>
    private static BusinessConceptSource ToBusinessConceptSource(
        WorkspaceConnectionModel workspace,
        string initialCatalog)
    {
        return new BusinessConceptSource
        {
            ConnectionProfileId = workspace.Id,
            WorkspaceConnectionId = workspace.DatabaseConnectionMasterId,
            Role = workspace.Role ?? "",
            Alias = workspace.Alias ?? "",
            DisplayName = workspace.DisplayName ?? "",
            DatabaseType = workspace.DatabaseType ?? "",
            ConnectionId = workspace.ConnectionId ?? "",
            Priority = 0,
            InitialCatalog = initialCatalog ?? "",
        };
    }
    /// <summary>
    /// Classifies a column by an ordered chain of name tests in which the first matching rule wins,
    /// so moving a block changes results. For example, "country_code" returns "attribute" in the
    /// first block. By contrast, "product_code" passes the earlier blocks and becomes "identifier"
    /// through the code test.
    /// </summary>
    private static string GuessSemanticType(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return "unknown";

        // Lowercased once so that every later test, all written in lowercase, matches regardless
        // of the column's casing. The invariant culture keeps this independent of the current
        // locale.
        var column = columnName.ToLowerInvariant();

        // ATTRIBUTE — dimensional identifiers and reference keys (NOT PII).
        // These are categorical fields used for grouping, filtering, and reporting.
        // Includes codes, country/state/region, and other short reference values.

        if (column.Contains("zipcode") ||
            column.Contains("zip_code") ||
            column.Contains("postalcode") ||
            column.Contains("postal_code") ||
            column.Contains("countrycode") ||
            column.Contains("country_code") ||
            column.Contains("statecode") ||
            column.Contains("state_code") ||
            column.Contains("regioncode") ||
            column.Contains("region_code") ||
            column.Contains("currencycode") ||
            column.Contains("currency_code") ||
            column.Contains("languagecode") ||
            column.Contains("language_code") ||
            column.Contains("areacode") ||
            column.Contains("area_code") ||
            column.Contains("statuscode") ||
            column.Contains("status_code") ||
            column.Contains("errorcode") ||
            column.Contains("error_code") ||
            column.Contains("reasoncode") ||
            column.Contains("reason_code") ||
            column.Contains("gendercode") ||
            column.Contains("gender_code") ||
            column.Contains("colorcode") ||
            column.Contains("color_code") ||
            column.Contains("airportcode") ||
            column.Contains("airport_code") ||
            column.Contains("country") ||
            column.Contains("state") ||
            column.Contains("province") ||
            column.Contains("region") ||
            column.Contains("city"))
        {
            // Reference codes and basic geography are claimed before every other rule, so names
            // such as "state_code" or "city" never reach the date or identifier tests.
            return "attribute";
        }

        // GEOGRAPHIC / COORDINATE
        if (column.Contains("latitude") ||
            column.Contains("longitude") ||
            column.Contains("lat") ||
            column.Contains("lng") ||
            column.Contains("lon"))
        {
            // Coordinates are labeled "measure" here, ahead of the date rules. Without this block,
            // "latitude" would fall through every later test and end as "attribute".
            return "measure";
        }

        // DATE
        if (column == "year" ||
            column == "month" ||
            column == "quarter" ||
            column == "week" ||
            column == "day")
        {
            // Bare period names match only as whole names; "fiscal_year" does not match here.
            return "date";
        }

        // Suffix tests: "created_at" and "order_date" become "date". Because the bare "at" and
        // "time" suffixes are included, any name ending in those letters lands here, before the
        // measure and identifier rules.
        if (column.EndsWith("_date") ||
            column.EndsWith("date") ||
            column.EndsWith("_datetime") ||
            column.EndsWith("datetime") ||
            column.EndsWith("_timestamp") ||
            column.EndsWith("timestamp") ||
            column.EndsWith("_time") ||
            column.EndsWith("time") ||
            column.EndsWith("_at") ||
            column.EndsWith("at"))
        {
            return "date";
        }

        // MEASURE (numeric business values)
        if (column.EndsWith("_amt") ||
            column.EndsWith("_amount") ||
            column.EndsWith("_total") ||
            column.EndsWith("_count") ||
            column.EndsWith("_qty") ||
            column.EndsWith("_quantity") ||
            column.EndsWith("_price") ||
            column.EndsWith("_cost") ||
            column.EndsWith("_value") ||
            column.EndsWith("_rate") ||
            column.EndsWith("_score") ||
            column.EndsWith("_pct") ||
            column.EndsWith("_percent") ||

            column.Contains("qty") ||
            column.Contains("quantity") ||
            column.EndsWith("price") ||
            column.Contains("cost"))
        {
            // Measures are found by suffix, plus substring tests for quantity and cost. For
            // example, "unit_price" and "ordered_qty" both return "measure".
            return "measure";
        }

        // IDENTIFIER (row/internal/technical keys)
        if (column == "id" ||
            column.EndsWith("_id") ||
            column.EndsWith("id") ||
            column.Contains("uuid") ||
            column.Contains("guid") ||
            column.Contains("identifier") ||
            column.EndsWith("_key") ||
            column.EndsWith("_number") ||
            column.EndsWith("_num") ||
            column.EndsWith("_no") ||
            column.EndsWith("_ref") ||
            column.EndsWith("_reference") ||
            column.Contains("code"))
        {
            // Any name ending in "id" or containing "code" that no earlier rule claimed, such as
            // "customer_id" or "order_no", returns "identifier".
            return "identifier";
        }

        // BOOLEAN / FLAG
        if (column.StartsWith("is") ||
            column.StartsWith("has") ||
            column.StartsWith("can") ||
            column.StartsWith("should") ||
            column.StartsWith("allow") ||
            column.EndsWith("flag") ||
            column.EndsWith("_flag") ||
            column.EndsWith("enabled") ||
            column.EndsWith("_enabled") ||
            column.EndsWith("active") ||
            column.EndsWith("_active") ||
            column.EndsWith("deleted") ||
            column.EndsWith("_deleted") ||
            column.EndsWith("visible") ||
            column.EndsWith("_visible") ||
            column.EndsWith("verified") ||
            column.EndsWith("_verified") ||
            column.EndsWith("approved") ||
            column.EndsWith("_approved"))
        {
            // Flag tests run only after the identifier rules. So "is_active" returns "flag", but
            // "isbn_id" returns "identifier".
            return "flag";
        }

        // ATTRIBUTE (descriptive/business dimensions)
        if (column.Contains("name") ||
            column.Contains("description") ||
            column.Contains("desc") ||
            column.Contains("title") ||
            column.Contains("label") ||

            // NOT semantic PII — these are dimensional fields.
            // Category, status, type, and similar fields are common
            // reporting/filter dimensions, not personal identifiers.
            column.Contains("type") ||
            column.Contains("category") ||
            column.Contains("class") ||
            column.Contains("group") ||
            column.Contains("segment") ||
            column.Contains("status") ||
            column.Contains("state") ||
            column.Contains("reason") ||

            // geography basic
            column.Contains("country") ||
            column.Contains("region") ||
            column.Contains("territory") ||
            column.Contains("city") ||
            column.Contains("county") ||
            column.Contains("province") ||

            // location
            column.Contains("location") ||
            column.Contains("address") ||
            column.Contains("zip") ||
            column.Contains("postal") ||

            // organization
            column.Contains("department") ||
            column.Contains("division") ||
            column.Contains("team") ||
            column.Contains("role") ||
            column.Contains("position") ||

            // business
            column.Contains("brand") ||
            column.Contains("product") ||
            column.Contains("vendor") ||
            column.Contains("manufacturer") ||

            // identity / user
            column.Contains("customer") ||
            column.Contains("client") ||
            column.Contains("employee") ||
            column.Contains("person") ||
            column.Contains("gender") ||

            // localization
            column.Contains("language") ||
            column.Contains("culture") ||
            column.Contains("nationality") ||
            column.Contains("currency") ||

            // marketing
            column.Contains("source") ||
            column.Contains("channel") ||
            column.Contains("campaign") ||

            column.Contains("comment") ||
            column.Contains("note") ||
            column.Contains("remarks") ||
            column.Contains("text"))
        {
            return "attribute";
        }

        // Names matching no rule default to "attribute", the same label the descriptive-dimension
        // list above returns.
        return "attribute";
    }

    // ---------------------------------------------------------------
    // Primary key guessing
    // ---------------------------------------------------------------

    private static bool IsPrimaryKeyLike(string columnName)
    {
        // Blank names are never treated as key-like.
        if (string.IsNullOrWhiteSpace(columnName))
            return false;

        var column = columnName.ToLowerInvariant();
        // A column counts as key-like when its lowercased name ends in "id" or contains "number",
        // or is one of a few exact names. "OrderNumber" and "customer_id" qualify, while
        // "CUSTNMBR" does not, because its lowercase form lacks "number".
        return column == "id"
               || column.EndsWith("id")
               || column.Contains("number")
               || column == "id"
               || column == "_id"
               || column == "pk"
               || column == "uuid"
               || column == "guid";
    }

    // ---------------------------------------------------------------
    // Measure guessing
    // ---------------------------------------------------------------

    private static bool IsMeasure(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return false;

        var column = columnName.ToLowerInvariant();

        // Decided separately from GuessSemanticType, using broader substring tests for amount,
        // price and total, so the two can differ. For example, "subtotal" gives IsMeasure true
        // while its SemanticType is "attribute".
        return column.EndsWith("_amt") ||
               column.EndsWith("_amount") ||
               column.EndsWith("_total") ||
               column.EndsWith("_count") ||
               column.EndsWith("_qty") ||
               column.EndsWith("_quantity") ||
               column.EndsWith("_price") ||
               column.EndsWith("_cost") ||
               column.EndsWith("_value") ||
               column.EndsWith("_rate") ||
               column.EndsWith("_score") ||
               column.EndsWith("_pct") ||
               column.EndsWith("_percent") ||

               column.Contains("qty") ||
               column.Contains("amount") ||
               column.Contains("quantity") ||
               column.Contains("price") ||
               column.Contains("total") ||
               column.Contains("cost");
    }

    // ---------------------------------------------------------------
    // Canonical field names
    // ---------------------------------------------------------------

    private static string ToConceptFieldName(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return "";

        // Renames only three exact uppercase column names, compared case-sensitively. Lowercase
        // "itemnmbr" keeps its name, and every other column passes through as its own field name.
        return columnName switch
        {
            "ITEMNMBR" => "ItemNumber",
            "ITEMDESC" => "ItemDescription",
            "CUSTNMBR" => "CustomerNumber",
            _ => columnName
        };
    }

    // ---------------------------------------------------------------
    // Default display columns
    // ---------------------------------------------------------------

    private static bool IsDefaultDisplay(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return false;

        var column = columnName.ToLowerInvariant();

        // A column is shown by default when its lowercased name contains "name", "desc" or
        // "number". "ITEMDESC" qualifies; "ITEMNMBR" does not.
        return column.Contains("name")
               || column.Contains("desc")
               || column.Contains("number");
    }

    // ---------------------------------------------------------------
    // Alias generation
    // ---------------------------------------------------------------

    private static List<BusinessConceptFieldAlias> GuessAliases(string columnName)
    {
        // Blank names yield an empty alias list rather than null.
        if (string.IsNullOrWhiteSpace(columnName))
            return new List<BusinessConceptFieldAlias>();

        var aliases = new List<string>();

        // Names are compared in uppercase, so "itemnmbr" gets the same aliases as "ITEMNMBR", even
        // though ToConceptFieldName renames only the uppercase form. Any other name gets no
        // aliases.
        switch (columnName.ToUpperInvariant())
        {
            case "ITEMNMBR":
                aliases.AddRange(new[]
                {
                    "item",
                    "item number",
                    "sku",
                    "product code"
                });
                break;

            case "ITEMDESC":
                aliases.AddRange(new[]
                {
                    "description",
                    "item description",
                    "product description"
                });
                break;
        }

        // Duplicate alias strings are removed with the default case-sensitive string comparison
        // before each is wrapped in a BusinessConceptFieldAlias.
        return aliases
            .Distinct()
            .Select(a => new BusinessConceptFieldAlias
            {
                Alias = a
            })
            .ToList();
    }
}
