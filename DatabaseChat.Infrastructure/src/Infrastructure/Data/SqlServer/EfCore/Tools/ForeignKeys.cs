/*
 * Exposes one static, settable string list that is shared process-wide; instances carry no state.
 */
namespace DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Tools
{
    public class ForeignKeys
    {
        public ForeignKeys() { }
        public static List<string> FKsCascadeDelete { get; set; } = new();
    }
}
