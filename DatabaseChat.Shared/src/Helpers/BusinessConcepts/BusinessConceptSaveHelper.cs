/*
 * Saves a business concept and everything under it into PostgreSQL tables inside one transaction,
 * using raw parameterized SQL on the connection behind the EF Core context. The public method
 * inserts the concept row first to get its generated key, then writes that key onto each source,
 * field and join before inserting them. Each field's own returned key is written onto its aliases
 * in the same way, so parent rows always go in before their children. An exception during the
 * inserts rolls everything back and returns -1, and the connection is closed on the way out.
 */
using DatabaseChat.DataContracts.Models.BusinessModels;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Data.Common;

namespace DatabaseChat.Shared.Helpers.BusinessConcepts
{
    public class BusinessConceptSaveHelper
    {
        /// <summary>
        /// Returns the new concept's generated id, or -1 if an insert failed. It also changes the
        /// passed objects by filling in their foreign keys and field ids, and those values stay set
        /// even when the transaction is rolled back.
        /// </summary>
        public async Task<long> SaveBusinessConceptAsync(ApplicationDbContext _identityDbContext,
                                                         BusinessConcept concept)
        {
            // This is the same connection the context uses, so these commands bypass EF change
            // tracking and run straight against it.
            var connection = _identityDbContext.Database.GetDbConnection();

            // If the connection is already open, it is closed first so that the OpenAsync below
            // always starts from a closed state.
            if (connection.State == System.Data.ConnectionState.Open)
                await connection.CloseAsync();

            await connection.OpenAsync();

            // The transaction is disposed when the method exits. Every insert helper assigns it to
            // its command so that all rows commit or roll back together.
            await using DbTransaction transaction = await connection.BeginTransactionAsync();

            try
            {
                // The concept must be inserted first because every child row needs the key it
                // returns.
                long conceptId = await InsertBusinessConceptAsync(connection, transaction, concept);

                foreach (var source in concept.Sources)
                {
                    // The key is copied onto the model before the insert, because the helper reads
                    // it from the object. For example, a concept that gets id 42 stores 42 in each
                    // of its source rows.
                    source.BusinessConceptId = conceptId;
                    await InsertBusinessConceptSourceAsync(connection, transaction, source);
                }

                foreach (var field in concept.Fields)
                {
                    field.BusinessConceptId = conceptId;

                    // The field key is needed immediately, because the field's aliases reference
                    // it.
                    long fieldId = await InsertBusinessConceptFieldAsync(connection, transaction, field);

                    // The new id is stored on the model so the caller can see it after the save.
                    field.BusinessConceptFieldId = fieldId;

                    foreach (var alias in field.Aliases)
                    {
                        alias.BusinessConceptFieldId = fieldId;

                        await InsertBusinessConceptFieldAliasAsync(connection, transaction, alias);
                    }
                }

                foreach (var join in concept.Joins)
                {
                    join.BusinessConceptId = conceptId;
                    await InsertBusinessConceptJoinAsync(connection, transaction, join);
                }

                await transaction.CommitAsync();

                return conceptId;
            }
            catch (Exception ex)
            {
                // Only the message is written to the console. The caller sees nothing except the
                // -1 result.
                Console.WriteLine($"Business Concept error: {ex.Message}");

                await transaction.RollbackAsync();

                // Callers must check for -1, because no exception reaches them.
                return -1;
            }
            finally
            {
                // This runs after a commit or a rollback, and after the return value has been
                // chosen, so the connection is left closed in both cases.
                if (connection.State == System.Data.ConnectionState.Open)
                    await connection.CloseAsync();
            }
        }
        
        private static async Task<long> InsertBusinessConceptAsync(DbConnection connection, DbTransaction transaction,
                                                                   BusinessConcept concept)
        {
            // Each insert helper follows the same pattern: create a command on the shared
            // connection, enlist it in the transaction, bind the parameters and execute.
            await using DbCommand command = connection.CreateCommand();

            // Without this assignment the command would not run as part of the save transaction.
            command.Transaction = transaction;

            // The identifiers are double-quoted because PostgreSQL folds unquoted names to
            // lowercase. CreatedUtc is taken from the server clock through now(), and RETURNING
            // hands back the generated key.
            command.CommandText = @"INSERT INTO public.""BusinessConcept""
(
    ""Name"",
    ""Description"",
    ""Examples"",
    ""IsActive"",
    ""CreatedUtc""
)
VALUES
(
    @Name,
    @Description,
    @Examples,
    @IsActive,
    now()
)
RETURNING ""BusinessConceptId"";";

            command.Parameters.Add(new NpgsqlParameter("@Name", concept.Name));
            // Null description and examples are stored as empty strings, not as NULL.
            command.Parameters.Add(new NpgsqlParameter("@Description", concept.Description ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@Examples", concept.Examples ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@IsActive", concept.IsActive));

            // ExecuteScalarAsync yields the first column of the first row, which here is the
            // RETURNING value. Convert.ToInt64 accepts it whether the column comes back as int or
            // bigint.
            object result = await command.ExecuteScalarAsync();

            return Convert.ToInt64(result);
        }

        private static async Task InsertBusinessConceptSourceAsync(DbConnection connection, DbTransaction transaction,
                                                                   BusinessConceptSource source)
        {
            await using DbCommand command = connection.CreateCommand();

            command.Transaction = transaction;

            command.CommandText = @"INSERT INTO public.""BusinessConceptSource""
(
    ""BusinessConceptId"",
    ""ConnectionProfileId"",
    ""Role"",
    ""Alias"",
    ""DatabaseType"",
    ""CreatedUtc""
)
VALUES
(
    @BusinessConceptId,
    @ConnectionProfileId,
    @Role,
    @Alias,
    @DatabaseType,
    now()
);";

            // The concept key is the one written onto the source by the save loop. No key is
            // returned for source rows.
            command.Parameters.Add(new NpgsqlParameter("@BusinessConceptId", source.BusinessConceptId));
            command.Parameters.Add(new NpgsqlParameter("@ConnectionProfileId", source.ConnectionProfileId));
            command.Parameters.Add(new NpgsqlParameter("@Role", source.Role ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@Alias", source.Alias ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@DatabaseType", source.DatabaseType ?? ""));

            await command.ExecuteNonQueryAsync();
        }

        private static async Task<long> InsertBusinessConceptFieldAsync(DbConnection connection, DbTransaction transaction,
                                                                        BusinessConceptField field)
        {
            await using DbCommand command = connection.CreateCommand();

            command.Transaction = transaction;

            command.CommandText = @"INSERT INTO public.""BusinessConceptField""
(
    ""BusinessConceptId"",
    ""ConnectionProfileId"",
    ""ConceptField"",
    ""SchemaName"",
    ""TableName"",
    ""ColumnName"",
    ""Description"",
    ""DataType"",
    ""SemanticType"",
    ""IsPrimaryKeyLike"",
    ""IsDefaultDisplay"",
    ""IsFilterable"",
    ""IsMeasure"",
    ""CreatedUtc""
)
VALUES
(
    @BusinessConceptId,
    @ConnectionProfileId,
    @ConceptField,
    @SchemaName,
    @TableName,
    @ColumnName,
    @Description,
    @DataType,
    @SemanticType,
    @IsPrimaryKeyLike,
    @IsDefaultDisplay,
    @IsFilterable,
    @IsMeasure,
    now()
)
RETURNING ""BusinessConceptFieldId"";";

            command.Parameters.Add(new NpgsqlParameter("@BusinessConceptId", field.BusinessConceptId));
            command.Parameters.Add(new NpgsqlParameter("@ConnectionProfileId", field.ConnectionProfileId));
            command.Parameters.Add(new NpgsqlParameter("@ConceptField", field.ConceptField ?? ""));
            // A null schema falls back to "dbo", while the other null text values become empty
            // strings.
            command.Parameters.Add(new NpgsqlParameter("@SchemaName", field.SchemaName ?? "dbo"));
            command.Parameters.Add(new NpgsqlParameter("@TableName", field.TableName ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@ColumnName", field.ColumnName ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@Description", field.Description ?? ""));
            // The cast to object? lets ?? mix a string with DBNull. This way a null DataType or
            // SemanticType is stored as SQL NULL, not as an empty string.
            command.Parameters.Add(new NpgsqlParameter("@DataType", (object?)field.DataType ?? DBNull.Value));
            command.Parameters.Add(new NpgsqlParameter("@SemanticType", (object?)field.SemanticType ?? DBNull.Value));
            command.Parameters.Add(new NpgsqlParameter("@IsPrimaryKeyLike", field.IsPrimaryKeyLike));
            command.Parameters.Add(new NpgsqlParameter("@IsDefaultDisplay", field.IsDefaultDisplay));
            command.Parameters.Add(new NpgsqlParameter("@IsFilterable", field.IsFilterable));
            command.Parameters.Add(new NpgsqlParameter("@IsMeasure", field.IsMeasure));

            // The returned BusinessConceptFieldId is what the save loop writes onto this field's
            // aliases.
            object result = await command.ExecuteScalarAsync();

            return Convert.ToInt64(result);
        }

        private static async Task InsertBusinessConceptFieldAliasAsync(DbConnection connection, DbTransaction transaction,
                                                                       BusinessConceptFieldAlias alias)
        {
            await using DbCommand command = connection.CreateCommand();

            command.Transaction = transaction;

            command.CommandText = @"INSERT INTO public.""BusinessConceptFieldAlias""
(
    ""BusinessConceptFieldId"",
    ""Alias"",
    ""CreatedUtc""
)
VALUES
(
    @BusinessConceptFieldId,
    @Alias,
    now()
);";

            // The field key comes from the save loop, which set it from the field insert just
            // before.
            command.Parameters.Add(new NpgsqlParameter("@BusinessConceptFieldId", alias.BusinessConceptFieldId));
            command.Parameters.Add(new NpgsqlParameter("@Alias", alias.Alias ?? ""));

            await command.ExecuteNonQueryAsync();
        }

        private static async Task InsertBusinessConceptJoinAsync(DbConnection connection, DbTransaction transaction,
                                                                 BusinessConceptJoin join)
        {
            await using DbCommand command = connection.CreateCommand();

            command.Transaction = transaction;

            command.CommandText = @"INSERT INTO public.""BusinessConceptJoin""
(
    ""BusinessConceptId"",
    ""LeftConnectionProfileId"",
    ""LeftSchemaName"",
    ""LeftTable"",
    ""LeftColumn"",
    ""RightConnectionProfileId"",
    ""RightSchemaName"",
    ""RightTable"",
    ""RightColumn"",
    ""JoinType"",
    ""RelationshipName"",
    ""RelationshipType"",
    ""CreatedUtc""
)
VALUES
(
    @BusinessConceptId,
    @LeftConnectionProfileId,
    @LeftSchemaName,
    @LeftTable,
    @LeftColumn,
    @RightConnectionProfileId,
    @RightSchemaName,
    @RightTable,
    @RightColumn,
    @JoinType,
    @RelationshipName,
    @RelationshipType,
    now()
);";

            command.Parameters.Add(new NpgsqlParameter("@BusinessConceptId", join.BusinessConceptId));
            command.Parameters.Add(new NpgsqlParameter("@LeftConnectionProfileId", join.LeftConnectionProfileId));
            // Both schema names default to "dbo" when null, matching the field rows.
            command.Parameters.Add(new NpgsqlParameter("@LeftSchemaName", join.LeftSchemaName ?? "dbo"));
            command.Parameters.Add(new NpgsqlParameter("@LeftTable", join.LeftTable ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@LeftColumn", join.LeftColumn ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@RightConnectionProfileId", join.RightConnectionProfileId));
            command.Parameters.Add(new NpgsqlParameter("@RightSchemaName", join.RightSchemaName ?? "dbo"));
            command.Parameters.Add(new NpgsqlParameter("@RightTable", join.RightTable ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@RightColumn", join.RightColumn ?? ""));
            // A null join type is stored as "inner", and a null relationship type below as
            // "lookup".
            command.Parameters.Add(new NpgsqlParameter("@JoinType", join.JoinType ?? "inner"));
            command.Parameters.Add(new NpgsqlParameter("@RelationshipName", join.RelationshipName ?? ""));
            command.Parameters.Add(new NpgsqlParameter("@RelationshipType", join.RelationshipType ?? "lookup"));

            await command.ExecuteNonQueryAsync();
        }
    }
}
