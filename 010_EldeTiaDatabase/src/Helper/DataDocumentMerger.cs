using System.Linq;
using System.Text.Json.Nodes;
using EldeTia.Common;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// A key that holds different rows on the two sides of a merge.
/// </summary>
/// <param name="Table">The logical table holding the key.</param>
/// <param name="Key">The key, in its read form.</param>
/// <param name="Base">The row at the common ancestor, or null.</param>
/// <param name="Ours">Our row, or null.</param>
/// <param name="Theirs">Their row, or null.</param>
public sealed record DataDocumentMergeConflict(string Table, string Key, JsonObject? Base, JsonObject? Ours, JsonObject? Theirs);

/// <summary>
/// A three-way merge of two documents cut off the same common ancestor: rows and row changes are reconciled by key on the template's identity
/// columns, and the header and each table's columns take the side that moved.
/// </summary>
public static class DataDocumentMerger
{
	/// <summary>
	/// Merges onto the ancestor; a header or table's columns that moved on only one side win, and a row that moved on only one side takes that side's
	/// value, while a row moved differently on each side is reported and keeps our value.
	/// </summary>
	public static (DataDocument Merged, IReadOnlyList<DataDocumentMergeConflict> Conflicts) Merge(DataTemplate template, DataDocument baseDocument,
		DataDocument ours, DataDocument theirs)
	{
		ArgumentNullException.ThrowIfNull(template);
		ArgumentNullException.ThrowIfNull(baseDocument);
		ArgumentNullException.ThrowIfNull(ours);
		ArgumentNullException.ThrowIfNull(theirs);

		// All three documents are stripped the same way before anything is compared, so base, ours
		// and theirs are compared in one form.
		foreach (var document in new[] { baseDocument, ours, theirs })
			UnscriptedColumns.StripUncarried(document, template);

		var header = PickSide(Header(baseDocument), Header(ours), Header(theirs), ours, theirs,
			$"Both sides changed the header of '{ours.Category}/{ours.Name}' (its template, variables or changeset details) differently");
		if (!Enum.TryParse(header.SourceVendor, ignoreCase: true, out DatabaseVendor vendor))
			throw new InvalidOperationException($"'{header.Category}/{header.Name}' does not record the vendor it was captured from");
		var changeset = header.Operation == DataDocumentOperation.Changeset;

		var merged = CopyHeader(header);
		var conflicts = new List<DataDocumentMergeConflict>();

		// Tables present only in the base were removed on both sides and are never visited. Our
		// tables come first, then tables only theirs hold.
		foreach (var id in ours.Tables.Select(table => table.Id).Concat(theirs.Tables.Select(table => table.Id)).Distinct())
		{
			var baseTable = baseDocument.Tables.FirstOrDefault(table => table.Id == id);
			var ourTable = ours.Tables.FirstOrDefault(table => table.Id == id);
			var theirTable = theirs.Tables.FirstOrDefault(table => table.Id == id);
			var anchor = ourTable ?? theirTable ?? throw new InvalidOperationException("A table is on neither side");
			// Column text covers only schema, name and each column's name, kind and data type, in
			// dictionary order; SchemaOnlyColumns count for nothing here and come from whichever
			// side is picked. A missing table reads as empty text.
			var columns = PickSide(ColumnsText(baseTable), ColumnsText(ourTable), ColumnsText(theirTable), ourTable, theirTable,
				$"Both sides changed the columns of table '{anchor.Name}' in '{ours.Category}/{ours.Name}' differently");
			// Null means the side that moved removed the table. A table one side removed while the
			// other left its columns as they were is dropped, whatever rows the other side
			// changed.
			if (columns is null)
				continue;

			// One identity, derived from the picked columns, keys all three sides, so a row's key
			// does not depend on which side it came from.
			var identityColumns = ChangesetRowIdentity.Columns(template, columns, vendor, changeset);
			var mergedTable = new DataDocumentTable {
				Id = columns.Id, Schema = columns.Schema, Name = columns.Name, Columns = columns.Columns, SchemaOnlyColumns = columns.SchemaOnlyColumns,
				XmlSubstitutions = MergeSubstitutions(ourTable?.XmlSubstitutions, theirTable?.XmlSubstitutions)
			};

			if (changeset)
			{
				var merge = MergeEntries(anchor.Name, ChangeEntries(baseTable, identityColumns), ChangeEntries(ourTable, identityColumns),
					ChangeEntries(theirTable, identityColumns), conflicts);
				mergedTable.Changes = merge.Select(entry => ToChange(entry.Value)).ToList();
			}
			else
			{
				var merge = MergeEntries(anchor.Name, RowEntries(baseTable, identityColumns), RowEntries(ourTable, identityColumns),
					RowEntries(theirTable, identityColumns), conflicts);
				// Cloned so the merged rows share no nodes with the input documents.
				mergedTable.Rows.AddRange(merge.Select(entry => (JsonObject)entry.Value.DeepClone()!));
			}

			merged.Tables.Add(mergedTable);
		}

		return (merged, conflicts);
	}

	private static List<Entry> RowEntries(DataDocumentTable? table, IReadOnlyList<string> identity) =>
		(table?.Rows ?? new List<JsonObject>()).Select(row => new Entry(ChangesetRowIdentity.Of(row, identity), row)).ToList();

	private static List<Entry> ChangeEntries(DataDocumentTable? table, IReadOnlyList<string> identity) =>
		(table?.Changes ?? new List<DataDocumentChange>()).Select(change =>
			new Entry(ChangesetRowIdentity.Of(change.After ?? change.Before ?? new JsonObject(), identity),
				new JsonObject { ["before"] = change.Before?.DeepClone(), ["after"] = change.After?.DeepClone() })).ToList();

	private static DataDocumentChange ToChange(JsonObject entry) =>
		new() { Before = entry["before"]?.DeepClone() as JsonObject, After = entry["after"]?.DeepClone() as JsonObject };

	/// <summary>
	/// Reconciles two sides' entries per key against their common base: a key moved on only one side takes that side's value, and a key moved on both
	/// sides the same way takes that value, while a key moved differently on both sides is reported and keeps its 'Ours' value.
	/// </summary>
	private static List<Entry> MergeEntries(string table, List<Entry> baseEntries, List<Entry> ours, List<Entry> theirs, List<DataDocumentMergeConflict> conflicts)
	{
		var baseByKey = Index(baseEntries, table, "base");
		var oursByKey = Index(ours, table, "ours");
		var theirsByKey = Index(theirs, table, "theirs");

		var result = new Dictionary<string, JsonObject?>(StringComparer.Ordinal);
		foreach (var key in oursByKey.Keys.Concat(theirsByKey.Keys).Concat(baseByKey.Keys).Distinct(StringComparer.Ordinal))
		{
			var baseValue = baseByKey.GetValueOrDefault(key);
			var ourValue = oursByKey.GetValueOrDefault(key);
			var theirValue = theirsByKey.GetValueOrDefault(key);
			// A null value means the key is absent on that side, and two nulls compare equal. So a
			// row deleted on one side and left alone on the other stays deleted, while a delete
			// against an edit is a conflict that keeps ours, here the delete.
			if (JsonNode.DeepEquals(ourValue, theirValue) || JsonNode.DeepEquals(theirValue, baseValue))
				result[key] = ourValue;
			else if (JsonNode.DeepEquals(ourValue, baseValue))
				result[key] = theirValue;
			else
			{
				// Any U+001F characters in the key are shown as spaces in the report.
				conflicts.Add(new DataDocumentMergeConflict(table, key.Replace('\u001F', ' '), baseValue, ourValue, theirValue));
				result[key] = ourValue;
			}
		}

		// The result follows our order, with rows the merge removed left out. Rows only theirs
		// hold are then placed after the nearest preceding key of theirs. For ours [A, C] and
		// theirs [A, B, C, D], B goes after A and D after C, giving A, B, C, D.
		var order = new LinkedList<string>(ours.Select(entry => entry.Key).Where(key => result[key] != null));
		var nodes = new Dictionary<string, LinkedListNode<string>>(StringComparer.Ordinal);
		for (var node = order.First; node != null; node = node.Next)
			nodes[node.Value] = node;

		LinkedListNode<string>? lastTheirs = null;
		foreach (var key in theirs.Select(entry => entry.Key))
		{
			if (!nodes.TryGetValue(key, out var node) && result[key] != null)
			{
				// A new row with no earlier key of theirs in the order goes to the front.
				node = lastTheirs == null ? order.AddFirst(key) : order.AddAfter(lastTheirs, key);
				nodes[key] = node;
			}

			// A key of theirs that the merge removed and ours never held does not move the
			// insertion point.
			if (node != null)
				lastTheirs = node;
		}

		return order.Select(key => new Entry(key, result[key] ?? new JsonObject())).ToList();
	}

	/// <summary>
	/// Indexes one side's entries by key, failing on a side that holds the same key twice.
	/// </summary>
	private static Dictionary<string, JsonObject?> Index(List<Entry> entries, string table, string side)
	{
		var index = new Dictionary<string, JsonObject?>(StringComparer.Ordinal);
		foreach (var entry in entries)
		{
			if (!index.TryAdd(entry.Key, entry.Value))
				throw new InvalidOperationException($"The {side} version holds two rows of table '{table}' with the same key: {entry.Key.Replace('\u001F', ' ')}");
		}

		return index;
	}

	/// <summary>
	/// Merges one section on the common base, so that a section one side left unchanged takes the change made on the other side.
	/// </summary>
	/// <param name="baseText">The section's text at the common ancestor.</param>
	/// <param name="ourText">The section's text on our side.</param>
	/// <param name="theirText">The section's text on their side.</param>
	/// <param name="ours">The section as taken from our side.</param>
	/// <param name="theirs">The section as taken from their side.</param>
	/// <param name="conflict">The message of the exception raised when both sides changed the section and changed it differently.</param>
	/// <returns>The section to merge to, or null when the section exists on neither side.</returns>
	private static T? PickSide<T>(string baseText, string ourText, string theirText, T? ours, T? theirs, string conflict)
	{
		// Same rule as for rows, except that a clash throws instead of being reported.
		if (ourText == theirText || theirText == baseText)
			return ours;

		if (ourText == baseText)
			return theirs;

		throw new InvalidOperationException(conflict);
	}

	/// <summary>
	/// A canonical form of a document's metadata that is common to all document types.
	/// </summary>
	private static string Header(DataDocument document)
	{
		var header = CopyHeader(document);
		// LicensedTo is cleared, and the changeset is cut down to work item and base, so
		// differences in anything else there never clash. The picked side's full values still go
		// into the merged document.
		header.LicensedTo = null;
		// A new changeset object is built because CopyHeader shares Changeset with the source
		// document. Editing it in place would alter that document.
		header.Changeset = header.Changeset is { } changeset ? new DataDocumentChangeset {
			WorkItem = changeset.WorkItem, BaseKind = changeset.BaseKind, BaseVersion = changeset.BaseVersion
		} : null;

		return DataDocumentSerializer.Serialize(header);
	}

	/// <summary>
	/// A canonical form of one table's columns, for deciding which side of the merge to take.
	/// </summary>
	private static string ColumnsText(DataDocumentTable? table) => table is null ? string.Empty :
		$"{table.Schema}|{table.Name}|{string.Join(',', (table.Columns ?? new Dictionary<string, LogicalColumnType>()).Select(
			c => $"{c.Key}:{c.Value.Kind}:{c.Value.DataType}"))}";

	/// <summary>
	/// The given document's metadata, held by a document with no tables or sections.
	/// </summary>
	private static DataDocument CopyHeader(DataDocument document) => new() {
		FormatVersion = document.FormatVersion,
		Operation = document.Operation,
		Changeset = document.Changeset,
		Template = document.Template,
		TemplateVersion = document.TemplateVersion,
		StructuralFingerprint = document.StructuralFingerprint,
		TemplateScript = document.TemplateScript,
		Category = document.Category,
		Name = document.Name,
		FileName = document.FileName,
		SourceVendor = document.SourceVendor,
		LicensedTo = document.LicensedTo,
		TargetDatabaseExpression = document.TargetDatabaseExpression,
		DatabaseContextName = document.DatabaseContextName,
		Variables = new Dictionary<string, string>(document.Variables),
		LookupSchemas = document.LookupSchemas
	};

	/// <summary>
	/// Merges the XML substitutions of both sides of a table, our mappings winning over theirs.
	/// </summary>
	/// <param name="ours">The current table's XML substitutions.</param>
	/// <param name="theirs">The other table's XML substitutions.</param>
	/// <returns>The merged XML substitutions, or null if neither table has XML substitutions.</returns>
	private static Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? MergeSubstitutions(
		Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? ours,
		Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? theirs)
	{
		if (ours == null && theirs == null)
			return null;

		Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>> substitutions = new();

		// Order is important!
		foreach (var sources in new[] { theirs, ours })
		{
			foreach (var (source, paths) in sources ?? new Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>())
			{
				if (!substitutions.TryGetValue(source, out var targetPaths))
				{
					targetPaths = new Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>();
					substitutions.Add(source, targetPaths);
				}

				foreach (var (path, keys) in paths)
				{
					if (!targetPaths.TryGetValue(path, out var targetKeys))
					{
						targetKeys = new Dictionary<string, List<DataDocumentSubstitutionKey>>();
						targetPaths.Add(path, targetKeys);
					}

					// Theirs is written first, so ours replaces a whole mapping list under the
					// same source, path and key. The list is put in as is, not copied.
					foreach (var (key, mappings) in keys)
						targetKeys[key] = mappings;
				}
			}
		}

		return substitutions;
	}

	/// <summary>
	/// A keyed JSON value in a merge.
	/// </summary>
	private sealed record Entry(string Key, JsonObject Value);
}
