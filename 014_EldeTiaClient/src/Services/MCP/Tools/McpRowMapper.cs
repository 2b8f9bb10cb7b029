using System.Data;

namespace EldeTia.Client.Services.MCP.Tools;

/// <summary>
/// Turns a result table into column-name/value rows for an MCP answer, stopping at maxRows rows or
/// when the characters of keys and values would pass maxResultChars; DBNull becomes null.
/// </summary>
internal static class McpRowMapper
{
    public static (List<Dictionary<string, object?>> Rows, bool Truncated) Map(DataTable table, int maxRows, int maxResultChars)
    {
        var rows = new List<Dictionary<string, object?>>();
        int chars = 0;
        foreach (DataRow dataRow in table.Rows)
        {
            if (maxRows > 0 && rows.Count >= maxRows)
                return (rows, true);
            var row = new Dictionary<string, object?>();
            foreach (DataColumn column in table.Columns)
            {
                object? value = dataRow[column] is DBNull ? null : dataRow[column];
                row[column.ColumnName] = value;
                chars += column.ColumnName.Length + (value?.ToString()?.Length ?? 0);
            }
            if (maxResultChars > 0 && chars > maxResultChars)
                return (rows, true);
            rows.Add(row);
        }
        return (rows, false);
    }
}
