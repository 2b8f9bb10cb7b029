using System.Data;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;

namespace EldeTia.Database.Helper
{
    /// <summary>
    /// Reads a component's rows out of its document, without any SQL Server, for hashing.
    /// </summary>
    public sealed class ChecksumDocumentRows
    {
        private readonly DocumentRowDataSource _source;

        public ChecksumDocumentRows(DataDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);

            // Only a component's own document has a checksum, so a document with any other
            // operation is rejected here rather than read.
            if (document.Operation != DataDocumentOperation.Sync)
            {
                throw new ArgumentException(
                    $"'{document.Category}/{document.Name}' is not a component's own document, so it has no checksum",
                    nameof(document));
            }

            Document = document;
            _source = new DocumentRowDataSource(document);

            // Without a file name the component takes the script-form name, even for a JSON
            // document: "Item" gives "Item.sql". Variables are copied, so the component does not
            // share the document's dictionary.
            Component = new SqlComponent(document.Category!, document.Name)
            {
                FileName = document.FileName ?? document.Name + ".sql",
                Variables = new Dictionary<string, string>(document.Variables),
            };
        }

        public DataDocument Document { get; }

        /// <summary>
        /// The component the document describes, with its file name and variables.
        /// </summary>
        public SqlComponent Component { get; }

        /// <summary>
        /// The component's rows, in the columns the checksum covers.
        /// </summary>
        public IReadOnlyList<object?[]> Rows(TableDefinition tableDef, IReadOnlyList<ChecksumColumn> columns)
        {
            ArgumentNullException.ThrowIfNull(tableDef);
            ArgumentNullException.ThrowIfNull(columns);

            DataTable data = _source.GetTableData(tableDef, Component, excludeData: false);

            // With no rows the column check below is skipped, so a table lacking a checksummed
            // column raises no error.
            if (data.Rows.Count == 0)
                return Array.Empty<object?[]>();

            // Each column's ordinal, read once per table
            var ordinals = new int[columns.Count];

            for (int i = 0; i < columns.Count; i++)
            {
                ordinals[i] = data.Columns.IndexOf(columns[i].Name);

                // A missing column means the checksum no longer covers what the table holds
                if (ordinals[i] < 0)
                {
                    throw new InvalidOperationException(
                        $"The document's {tableDef.Name} rows have no {columns[i].Name} column, which the checksum covers; extract the component again");
                }
            }

            var rows = new List<object?[]>(data.Rows.Count);

            foreach (DataRow source in data.Rows)
            {
                var row = new object?[columns.Count];

                for (int i = 0; i < columns.Count; i++)
                {
                    var value = source[ordinals[i]];
                    // DBNull becomes null, so hashing sees one representation of a missing value.
                    // Each row's values follow the order of columns.
                    row[i] = value is DBNull ? null : value;
                }

                rows.Add(row);
            }

            return rows;
        }
    }
}
