/*
 * Corrects two rows of DatabaseConnectionMaster by ConnectionId: conn_004 gets Alias and
 * DatabaseType 'postgresql', and conn_003 is set Active. A ConnectionId with no matching row
 * updates nothing and raises no error. Down is empty, so rollback keeps the new values rather than
 * restoring the old ones.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
#nullable disable
namespace DatabaseChat.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("_202600004_MigrationVersion4")]
    public class MigrationVersion4 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"update public.""DatabaseConnectionMaster"" 
set ""Alias"" = 'postgresql',
""DatabaseType"" = 'postgresql' 
where ""ConnectionId"" = 'conn_004';");
            migrationBuilder.Sql(@"update public.""DatabaseConnectionMaster"" set ""Active"" = true 
where ""ConnectionId"" = 'conn_003';");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
