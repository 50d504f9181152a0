/*
 * Adds an Include that takes navigation names as separate parts and applies them as one dotted
 * path, but only to EF Core queries.
 */
using Microsoft.EntityFrameworkCore;

namespace DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Tools
{
    public static class DbSetExtensions
    {
        public static IQueryable<TEntity> IncludePaths<TEntity>(this IQueryable<TEntity> source, params string[] navigationPaths)
            where TEntity : class
        {
            // Queries from any other provider come back unchanged.
            if (source.Provider is not Microsoft.EntityFrameworkCore.Query.Internal.EntityQueryProvider)
                return source;

            // Parts "Orders" and "Lines" become "Orders.Lines", which is one chained include path.
            var path = string.Join(".", navigationPaths);
            return source.Include(path);
        }
    }
}
