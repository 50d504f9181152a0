/*
 * Tests the shared helpers: building business concepts and their join prompts, matching column
 * names, reading a SELECT list, parsing connection requests and generating SQL for several
 * dialects. Two builders keep each test short: Workspace makes a selected workspace whose only
 * column is dbo.<table>.Id, and Sql turns a table list into a QueryIntent and returns the
 * generated SQL text.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.NaturalLanguage;
using DatabaseChat.Shared.Helpers;
using DatabaseChat.Shared.Helpers.BusinessConcepts;
using DatabaseChat.Shared.Helpers.NaturalLanguage;
using DatabaseChat.Shared.Llm_Vector;

namespace Shared.Tests;

public class HelperTests
{
    /// <summary>
    /// Every workspace built here shares DatabaseConnectionMasterId 4 and has exactly one column,
    /// so a concept built from one workspace gets exactly one field.
    /// </summary>
    static WorkspaceConnectionModel Workspace(int id, string table) => new()
    {
        Id = id, IsSelected = true, DatabaseConnectionMasterId = 4,
        QueryWorkspaceTableColumns = [new() { schemaName = "dbo", tableName = table, columnName = "Id" }]
    };

    /// <summary>
    /// The date arguments go in only with a date table: for dateTable "Customers" the intent gets
    /// "CreatedDate" and "LAST_YEAR", while with no date table the range argument is null too.
    /// </summary>
    static string Sql(string[] tables, SqlDialect dialect, string? dateTable = null, int? top = null)
        => NaturalLanguageGenerateSql.GenerateSql(new QueryIntent("", [.. tables], dateTable, "CreatedDate", dateTable is null ? null : "LAST_YEAR", top), dialect);

    [Fact]
    public void Concept_fields_carry_the_concepts_id()
    {
        var concept = BusinessConceptHelper.CreateBusinessConcept("Orders", "", [Workspace(1, "Orders")], "shop");

        // Assert.Single also fails the test if the concept has zero fields or more than one.
        Assert.Equal(concept.BusinessConceptId, Assert.Single(concept.Fields).BusinessConceptId);
    }

    [Fact]
    public void Join_prompt_names_catalog_schema_table_and_column()
    {
        var left = BusinessConceptHelper.CreateBusinessConcept("Orders", "", [Workspace(1, "Orders")], "shop");
        var right = BusinessConceptHelper.CreateBusinessConcept("Customers", "", [Workspace(2, "Customers")], "shop");

        // Both concepts use catalog "shop" and share the Id column, so the expected join condition
        // is fully qualified on both sides.
        var prompt = BusinessConceptFormatter.ToBusinessConceptJoinPrompt("Orders", left, "shop", "Customers", right, "shop");

        Assert.Contains("shop.dbo.Orders.Id = shop.dbo.Customers.Id", prompt);
    }

    [Fact]
    public void A_symbol_operator_without_a_known_column_is_an_ambiguous_filter()
    {
        // "price" matches no known column, since the only one is "Name", so the ">" operator alone
        // makes this an ambiguous filter.
        var result = CommonHelper.FindBestColumnName("price > 5", [[new ColumnInfo { ColumnName = "Name" }]]);

        Assert.Equal(CommonHelper.ColumnMatchStatus.AmbiguousFilter, result.Status);
    }

    [Fact]
    public void A_column_containing_from_does_not_end_the_select_list()
        => Assert.Equal("DateFrom, Total", AIQuestionTypes.FindBestColumnNames("SELECT o.DateFrom, o.Total FROM Orders o"));

    [Fact]
    public void A_host_starting_with_db_is_not_read_as_the_database()
    {
        var model = new ConnectionWizardModel();

        // "dbhost" begins with "db", which must not be taken as the database keyword; "sales"
        // after "database" is the database.
        new SimpleConnectionIntentParser().ParseIntoModel("connect on dbhost database sales", model);

        Assert.Equal(("dbhost", "sales"), (model.Server, model.Database));
    }

    [Fact]
    public void MySql_limits_rows_with_LIMIT()
        => Assert.EndsWith("LIMIT 5;", Sql(["Account"], SqlDialect.MySql, top: 5));

    [Fact]
    public void A_table_not_reached_from_the_first_table_is_not_joined()
        => Assert.DoesNotContain("InvoiceDetail", Sql(["Account", "InvoiceDetail", "Products"], SqlDialect.SqlServer));

    [Fact]
    public void A_date_table_outside_the_query_is_not_filtered_on()
        => Assert.DoesNotContain("Customers", Sql(["Invoice", "Customers"], SqlDialect.SqlServer, dateTable: "Customers"));

    [Fact]
    public void Tables_outside_the_preferred_list_still_give_a_query()
        => Assert.Contains("FROM Customers", Sql(["Customers"], SqlDialect.Postgresql));
}
