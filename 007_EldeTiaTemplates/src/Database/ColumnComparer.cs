using System.Collections.Generic;

namespace EldeTia.Templates.Database
{
    /// <summary>
    /// Orders column definitions as <see cref="DatabaseColumnComparer"/> orders database columns:
    /// primary keys first, then by name.
    /// </summary>
    public class ColumnComparer : IComparer<ColumnDefinition>
    {
        public int Compare(ColumnDefinition? x, ColumnDefinition? y)
        {
            if (x == null || y == null)
            {
                return x == y ? 0 : x == null ? -1 : 1;
            }
            if (x.PrimaryKey != y.PrimaryKey)
            {
                return x.PrimaryKey ? -1 : 1;
            }
            return string.Compare(x.Name, y.Name, System.StringComparison.InvariantCulture);
        }
    }
}
