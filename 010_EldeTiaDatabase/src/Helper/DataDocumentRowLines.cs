using System;
using System.Collections.Generic;
using System.Linq;
using EldeTia.Database.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// Locates the row lines of a data document's serialized text, so that a caller can index its notes by row.
/// </summary>
public static class DataDocumentRowLines {

    /// <summary>
    /// Matched by ordinal prefix on the trimmed line, so only this exact spacing after the colon
    /// counts as a table's opening line.
    /// </summary>
    private const string RowsOpen = "\"rows\": [";

    /// <summary>
    /// Maps each row line of <paramref name="serialized"/> to its table's id and the row's position in that table. Each
    /// row is taken to stand on a line of its own, following its table's <c>"rows": [</c> line.
    /// </summary>
    /// <returns>1-based line numbers, each with the row's table id and its position in the table.</returns>
    /// <exception cref="InvalidOperationException">The text's row lists do not match the document's tables.</exception>
    public static IReadOnlyDictionary<int, (int TableId, int RowIndex)> Map(DataDocument document, string serialized) {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(serialized);

        // Tables without rows are left out, so the cursor pairs each opening line only with a
        // table that actually lists rows.
        List<DataDocumentTable> tables = document.Tables.Where(t => t.Rows.Count > 0).ToList();
        // Splitting on '\n' alone leaves a '\r' on CRLF text, which the Trim below removes before
        // matching.
        string[] lines = serialized.Split('\n');
        Dictionary<int, (int, int)> map = new();
        int cursor = 0;

        for (int line = 0; line < lines.Length; line++) {
            string candidate = lines[line].Trim();

            //  A table's opening line is "rows": [ followed by its first row; a table with none writes "rows": [] instead,
            //  and gets no lines at all.
            if (!candidate.StartsWith(RowsOpen, StringComparison.Ordinal) || candidate.StartsWith("\"rows\": []", StringComparison.Ordinal)) {
                continue;
            }

            // More opening lines than tables with rows means the text belongs to another document.
            if (cursor >= tables.Count) {
                throw NotItsText(document);
            }

            DataDocumentTable table = tables[cursor++];

            for (int row = 0; row < table.Rows.Count; row++) {
                map[line + 2 + row] = (table.Id, row);
            }

            // Skips past the rows, so a row whose text begins like an opening line is never taken
            // for a new table.
            line += table.Rows.Count;
        }

        // Fewer opening lines than tables with rows is just as much a mismatch.
        if (cursor != tables.Count) {
            throw NotItsText(document);
        }
        return map;
    }

    private static InvalidOperationException NotItsText(DataDocument document) =>
        new($"The text is not the serialized form of '{document.Category}/{document.Name}': its row lists do not match the document's tables");
}
