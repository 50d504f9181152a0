/*
 * Registers a Firebird connection as row conn_009 in DatabaseConnectionMaster: active, ReadOnly
 * false, MaxRows 500, CommandTimeoutSeconds 30 and AllowedSchemas 'dbo'. The connection string is
 * stored as literal text in the row. Columns not listed, such as Id, take their column defaults.
 * Down is empty, so rollback leaves the row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
#nullable disable
namespace DatabaseChat.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("_202600006_MigrationVersion7")]
    public class MigrationVersion7 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"INSERT INTO public.""DatabaseConnectionMaster"" (
    ""ConnectionId"", ""Alias"", ""DisplayName"", ""DatabaseType"", 
    ""ConnectionString"",
    ""AllowedSchemas"", ""ReadOnly"", ""MaxRows"", ""CommandTimeoutSeconds"", ""Active""
)
VALUES
    ('conn_009','firebird','Your FireBird Database','firebird',
    'DataSource=192.168.1.35;Port=3050;Database=DatabaseTesting.fdb;User=dbchat;Password=YourStrongPassword123!;Charset=UTF8;ServerType=0',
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
