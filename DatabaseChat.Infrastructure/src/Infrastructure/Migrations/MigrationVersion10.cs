/*
 * Creates the PostgreSQL table AgentComparisonTelemetry keyed by RequestId, then indexes
 * SessionId, Mode and CreatedAt. Each statement uses IF NOT EXISTS, so rerunning Up over existing
 * objects changes nothing, and an existing table keeps its old columns. Down is empty, so rollback
 * leaves the table and indexes in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
#nullable disable
namespace DatabaseChat.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("_202600010_MigrationVersion10")]
    public class MigrationVersion10 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Mode, the two times, DurationMs, Success and CreatedAt are NOT NULL, and a
            // repeated RequestId is rejected by the primary key. CreatedAt's CURRENT_TIMESTAMP
            // default is stored as the session time zone's wall-clock time, because the column has
            // no time zone.
            migrationBuilder.Sql(@"CREATE TABLE IF NOT EXISTS public.""AgentComparisonTelemetry""
(
    ""RequestId"" UUID NOT NULL,
    ""SessionId"" VARCHAR(100),
    ""Email"" VARCHAR(256),
    ""Mode"" VARCHAR(20) NOT NULL,
    ""Question"" TEXT,
    ""StartTime"" TIMESTAMP WITHOUT TIME ZONE NOT NULL,
    ""EndTime"" TIMESTAMP WITHOUT TIME ZONE NOT NULL,
    ""DurationMs"" INTEGER NOT NULL,
    ""Success"" BOOLEAN NOT NULL,
    ""TerminationReason"" TEXT,
    ""SqlGenerated"" TEXT,
    ""ValidationSuccess"" BOOLEAN,
    ""ExecutionDurationMs"" INTEGER,
    ""ResultRowCount"" INTEGER,
    ""ResultTruncated"" BOOLEAN,
    ""ModelCallCount"" INTEGER,
    ""ToolCallCount"" INTEGER,
    ""PromptTokens"" INTEGER,
    ""CompletionTokens"" INTEGER,
    ""ErrorCategory"" TEXT,
    ""CreatedAt"" TIMESTAMP WITHOUT TIME ZONE NOT NULL DEFAULT CURRENT_TIMESTAMP,

    CONSTRAINT ""PK_AgentComparisonTelemetry"" PRIMARY KEY (""RequestId"")
);");

            // Index existence is checked by name only, so an older index with this name is kept as
            // it is.
            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ix_agentcomparisontelemetry_sessionid
ON public.""AgentComparisonTelemetry"" (""SessionId"");");

            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ix_agentcomparisontelemetry_mode
ON public.""AgentComparisonTelemetry"" (""Mode"");");

            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ix_agentcomparisontelemetry_createdat
ON public.""AgentComparisonTelemetry"" (""CreatedAt"");");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Non-destructive migration — no rollback needed
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
