/*
 * Adds five nullable columns to AspNetUserHistory and indexes AgentRunId. The columns are added in
 * one ALTER TABLE statement, each with IF NOT EXISTS, so columns that already exist are skipped
 * and existing rows get NULL in the new ones. Down is empty, so rollback keeps the columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
#nullable disable
namespace DatabaseChat.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("_202600011_MigrationVersion11")]
    public class MigrationVersion11 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"ALTER TABLE public.""AspNetUserHistory""
    ADD COLUMN IF NOT EXISTS ""AgentRunId"" UUID NULL,
    ADD COLUMN IF NOT EXISTS ""PipelineMode"" VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS ""AgentQueryCount"" INTEGER NULL,
    ADD COLUMN IF NOT EXISTS ""PrimaryQueryId"" UUID NULL,
    ADD COLUMN IF NOT EXISTS ""AgentTerminationReason"" VARCHAR(50) NULL;");

            // Lets history rows be looked up by AgentRunId; rows where it is NULL are indexed too.
            migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ix_aspnetuserhistory_agentrunid
ON public.""AspNetUserHistory"" (""AgentRunId"");");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Additive migration — no rollback required by convention
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
