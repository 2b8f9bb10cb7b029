using System.Security.Cryptography;
using System.Text;
using EldeTia.Templates.Database;

namespace EldeTia.Database.Cache;

/// <summary>
/// Represents cached information about a database table schema.
/// </summary>
public class TableSchemaInfo
{
    /// <summary>
    /// Gets or sets the database identifier (data source|database name).
    /// Used for DB-level caching to differentiate tables across different databases.
    /// </summary>
    public string DatabaseIdentifier { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the database schema name (optional, for SQL Server schema support).
    /// </summary>
    public string? Schema { get; set; }

    /// <summary>
    /// Gets or sets the table name.
    /// </summary>
    public string TableName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the full table definition including columns.
    /// </summary>
    public required DatabaseTable Table { get; set; }

    /// <summary>
    /// Gets or sets the schema hash for change detection.
    /// </summary>
    public string SchemaHash { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets when the schema was cached.
    /// </summary>
    public DateTime CachedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets when the schema was last validated.
    /// </summary>
    public DateTime LastValidated { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Calculates a hash from column definitions for change detection.
    /// </summary>
    public static string CalculateSchemaHash(DatabaseTable? table)
    {
        // A null table hashes to an empty string, the same as the default SchemaHash, so the two
        // compare equal.
        if (table is null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        // The table name is part of the hash but the schema and database are not. The same columns
        // under a different schema give the same hash.
        sb.Append(table.TableName ?? string.Empty);
        sb.Append('|');

        if (table.Columns != null)
        {
            // Columns are sorted by name so that a change in column order alone does not change
            // the hash.
            foreach (var col in table.Columns.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList())
            {
                sb.Append(col.Name ?? string.Empty);
                sb.Append(':');
                sb.Append(col.DataType ?? string.Empty);
                sb.Append(':');
                // The fields are joined with ':' and '|', so a name or type containing those
                // characters could produce the same text as a different layout.
                sb.Append(col.Length);
                sb.Append(':');
                sb.Append(col.Precision);
                sb.Append(':');
                sb.Append(col.Scale);
                sb.Append(':');
                sb.Append(col.PrimaryKey);
                sb.Append('|');
            }
        }

        // SHA-256 of the UTF-8 text, as 64 upper-case hex characters. Any change to this text
        // format changes every hash.
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(hashBytes);
    }

    /// <summary>
    /// Creates a new schema info instance.
    /// </summary>
    public static TableSchemaInfo Create(string tableName, DatabaseTable table)
    {
        // Entries built this way have an empty DatabaseIdentifier, so they never match a
        // connection in the per-database filters.
        return Create(string.Empty, null, tableName, table);
    }

    /// <summary>
    /// Creates a new schema info instance with schema.
    /// </summary>
    public static TableSchemaInfo Create(string? schema, string tableName, DatabaseTable table)
    {
        return Create(string.Empty, schema, tableName, table);
    }

    /// <summary>
    /// Creates a new schema info instance with database identifier and schema.
    /// </summary>
    public static TableSchemaInfo Create(string databaseIdentifier, string? schema, string tableName, DatabaseTable table)
    {
        return new TableSchemaInfo
        {
            DatabaseIdentifier = databaseIdentifier ?? string.Empty,
            Schema = schema,
            TableName = tableName,
            Table = table,
            SchemaHash = CalculateSchemaHash(table),
            CachedAt = DateTime.UtcNow,
            LastValidated = DateTime.UtcNow
        };
    }
}
