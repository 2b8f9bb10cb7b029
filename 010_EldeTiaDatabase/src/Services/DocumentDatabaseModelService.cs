/*
 * Builds a case-insensitive, in-memory map of table schemas once, at construction, from a data
 * document, then answers every lookup from that map without using the connection. Component tables
 * are added first. Lookup schemas only fill names that are still free, so a component table wins
 * on a name clash. Because nothing is ever reloaded, the cache and validation members do nothing
 * or return empty results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Database.Cache;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Templates.Database;

namespace EldeTia.Database.Services;

/// <summary>
/// Document-backed implementation of the database model service. Component tables
/// and embedded lookup schemas are read immediately from a standalone document;
/// no <see cref="IDbConnection"/> is required.
/// </summary>
public sealed class DocumentDatabaseModelService : IDatabaseModelService
{
    /// <summary>
    /// Keys use ordinal ignore-case comparison, so "Orders" and "ORDERS" resolve to the same entry.
    /// </summary>
    private readonly Dictionary<string, DatabaseTable> _tables;

    public DocumentDatabaseModelService(DataDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        _tables = new Dictionary<string, DatabaseTable>(StringComparer.OrdinalIgnoreCase);

        foreach (var table in document.Tables)
        {
            // Indexer assignment means a duplicate name in the document's tables overwrites the
            // earlier one instead of throwing.
            _tables[table.Name] = BuildComponentTable(table);
        }

        foreach (var lookup in document.LookupSchemas ?? new List<DataDocumentSchemaTable>())
        {
            // Skipping existing names keeps the component table when a lookup schema has the same
            // name.
            if (!_tables.ContainsKey(lookup.Name))
            {
                _tables[lookup.Name] = BuildLookupTable(lookup);
            }
        }
    }

    public DatabaseTable? LoadDatabaseTable(IDbConnection conn, string templateId, string schema,
        string tableName, bool refresh = false)
    {
        // The template id and refresh flag have no effect here, because the schemas are fixed
        // after construction.
        return LoadDatabaseTable(conn, schema, tableName);
    }

    public DatabaseTable? LoadDatabaseTable(IDbConnection conn, string templateId, string tableName,
        bool refresh = false)
    {
        // The schema is passed as null, but the lookup matches by table name alone.
        return LoadDatabaseTable(conn, null, tableName);
    }

    public DatabaseTable? LoadDatabaseTable(IDbConnection conn, string? schema, string tableName)
    {
        if (string.IsNullOrEmpty(tableName))
        {
            return null;
        }

        // The schema argument is ignored. A null or empty name returns null before it reaches the
        // dictionary, which would throw on a null key.
        return _tables.TryGetValue(tableName, out var table) ? table : null;
    }

    public Task<IReadOnlyList<string>> ValidateAndRefreshCachedSchemasAsync(IDbConnection conn,
        string templateId, CancellationToken cancellationToken = default)
    {
        // There are no cached schemas that could go stale, so this always reports no changed
        // tables.
        return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
    }

    public Task<IReadOnlyList<string>> ValidateAllCachedSchemasAsync(IDbConnection conn,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
    }

    public event EventHandler<TableSchemaChangedEventArgs>? SchemaChanged
    {
        // Subscriptions are discarded, since no schema change can ever be raised.
        add { }
        remove { }
    }

    public void ClearCache()
    {
    }

    public void ClearCache(string templateId)
    {
    }

    public void ClearCache(IDbConnection conn)
    {
    }

    public IReadOnlyList<string> GetCachedTableNames(string templateId)
    {
        // The template id is ignored. This returns a copy of every table name, including lookup
        // tables.
        return _tables.Keys.ToList();
    }

    public IReadOnlyList<string> GetCachedTemplateIds()
    {
        return Array.Empty<string>();
    }

    private static DatabaseTable BuildComponentTable(DataDocumentTable table)
    {
        var databaseTable = new DatabaseTable
        {
            TableName = table.Name,
            Schema = table.Schema ?? string.Empty,
        };

        foreach (var (columnName, logicalType) in table.Columns ?? new Dictionary<string, LogicalColumnType>())
        {
            // Columns without a data type are left out of the table entirely.
            if (logicalType.DataType is null)
            {
                continue;
            }

            databaseTable.Columns.Add(new DatabaseColumn
            {
                Name = columnName,
                DataType = logicalType.DataType,
                Length = logicalType.Length ?? 0,
                Precision = logicalType.Precision ?? 0,
                Scale = logicalType.Scale ?? 0,
                PrimaryKey = logicalType.PrimaryKey,
            });
        }

        // Schema-only columns are appended after the typed columns, with no check for duplicate
        // names.
        foreach (var column in table.SchemaOnlyColumns ?? new List<DataDocumentSchemaColumn>())
        {
            databaseTable.Columns.Add(ToDatabaseColumn(column));
        }

        return databaseTable;
    }

    private static DatabaseTable BuildLookupTable(DataDocumentSchemaTable lookup)
    {
        var table = new DatabaseTable
        {
            TableName = lookup.Name,
            Schema = lookup.Schema ?? string.Empty,
        };

        foreach (var column in lookup.Columns)
        {
            table.Columns.Add(ToDatabaseColumn(column));
        }

        return table;
    }

    private static DatabaseColumn ToDatabaseColumn(DataDocumentSchemaColumn column)
    {
        return new DatabaseColumn
        {
            Name = column.Name,
            DataType = column.DataType,
            Length = column.Length,
            Precision = column.Precision,
            Scale = column.Scale,
            PrimaryKey = column.PrimaryKey,
        };
    }
}
