/*
 * Orders database columns with primary-key columns first, nulls ahead of everything, and ties
 * settled by an invariant-culture comparison of names.
 */
using System.Collections.Generic;

namespace EldeTia.Templates.Database
{
    /// <summary>
    /// Primary key / Column comparer. Orders by primary key first.
    /// </summary>
    public class DatabaseColumnComparer : IComparer<DatabaseColumn>
    {
        public int Compare(DatabaseColumn? x, DatabaseColumn? y)
        {
            if (x == null && y == null)
            {
                return 0;
            }
            // A lone null sorts before any column; two nulls count as equal.
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }
            if (x.PrimaryKey && !y.PrimaryKey)
            {
                return -1;
            }
            if (!x.PrimaryKey && y.PrimaryKey)
            {
                return 1;
            }
            // Both or neither are keys here, so names decide, e.g. key columns "Id" and "Name"
            // give "Id" first.
            return string.Compare(x.Name, y.Name, System.StringComparison.InvariantCulture);
        }
    }
}
