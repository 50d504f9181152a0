/*
 * Holds a database server's name with its connection string, compared by value.
 */
namespace Host.DatabaseChat.Components.Services
{
    public sealed record DatabaseServerConnectionInfo(string Name, string ConnectionString);
}
