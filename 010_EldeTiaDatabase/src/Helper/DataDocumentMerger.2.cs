using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using EldeTia.Common;
using EldeTia.Database.Model;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// One row or change that the two sides changed differently.
/// </summary>
public sealed record DataDocumentMergeConflict(
	string Table, string Key, JsonObject? Base, JsonObject? Ours, JsonObject? Theirs);

/// <summary>
/// Merges two versions of a data recording row by row, against the version both came
/// from. Rows that exist on only one side are kept, and a row changed on only one side
/// takes that side's version. A row that both sides changed differently is reported as a
/// conflict, and our version of it is kept. A header or table definition that both sides
/// changed differently cannot be merged.
/// </summary>
public static class DataDocumentMerger
{
	/// <summary>
	/// Merges our version and theirs against the base version both came from.
	/// </summary>
	public static (DataDocument Document, IReadOnlyList<DataDocumentMergeConflict> Conflicts)
		Merge(DataTemplate template, DataDocument baseDocument, DataDocument ours, DataDocument theirs)
	{
		ArgumentNullException.ThrowIfNull(template);
		ArgumentNullException.ThrowIfNull(baseDocument);
		ArgumentNullException.ThrowIfNull(ours);
		ArgumentNullException.ThrowIfNull(theirs);

		// Uncarried columns are stripped from every side before the sides are compared.
		foreach (var document in new[] { baseDocument, ours, theirs })
			UnscriptedColumns.StripUncarried(document, template);

		// The metadata belongs to whichever of the two versions changed it.
		var header = PickSide(Header(baseDocument), Header(ours), Header(theirs), ours, theirs,
			$"Both sides changed the header of '{ours.Category}/{ours.Name}' (its template, variables or changeset details) differently");
		if (!Enum.TryParse<DatabaseVendor>(header.SourceVendor, ignoreCase: true, out var vendor))
			throw new InvalidOperationException(
				$"'{header.Category}/{header.Name}' does not record the vendor it was captured from");

		var merged = CopyHeader(header);
		var changeset = header.Operation == DataDocumentOperation.Changeset;
		var conflicts = new List<DataDocumentMergeConflict>();

		// Tables follow our order, then those only theirs holds. A table found only in base is
		// never carried.
		foreach (var id in ours.Tables.Select(t => t.Id).Concat(theirs.Tables.Select(t => t.Id)).Distinct())
		{
			var baseTable = baseDocument.Tables.FirstOrDefault(t => t.Id == id);
			var ourTable = ours.Tables.FirstOrDefault(t => t.Id == id);
			var theirTable = theirs.Tables.FirstOrDefault(t => t.Id == id);
			// Messages name the table as we hold it, or as theirs holds it when we have none.
			var tableDefinition = ourTable ?? theirTable ?? throw new InvalidOperationException("A table is on neither side");

			// A table added by one side keeps the definition that added it; its other side
			// has no opinion over it. A table changed on both sides must agree.
			var definition = PickSide(ColumnsText(baseTable), ColumnsText(ourTable), ColumnsText(theirTable), ourTable, theirTable,
				$"Both sides changed the columns of table '{tableDefinition.Name}' in '{ours.Category}/{ours.Name}' differently");
			// Null means the side that won removed the table.
			if (definition is null) continue;

			// The identity comes from the chosen definition and keys all three sides, so base and
			// the other side are matched the same way.
			var identity = ChangesetRowIdentity.Columns(template, definition, vendor, changeset);

			var table = new DataDocumentTable
			{
				Id = definition.Id,
				Schema = definition.Schema,
				Name = definition.Name,
				Columns = definition.Columns,
				SchemaOnlyColumns = definition.SchemaOnlyColumns,
				// The substitutions of both sides are kept; where both hold one, ours wins.
				XmlSubstitutions = MergeSubstitutions(ourTable?.XmlSubstitutions, theirTable?.XmlSubstitutions)
			};

			if (changeset)
			{
				var merged2 = MergeEntries(tableDefinition.Name,
					ChangeEntries(baseTable, identity), ChangeEntries(ourTable, identity), ChangeEntries(theirTable, identity),
					conflicts);
				table.Changes = [.. merged2.Select(e => ToChange(e.Value))];
			}
			else
			{
				var merged2 = MergeEntries(tableDefinition.Name,
					RowEntries(baseTable, identity), RowEntries(ourTable, identity), RowEntries(theirTable, identity),
					conflicts);
				// Rows are cloned so the merged document shares no nodes with the inputs.
				table.Rows.AddRange(merged2.Select(e => (JsonObject)e.Value.DeepClone()));
			}

			merged.Tables.Add(table);
		}

		return (merged, conflicts);
	}

	/// <summary>
	/// Keys each row of a table by its identity columns.
	/// </summary>
	private static List<Entry> RowEntries(DataDocumentTable? table, IReadOnlyList<string> identity) =>
		[.. (table?.Rows ?? []).Select(row =>
			new Entry(ChangesetRowIdentity.Of(row, identity), row))];

	/// <summary>
	/// Keys each change of a table by the identity of its after image, or of its before
	/// image where it has none, so that a change is compared as one whole entry.
	/// </summary>
	private static List<Entry> ChangeEntries(DataDocumentTable? table, IReadOnlyList<string> identity) =>
		[.. (table?.Changes ?? []).Select(change =>
			new Entry(ChangesetRowIdentity.Of(change.After ?? change.Before ?? new JsonObject(), identity),
				new JsonObject { ["before"] = change.Before?.DeepClone(), ["after"] = change.After?.DeepClone() }))];

	private static DataDocumentChange ToChange(JsonObject entry) => new()
	{
		Before = entry["before"]?.DeepClone() as JsonObject,
		After = entry["after"]?.DeepClone() as JsonObject
	};

	private static List<Entry> MergeEntries(string table, List<Entry> baseEntries,
		List<Entry> ours, List<Entry> theirs, List<DataDocumentMergeConflict> conflicts)
	{
		var baseIndex = Index(baseEntries, table, "base");
		var ourIndex = Index(ours, table, "ours");
		var theirIndex = Index(theirs, table, "theirs");

		var result = new Dictionary<string, JsonObject?>(StringComparer.Ordinal);

		foreach (var key in ourIndex.Keys.Concat(theirIndex.Keys).Concat(baseIndex.Keys).Distinct(StringComparer.Ordinal))
		{
			var baseRow = baseIndex.GetValueOrDefault(key);
			var ourRow = ourIndex.GetValueOrDefault(key);
			var theirRow = theirIndex.GetValueOrDefault(key);

			// Null means absent on that side. Taking ours when theirs equals base also covers a
			// row both sides removed and a row only we added or removed. For example, with base
			// {a:1}, ours {a:2} and theirs {a:1}, ours is kept. With ours {a:1} and theirs null,
			// their removal wins.
			if (JsonNode.DeepEquals(ourRow, theirRow) || JsonNode.DeepEquals(theirRow, baseRow))
				result[key] = ourRow;
			else if (JsonNode.DeepEquals(ourRow, baseRow))
				result[key] = theirRow;
			else
			{
				// Both sides changed the row and differently: our version is kept, and
				// the pair is reported as one conflict.
				conflicts.Add(new DataDocumentMergeConflict(table, key.Replace('\u001F', ' '), baseRow, ourRow, theirRow));
				// When we removed the row and they changed it, ourRow is null, so the row is left
				// out even though the conflict is reported.
				result[key] = ourRow;
			}
		}

		// The rows keep our order; a row only theirs holds follows the row it follows there.
		var order = new LinkedList<string>(ours.Select(e => e.Key).Where(k => result[k] is not null));
		var nodes = new Dictionary<string, LinkedListNode<string>>(StringComparer.Ordinal);
		for (var node = order.First; node is not null; node = node.Next)
			nodes[node.Value] = node;

		LinkedListNode<string>? anchor = null;
		// For example, ours [A, C] and theirs [A, B, C] give [A, B, C]. A key of theirs with no
		// placed key before it goes first.
		foreach (var key in theirs.Select(e => e.Key))
		{
			if (!nodes.TryGetValue(key, out var anchored))
			{
				if (result[key] is not null)
				{
					anchored = anchor is null ? order.AddFirst(key) : order.AddAfter(anchor, key);
					nodes[key] = anchored;
				}
			}
			// A key of theirs that the merge removed does not move the anchor, so the next new key
			// follows the last key that was placed.
			if (anchored is not null)
				anchor = anchored;
		}

		return [.. order.Select(key => new Entry(key, result[key] ?? new JsonObject()))];
	}

	private static Dictionary<string, JsonObject> Index(List<Entry> entries, string table, string side)
	{
		var map = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
		foreach (var entry in entries)
		{
			if (!map.TryAdd(entry.Key, entry.Value))
				throw new InvalidOperationException(
					$"The {side} version holds two rows of table '{table}' with the same key: {entry.Key.Replace('\u001F', ' ')}");
		}
		return map;
	}

	private static T? PickSide<T>(string? baseText, string? ourText, string? theirText, T? ours, T? theirs,
		string conflict)
		where T : class
	{
		// This is the same rule as for rows, except that a change on both sides throws. An absent
		// side compares as its empty text, so a table added on one side wins. A table removed on
		// one side and unchanged on the other yields null.
		if (ourText == theirText || theirText == baseText) return ours;
		if (ourText == baseText) return theirs;

		throw new InvalidOperationException(conflict);
	}

	private static string? Header(DataDocument document)
	{
		var copy = CopyHeader(document);
		// LicensedTo and the changeset fields not copied below are ignored in the comparison. The
		// chosen side's full header, including them, is still copied into the result.
		copy.LicensedTo = null;

		var changeset = copy.Changeset;
		copy.Changeset = changeset is null ? null : new DataDocumentChangeset
		{
			WorkItem = changeset.WorkItem,
			BaseKind = changeset.BaseKind,
			BaseVersion = changeset.BaseVersion
		};

		return EldeTia.Database.Services.DataDocumentSerializer.Serialize(copy);
	}

	/// <summary>
	/// Only schema, name and each column's key, kind and data type, in enumeration order, are
	/// compared. SchemaOnlyColumns and substitutions are not.
	/// </summary>
	private static string ColumnsText(DataDocumentTable? table) =>
		table is null ? string.Empty :
			$"{table.Schema}|{table.Name}|{string.Join(',', (table.Columns ?? []).Select(c => $"{c.Key}:{c.Value.Kind}:{c.Value.DataType}"))}";

	private static DataDocument CopyHeader(DataDocument document) => new()
	{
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

	private static Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? MergeSubstitutions(
		Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? ours,
		Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? theirs)
	{
		// Null is returned only when both sides are null.
		if (ours is null && theirs is null) return null;

		var merged = new Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>();
		// Theirs goes first so ours overwrites it. A vendor's key list is replaced whole, not
		// merged.
		foreach (var side in new[] { theirs, ours })
		{
			foreach (var (dataType, lengths) in side ?? [])
			{
				if (!merged.TryGetValue(dataType, out var intoLengths))
					merged.Add(dataType, intoLengths = []);
				foreach (var (length, vendors) in lengths)
				{
					if (!intoLengths.TryGetValue(length, out var intoVendors))
						intoLengths.Add(length, intoVendors = []);
					foreach (var (vendor, keys) in vendors)
						intoVendors[vendor] = keys;
				}
			}
		}
		return merged;
	}

	private sealed record Entry(string Key, JsonObject Value);
}
