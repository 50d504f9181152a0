/*
 * Lists four SQL dialects: SQL Server, Oracle, PostgreSQL and MySQL.
 */
namespace DatabaseChat.DataContracts.Models.NaturalLanguage;

public enum SqlDialect
{
    SqlServer,
    Oracle,
    Postgresql,
    MySql
}
