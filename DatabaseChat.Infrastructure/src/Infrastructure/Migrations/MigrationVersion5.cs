/*
 * Deactivates 23 rows of DatabaseConnectionMaster by Id, one UPDATE per row. Checked one by one,
 * the Ids are each value from 9 through 31 exactly once, listed out of order, so the effect equals
 * setting Active to false where Id is between 9 and 31. Rows outside that range are untouched, and
 * an Id with no row updates nothing without error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
#nullable disable
namespace DatabaseChat.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("_202600005_MigrationVersion5")]
    public class MigrationVersion5 : Migration
    {
        /// <summary>
        /// Each statement touches a distinct row, so their order does not matter. Sql is called
        /// without suppressTransaction, so these updates run inside the migration's transaction
        /// where the provider uses one, and a failure then leaves none of them applied.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Worked case: if the row with Id 16 is already inactive, this still succeeds and
            // leaves it false, so rerunning the updates gives the same result.
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 16; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 21; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 10; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 27; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 26; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 18; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 15; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 29; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 9; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 30; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 19; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 22; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 25; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 11; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 14; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 23; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 31; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 28; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 13; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 17; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 12; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 24; ");
            migrationBuilder.Sql(@" update public.""DatabaseConnectionMaster"" set ""Active"" = false where ""Id"" = 20; ");
        }

        /// <summary>
        /// Empty, so rolling back does not reactivate the rows; their earlier Active values are not
        /// kept anywhere.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Left empty, so this migration supplies no target model of its own.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
