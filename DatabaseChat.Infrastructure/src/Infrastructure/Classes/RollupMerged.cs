/*
 * Collapses connection rows that differ only in role into one row per connection, and collects
 * their distinct roles into a list. One overload works on full grid rows and the other on
 * connection labels. Each groups the rows with LINQ, copies the shared fields from each group's
 * first row and falls back to defaults, such as sqlserver for a null database type.
 */
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Infrastructure.Classes
{
    public class RollupMerged
    {
        /// <summary>
        /// Rows merge only when all nine key fields match. For example, two rows that are equal
        /// except that one has Role Admin and the other a null Role become one row with Roles Admin
        /// and an empty string.
        /// </summary>
        public static List<MergedConnectionGridRow> Merge(
            List<ConnectionGridRow> rows)
        {
            // A null role is stored as an empty string, so it still appears as one entry in Roles.
            // First pass: true merge by shared row identity.
            List<MergedConnectionGridRow> mergedRows = rows
                .GroupBy(r => new
                {
                    r.Id,
                    r.ConnectionId,
                    r.IsSelected,
                    r.Name,
                    r.ConnectionString,
                    r.HasExistingConnectionString,
                    r.Status,
                    r.DatabaseType,
                    r.AliasName
                })
                .Select(g => new MergedConnectionGridRow
                {
                    Id = g.FirstOrDefault()?.Id ?? 0,
                    ConnectionId = g.FirstOrDefault()?.ConnectionId,
                    IsSelected = g.FirstOrDefault()?.IsSelected ?? false,
                    Name = g.FirstOrDefault()?.Name ?? string.Empty,
                    ConnectionString = g.FirstOrDefault()?.ConnectionString ?? string.Empty,
                    HasExistingConnectionString = g.FirstOrDefault()?.HasExistingConnectionString ?? false,
                    Status = g.FirstOrDefault()?.Status ?? string.Empty,
                    DatabaseType = g.FirstOrDefault()?.DatabaseType ?? "sqlserver",
                    AliasName = g.FirstOrDefault()?.AliasName ?? string.Empty,
                    Roles = g.Select(x => x.Role ?? string.Empty).Distinct().ToList()
                })
                .ToList();

            // Safety pass: if anything couldn't merge, keep it as-is.
            if (mergedRows.Count < rows.Count)
            {
                var leftovers = rows
                    .Where(x => !mergedRows.Any(y => y.Id == x.Id))
                    .ToList();

                mergedRows.AddRange(leftovers);
            }
            // Groups keep the order in which their first row appears in the input.
            return mergedRows;
        }

        /// <summary>
        /// Name, Status and HasExistingConnectionString are not set here, so they keep the defaults
        /// of MergedConnectionGridRow.
        /// </summary>
        public static List<MergedConnectionGridRow> Merge(
            List<ConnectionLabel> rows)
        {
            // A null list is treated as empty, so the method returns an empty list instead of
            // GroupBy throwing.
            rows ??= new List<ConnectionLabel>();

            // IsSelected is not part of the key, so rows that differ only in it still merge and
            // the first row's value wins.
            List<MergedConnectionGridRow> mergedRows = rows
                .GroupBy(r => new
                {
                    r.Id,
                    r.ConnectionId,
                    r.Alias,
                    r.ConnectionString,
                    r.DatabaseType
                })
                .Select(g => new MergedConnectionGridRow
                {
                    Id = g.FirstOrDefault()?.Id ?? 0,
                    ConnectionId = g.FirstOrDefault()?.ConnectionId,
                    ConnectionString = g.FirstOrDefault()?.ConnectionString ?? string.Empty,
                    DatabaseType = g.FirstOrDefault()?.DatabaseType ?? "sqlserver",
                    AliasName = g.FirstOrDefault()?.Alias ?? string.Empty,
                    IsSelected = g.FirstOrDefault()?.IsSelected ?? false,
                    Roles = g.Select(x => x.Role ?? string.Empty).Distinct().ToList()
                })
                .ToList();

            return mergedRows;

        }
    }
}
