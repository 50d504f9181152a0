using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
#nullable disable
namespace DatabaseChat.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("_202600012_MigrationVersion12")]
    public class MigrationVersion12 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Add column to persist the agent's executed queries as JSON.
            // Additive only — nullable column, no data backfill.
            migrationBuilder.Sql(@"ALTER TABLE public.""AspNetUserHistory""
    ADD COLUMN IF NOT EXISTS ""AgentExecutedQueriesJson"" TEXT NULL;");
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
