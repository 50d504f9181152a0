/*
 * Registers a SQLite connection as row conn_010 in DatabaseConnectionMaster with the same settings
 * as the Firebird row: active, ReadOnly false, MaxRows 500, CommandTimeoutSeconds 30 and
 * AllowedSchemas 'dbo'. Its DataSource is a literal filesystem path, so the database must be
 * reachable at that path wherever the connection is opened. Down is empty, so rollback leaves the
 * row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
#nullable disable
namespace DatabaseChat.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("_202600009_MigrationVersion9")]
    public class MigrationVersion9 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"INSERT INTO public.""DatabaseConnectionMaster"" (
    ""ConnectionId"", ""Alias"", ""DisplayName"", ""DatabaseType"", 
    ""ConnectionString"",
    ""AllowedSchemas"", ""ReadOnly"", ""MaxRows"", ""CommandTimeoutSeconds"", ""Active""
)
VALUES
    ('conn_010','sqlite','Your SQlite Database','sqlite',
    'DataSource=/var/lib/docker/volumes/6a85a31d2fc024ac09932cd3e06ee3650dcdb2fdb04792ecd201b3343bd2d033/_data',
    'dbo',false,500,30,true)");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
