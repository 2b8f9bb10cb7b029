using System;
using System.Collections.Generic;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// Trims a lookup's table to the columns the lookup relies on – its return column, its criteria's columns and its value
/// filters' columns – in the table's own order.
/// </summary>
public static class LookupSchemaCapture {
    /// <param name="lookup">The processed lookup.</param>
    /// <param name="table">The schema it was resolved against, left unchanged.</param>
    public static DatabaseTable Trim(Lookup lookup, DatabaseTable table) {
        ArgumentNullException.ThrowIfNull(lookup);
        ArgumentNullException.ThrowIfNull(table);

        // Names are compared case-insensitively, so a column spelled in another case still
        // matches, and repeated names count once.
        HashSet<string> relied = new(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrEmpty(lookup.Column)) {
            relied.Add(lookup.Column);
        }
        foreach (Criteria criteria in lookup.Criterias) {
            if (!string.IsNullOrEmpty(criteria.Column)) {
                relied.Add(criteria.Column);
            }
        }

        //  Only value filters name a column.
        foreach (Filter filter in lookup.Filters) {
            if (filter is FilterValue fv && !string.IsNullOrEmpty(fv.Column)) {
                relied.Add(fv.Column);
            }
        }

        // Only the name and schema are carried over from the source table.
        DatabaseTable captured = new() { TableName = table.TableName, Schema = table.Schema };

        // Walking the table's columns, not the set, keeps the table's order and silently drops
        // relied-on names the table lacks.
        foreach (DatabaseColumn column in table.Columns) {
            if (relied.Contains(column.Name)) {
                captured.Columns.Add(column);
            }
        }

        return captured;
    }
}
