/*
 * Adds two notification columns to AspNetUsers through MigrationBuilder.AddColumn rather than raw
 * SQL, and Down drops both again, so this step can be rolled back. The ID shares its number with
 * MigrationVersion5 but sorts after it, because the names compare '6' after '5'.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
#nullable disable
namespace DatabaseChat.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("_202600005_MigrationVersion6")]
    public class MigrationVersion6 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so existing users need a value, and the default false is
            // written into every current row.
            migrationBuilder.AddColumn<bool>(
                name: "RegistrationNotificationSent",
                table: "AspNetUsers",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "RegistrationNotificationSentUtc",
                table: "AspNetUsers",
                type: "timestamp with time zone",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "RegistrationNotificationSent",
                table: "AspNetUsers");

            migrationBuilder.DropColumn(
                name: "RegistrationNotificationSentUtc",
                table: "AspNetUsers");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
