/*
 * Reads and writes business metric definitions in a Postgres table through Dapper. Each call opens
 * its own Npgsql connection from the connection string of the injected EF Core context.
 * GetForConnectionAsync selects the active rows for one connection profile, sorted by name, and
 * maps each one through the private Row class into a model with list properties. SaveAsync checks
 * its input and then upserts by profile and lower-cased name. It writes the id that comes back
 * onto the definition it was given.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using DatabaseChat.Application.Interfaces;
using DatabaseChat.DataContracts.Models.BusinessModels;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace DatabaseChat.Shared.Chat;

/// <summary>
/// Business-metric-definition library, backed by the Postgres metadata
/// database behind the application's DbContext.
/// </summary>
public sealed class BusinessMetricDefinitionStore : IBusinessMetricDefinitionStore
{
    /// <summary>
    /// Only the connection string is taken from this context; no query goes through EF Core or its
    /// change tracking.
    /// </summary>
    private readonly ApplicationDbContext _identityDbContext;

    public BusinessMetricDefinitionStore(ApplicationDbContext identityDbContext) =>
        _identityDbContext = identityDbContext;

    /// <summary>
    /// The caller owns the returned open connection and disposes it with await using. A missing or
    /// blank connection string throws InvalidOperationException before any connection object is
    /// created.
    /// </summary>
    private async Task<NpgsqlConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connectionString = _identityDbContext.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new System.InvalidOperationException(
                "The DatabaseChat connection string is not configured.");
        }

        var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Rows with IsActive false are left out, so a deactivated definition drops out of reads
    /// without being deleted. A profile with no matching rows gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<BusinessMetricDefinition>> GetForConnectionAsync(
        int databaseConnectionProfileId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        const string Sql = """
            SELECT
                "BusinessMetricDefinitionId", "DatabaseConnectionProfileId", "Name",
                "BusinessMeaning", "CalculationConcept", "RequiredRelationships", "Filters",
                "DateBasis", "SemanticDependencies", "Aliases", "IsAuthoritative", "IsActive",
                "CreatedUtc", "ModifiedUtc"
            FROM public."BusinessMetricDefinition"
            WHERE "DatabaseConnectionProfileId" = @DatabaseConnectionProfileId
              AND "IsActive"
            ORDER BY "Name";
            """;
        // The property name in the anonymous parameter object must match the
        // @DatabaseConnectionProfileId placeholder in the SQL.
        var rows = await connection.QueryAsync<Row>(
            new CommandDefinition(Sql, new { DatabaseConnectionProfileId = databaseConnectionProfileId },
                cancellationToken: cancellationToken));
        return rows.Select(r => r.ToModel()).ToList();
    }

    /// <summary>
    /// Inserts a new definition, or updates the row that already has the same profile and the same
    /// name when case is ignored. An update replaces the descriptive fields, the flags and
    /// ModifiedUtc, and leaves CreatedUtc and the stored Name spelling as they were. For example,
    /// saving "Revenue" when "revenue" exists updates that row, and the name stays "revenue".
    /// </summary>
    public async Task<BusinessMetricDefinition> SaveAsync(
        BusinessMetricDefinition definition,
        CancellationToken cancellationToken = default)
    {
        // A null definition or a blank Name is rejected before any connection is opened.
        System.ArgumentNullException.ThrowIfNull(definition);
        if (string.IsNullOrWhiteSpace(definition.Name))
        {
            throw new System.ArgumentException(
                "A BusinessMetricDefinition requires a Name.", nameof(definition));
        }

        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Postgres accepts this ON CONFLICT target only if a unique index exists on the profile id
        // together with lower("Name").
        const string Sql = """
            INSERT INTO public."BusinessMetricDefinition"
                ("DatabaseConnectionProfileId", "Name", "BusinessMeaning", "CalculationConcept",
                 "RequiredRelationships", "Filters", "DateBasis", "SemanticDependencies",
                 "Aliases", "IsAuthoritative", "IsActive", "CreatedUtc")
            VALUES
                (@DatabaseConnectionProfileId, @Name, @BusinessMeaning, @CalculationConcept,
                 @RequiredRelationships, @Filters, @DateBasis, @SemanticDependencies, @Aliases,
                 @IsAuthoritative, @IsActive, now())
            ON CONFLICT ("DatabaseConnectionProfileId", (lower("Name")))
            DO UPDATE SET
                "BusinessMeaning" = EXCLUDED."BusinessMeaning",
                "CalculationConcept" = EXCLUDED."CalculationConcept",
                "RequiredRelationships" = EXCLUDED."RequiredRelationships",
                "Filters" = EXCLUDED."Filters",
                "DateBasis" = EXCLUDED."DateBasis",
                "SemanticDependencies" = EXCLUDED."SemanticDependencies",
                "Aliases" = EXCLUDED."Aliases",
                "IsAuthoritative" = EXCLUDED."IsAuthoritative",
                "IsActive" = EXCLUDED."IsActive",
                "ModifiedUtc" = now()
            RETURNING "BusinessMetricDefinitionId";
            """;
        // RETURNING yields the new id after an insert, or the existing row's id after an update.
        // The lists are turned into arrays so Npgsql sends them as text[]. A null list makes
        // ToArray throw before the command runs.
        var id = await connection.ExecuteScalarAsync<long>(new CommandDefinition(Sql, new
        {
            definition.DatabaseConnectionProfileId,
            definition.Name,
            definition.BusinessMeaning,
            definition.CalculationConcept,
            RequiredRelationships = definition.RequiredRelationships.ToArray(),
            Filters = definition.Filters.ToArray(),
            definition.DateBasis,
            SemanticDependencies = definition.SemanticDependencies.ToArray(),
            Aliases = definition.Aliases.ToArray(),
            definition.IsAuthoritative,
            definition.IsActive,
        }, cancellationToken: cancellationToken));

        // The caller's object is changed in place, and the same instance is returned.
        definition.BusinessMetricDefinitionId = id;
        return definition;
    }

    /// <summary>Dapper row shape: text[] columns come back as string[].</summary>
    private sealed class Row
    {
        public long BusinessMetricDefinitionId { get; init; }
        /// <summary>
        /// Declared nullable so that a NULL profile id in the column can still be mapped.
        /// </summary>
        public int? DatabaseConnectionProfileId { get; init; }
        public string Name { get; init; } = "";
        public string BusinessMeaning { get; init; } = "";
        public string CalculationConcept { get; init; } = "";
        public string[] RequiredRelationships { get; init; } = System.Array.Empty<string>();
        public string[] Filters { get; init; } = System.Array.Empty<string>();
        public string DateBasis { get; init; } = "";
        public string[] SemanticDependencies { get; init; } = System.Array.Empty<string>();
        public string[] Aliases { get; init; } = System.Array.Empty<string>();
        public bool IsAuthoritative { get; init; }
        public bool IsActive { get; init; }
        public System.DateTimeOffset CreatedUtc { get; init; }
        public System.DateTimeOffset? ModifiedUtc { get; init; }

        /// <summary>
        /// Copies each array into a new List, so the model does not share the row's arrays.
        /// </summary>
        public BusinessMetricDefinition ToModel() => new()
        {
            BusinessMetricDefinitionId = BusinessMetricDefinitionId,
            DatabaseConnectionProfileId = DatabaseConnectionProfileId,
            Name = Name,
            BusinessMeaning = BusinessMeaning,
            CalculationConcept = CalculationConcept,
            RequiredRelationships = RequiredRelationships.ToList(),
            Filters = Filters.ToList(),
            DateBasis = DateBasis,
            SemanticDependencies = SemanticDependencies.ToList(),
            Aliases = Aliases.ToList(),
            IsAuthoritative = IsAuthoritative,
            IsActive = IsActive,
            CreatedUtc = CreatedUtc,
            ModifiedUtc = ModifiedUtc,
        };
    }
}
