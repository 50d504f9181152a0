/*
 * Sets display names for three connection rows by ConnectionId. The conn_009 update depends on
 * MigrationVersion7 having inserted that row; before that, the update matches nothing. For
 * example, conn_009 goes from 'Your FireBird Database' to 'Your Firebird Database', changing only
 * letter case. Down is empty, so the old names are not restored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
#nullable disable
namespace DatabaseChat.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("_202600008_MigrationVersion8")]
    public class MigrationVersion8 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"update public.""DatabaseConnectionMaster"" set ""DisplayName"" = 'Your SQL Server Database' where ""ConnectionId"" = 'conn_001'");
            migrationBuilder.Sql(@"update public.""DatabaseConnectionMaster"" set ""DisplayName"" = 'Your PostgreSQL Database' where ""ConnectionId"" = 'conn_004'");
            migrationBuilder.Sql(@"update public.""DatabaseConnectionMaster"" set ""DisplayName"" = 'Your Firebird Database' where ""ConnectionId"" = 'conn_009'");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
