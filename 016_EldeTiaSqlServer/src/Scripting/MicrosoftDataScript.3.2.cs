/*
 * Generates the T-SQL that logs, prunes and applies deletes for each table of a data script, plus
 * the checks and printouts for changesets. WriteIdentifyDeletes inserts key rows tagged 'DELETE'
 * into a per-table change-summary table. Without a changeset these are target rows missing from
 * the staging temp table; with one they are target rows matching a BEFORE row that has no AFTER
 * row. Both cases add rows cascaded from deleted parents, and ProcessDelete then removes the
 * target rows the summary tags 'DELETE'. WriteChangesetRespell turns a changeset's
 * delete-and-insert of a key differing only in case into an update and drops logged deletes the
 * changeset does not account for. The methods share _component and _tableDictionary and write line
 * by line through ISqlWriter, reusing a StringBuilder that is cleared after each line.
 */
using EldeTia.Common;
using EldeTia.Common.StringHelpers;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Scripter;
using EldeTia.Database.Services;
using EldeTia.Database.Visitors;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Extensions;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EldeTia.SqlServer.Scripting
{
    public partial class MicrosoftDataScript : IScript
    {
		/// <summary>
		/// Writes one DELETE that joins the target table to its change-summary table on the merge
		/// keys and removes every target row the summary tags 'DELETE'.
		/// </summary>
		private void ProcessDelete(int tableId, ISqlWriter writer, bool deleteMode)
		{
			var tableDef = TableFor(tableId);
			// Only DeleteEnabled false together with deleteMode false skips the table; deleteMode
			// true forces the statement even when the table has deletes switched off.
			if (!tableDef.DeleteEnabled)
			{
				if (!deleteMode)
					return;
			}

			// The builder is cleared after each WriteLine, so no text carries over from one
			// written line to the next.
			var sb = new StringBuilder();
			sb.Append("-- DELETE : ");
			sb.Append(GetTableName(tableDef));
			writer.WriteLine(sb.ToString());
			sb.Clear();

			sb.Append("DELETE [TGT] FROM ");
			sb.Append(GetTableName(tableDef));
			sb.Append(" [TGT]");
			writer.WriteLine(sb.ToString());
			sb.Clear();

			sb.Append("INNER JOIN ");
			sb.Append(GetTempChangeSummaryTableName(tableDef));
			sb.Append(" [SRC] ON ");
			sb.Append(MicrosoftGeneralScript.GetMergeOnJoin(tableDef, "SRC", "TGT"));
			writer.WriteLine(sb.ToString());
			sb.Clear();

			// The summary also receives 'UPDATE' rows from the respell, so the CHANGE filter
			// restricts the delete to logged deletes.
			sb.Append("WHERE [SRC].[CHANGE] = 'DELETE';");
			writer.WriteLine(sb.ToString());
			sb.Clear();
		}

		/// <summary>
		/// Writes the table's joins, a WHERE tying its alias to the [TGT] row by each key, and its
		/// filters and join filters. Then, for each qualifying parent join, it writes an OR EXISTS
		/// branch matching rows whose parent the parent's summary tags 'DELETE'. When a branch is
		/// written, the writer is left one indentation level inside the EXISTS, with no closing
		/// parenthesis written here.
		/// </summary>
		private static void AddMergeDeleteLogic(ISqlWriter writer, TableDefinition tableDef, ColumnDefinition[] keyDefinitions)
		{
			var sb = new StringBuilder();

			// FilterOnly join tables are neither joined nor given join filters in this method.
			foreach (var jtb in tableDef.RequireTable.JoinTables)
			{
				if (jtb.FilterOnly)
					continue;
				MicrosoftGeneralScript.WriteJoinTable(writer, tableDef, jtb);
			}

			// firstCriteria records whether a WHERE has been written; it stays false when there
			// are no keys, and GetFilterCriterion receives and returns it. Example: alias P and
			// keys Id, Code write "WHERE [P].[Id] = [TGT].[Id]" then " AND [P].[Code] =
			// [TGT].[Code]".
			var firstCriteria = false;
			for (var i = 0; i < keyDefinitions.Length; i++)
			{
				if (i > 0)
				{
					sb.Append(" AND ");
				}
				else
				{
					sb.Append("WHERE ");
					firstCriteria = true;
				}
				sb.Append('[');
				sb.Append(tableDef.Alias);
				sb.Append(']');
				sb.Append('.');
				sb.Append('[');
				sb.Append(keyDefinitions[i].Name);
				sb.Append(']');
				sb.Append(" = [TGT].");
				sb.Append('[');
				sb.Append(keyDefinitions[i].Name);
				sb.Append(']');
				writer.WriteLine(sb.ToString());
				sb.Clear();
			}

			// Filters here come from RequireTable, whereas WriteIdentifyDeletes reads them from
			// tableDef.Table.
			foreach (var flt in tableDef.RequireTable.Filters)
			{
				(var criteria, firstCriteria) = MicrosoftQueryHelper.GetFilterCriterion(tableDef, flt, firstCriteria);
				sb.Append(criteria);
				writer.WriteLine(sb.ToString());
				sb.Clear();
			}

			foreach (var sourceTable in tableDef.RequireTable.JoinTables)
			{
				if (sourceTable.FilterOnly)
					continue;
				MicrosoftGeneralScript.WriteJoinFilter(writer, tableDef, sourceTable, firstCriteria);
			}

			// Set once, before the first qualifying join: the main block is closed with ')' and an
			// OR EXISTS is opened.
			var closingApplied = false;
			foreach (var jtb in tableDef.RequireTable.JoinTables)
			{
				// Only joins to a parent whose RequireTable Id is lower than this table's qualify,
				// and lookups never do. Example: a table with Id 5 joined to Id 3 qualifies, while
				// a join to Id 7 is skipped.
				if (tableDef.RequireTable.Id <= jtb.RequireReferenceTable.RequireTable.Id)
					continue;
				if (jtb.Relationship.Equals(Relationship.Lookup))
					continue;

				// The key and filter loops leave sb empty, so it holds the previous branch's WHERE
				// line only from the second qualifying join on; UNION therefore separates branches
				// and never precedes the first.
				if (sb.Length > 0)
				{
					writer.WriteLine(sb.ToString());
					sb.Clear();
					writer.WriteLine("UNION");
				}

				if (!closingApplied)
				{
					writer.Indentation(false);
					writer.WriteLine(")");
					closingApplied = true;

					sb.Append("OR EXISTS (");
					writer.WriteLine(sb.ToString());
					sb.Clear();

					writer.Indentation(true);

				}
				// The schema prefix is written only when Schema is non-empty, giving
				// [Schema].[Name] [Alias] or just [Name] [Alias].
				sb.Append("SELECT 1 FROM ");
				if (!string.IsNullOrEmpty(tableDef.Schema))
				{
					sb.Append('[');
					sb.Append(tableDef.Schema);
					sb.Append(']');
					sb.Append('.');
				}
				sb.Append('[');
				sb.Append(tableDef.Name);
				sb.Append(']');
				sb.Append(" [");
				sb.Append(tableDef.Alias);
				sb.Append(']');
				writer.WriteLine(sb.ToString());
				sb.Clear();

				// The parent's summary is the table variable @<TableAlias>_CHANGE_SUMMARY under
				// the parent's Alias; each join column pair adds one equality joined by AND.
				sb.Append("INNER JOIN @");
				sb.Append(jtb.RequireReferenceTable.TableAlias);
				sb.Append("_CHANGE_SUMMARY ");
				sb.Append(jtb.RequireReferenceTable.Alias);
				sb.Append(" ON ");
				var jointCount = 0;
				foreach (var joint in jtb.JoinColumns)
				{
					if (jointCount > 0)
					{
						sb.Append(" AND ");
					}
					sb.Append('[');
					sb.Append(jtb.RequireReferenceTable.Alias);
					sb.Append(']');
					sb.Append('.');
					sb.Append('[');
					sb.Append(joint.ReferenceColumn);
					sb.Append(']');
					sb.Append(" = ");
					sb.Append('[');
					sb.Append(tableDef.Alias);
					sb.Append(']');
					sb.Append('.');
					sb.Append('[');
					sb.Append(joint.Column);
					sb.Append(']');
					jointCount++;
				}
				writer.WriteLine(sb.ToString());
				sb.Clear();

				// This WHERE line stays in sb: the next branch flushes it before its UNION, and
				// the block after the loop flushes the last one.
				sb.Append("WHERE ");
				sb.Append('[');
				sb.Append(jtb.RequireReferenceTable.Alias);
				sb.Append(']');
				sb.Append(".[CHANGE] = 'DELETE'");
				for (var i = 0; i < keyDefinitions.Length; i++)
				{
					sb.Append(" AND ");
					sb.Append('[');
					sb.Append(tableDef.Alias);
					sb.Append(']');
					sb.Append('.');
					sb.Append('[');
					sb.Append(keyDefinitions[i].Name);
					sb.Append(']');
					sb.Append(" = [TGT].");
					sb.Append('[');
					sb.Append(keyDefinitions[i].Name);
					sb.Append(']');
				}
			}

			if (closingApplied)
			{
				writer.WriteLine(sb.ToString());
				sb.Clear();
			}
		}

		/// <summary>
		/// Writes one INSERT ... SELECT that logs the keys of target rows to delete into the
		/// change-summary table, tagged 'DELETE'. The first SELECT reads the target under its joins
		/// and filters. EXCEPT then removes rows still in the staging temp table, or with changeset
		/// INTERSECT keeps rows matching the changeset's deletes. Each cascading join then adds a
		/// UNION of rows whose parent is logged as deleted.
		/// </summary>
		private void WriteIdentifyDeletes(ISqlWriter writer, TableDefinition tableDef, ISqlComponent component, bool changeset = false)
		{
			var sb = new StringBuilder();
			sb.Append("-- Identify Deletes : ");
			sb.Append(tableDef.Name);
			writer.WriteLine(sb.ToString());
			sb.Clear();

			var columns = new List<string>();

			sb.Append("INSERT INTO ");
			sb.Append(GetTempChangeSummaryTableName(tableDef));
			sb.Append(" (");

			// Primary key names come first, then alternative key names, skipping exact duplicates;
			// List.Contains compares ordinally, so names differing only in case are both kept.
			foreach (var primaryKey in tableDef.GetPrimaryKeyDefinitions())
			{
				if (!columns.Contains(primaryKey.Name))
				{
					columns.Add(primaryKey.Name);
				}
			}
			foreach (var altKey in tableDef.GetAlternativeKeyDefinitions())
			{
				if (!columns.Contains(altKey.Name))
				{
					columns.Add(altKey.Name);
				}
			}

			var firstColumn = true;
			// Sorting fixes one column order for the INSERT list and every SELECT, which the set
			// operators need because they match columns by position. Example: primary key Id and
			// alternative key Code give ([Code], [Id], [CHANGE]).
			columns.Sort(StringComparer.OrdinalIgnoreCase);
			foreach (var column in columns)
			{
				if (!firstColumn)
					sb.Append(", ");
				sb.Append('[');
				sb.Append(column);
				sb.Append(']');
				firstColumn = false;
			}

			// With no key columns at all, the list is just ([CHANGE]) and each SELECT only the
			// 'DELETE' literal.
			if (!firstColumn)
				sb.Append(", ");
			sb.Append('[');
			sb.Append("CHANGE");
			sb.Append(']');
			sb.Append(')');

			writer.WriteLine(sb.ToString());
			sb.Clear();

			sb.Append("SELECT ");

			firstColumn = true;
			foreach (var column in columns)
			{
				if (!firstColumn)
					sb.Append(", ");
				sb.Append('[');
				sb.Append(tableDef.Alias);
				sb.Append("].[");
				sb.Append(column);
				sb.Append(']');
				firstColumn = false;
			}
			if (!firstColumn)
				sb.Append(", ");
			sb.Append("'DELETE'");

			writer.WriteLine(sb.ToString());
			sb.Clear();

			sb.Append("FROM ");
			sb.Append(GetTableName(tableDef));
			sb.Append(" [");
			sb.Append(tableDef.Alias);
			sb.Append(']');
			writer.WriteLine(sb.ToString());
			sb.Clear();

			// Unlike AddMergeDeleteLogic, every non-lookup join is written here, FilterOnly ones
			// included.
			foreach (var jtb in tableDef.RequireTable.JoinTables)
			{
				if (jtb.Relationship.Equals(Relationship.Lookup))
					continue;
				MicrosoftGeneralScript.WriteJoinTable(writer, tableDef, jtb);
			}

			var firstCriteria = false;
			// tableDef.Table may be null, in which case no filters are written; each criterion is
			// trimmed and has its variables substituted before it is written.
			var filtered = tableDef.Table;
			if (filtered is not null)
				foreach (var flt in filtered.Filters)
				{
					(var criteria, firstCriteria) = MicrosoftQueryHelper.GetFilterCriterion(tableDef, flt, firstCriteria);
					sb.Append(criteria.Trim());
					ReplaceVariables(sb, component);
					writer.WriteLine(sb.ToString());
					sb.Clear();
				}

			foreach (var sourceTable in tableDef.RequireTable.JoinTables)
			{
				if (sourceTable.Relationship.Equals(Relationship.Lookup))
					continue;
				firstCriteria = MicrosoftGeneralScript.WriteJoinFilter(writer, tableDef, sourceTable, firstCriteria);
			}

			// Add variable replaced criteria from external data script(s) if applicable
			if (component.Variables is not null)
			{
				foreach (var variable in component.Variables)
				{
					if (variable.Value != null)
					{
						var replacementText = variable.Value.Replace("'", "''");
						sb.Replace(variable.Key, replacementText);
					}
				}
			}
			if (sb.Length > 0)
			{
				writer.WriteLine(sb.ToString());
				sb.Clear();
			}

			// EXCEPT : identify deleted records
			// - records in target but missing from temp for same require table primary key
			// - records not found on an upstream table (filter and jointable processed up to this point)
			writer.WriteLine(changeset ? "INTERSECT" : "EXCEPT"); // records missing from temp table

			// The staging table's columns are listed unqualified in the same sorted order;
			// 'DELETE' appears on both sides, so only the keys decide which rows are subtracted or
			// kept.
			sb.Append("SELECT ");

			firstColumn = true;
			foreach (var column in columns)
			{
				if (!firstColumn)
					sb.Append(", ");
				sb.Append('[');
				sb.Append(column);
				sb.Append(']');
				firstColumn = false;
			}
			if (!firstColumn)
				sb.Append(", ");
			sb.Append("'DELETE'");

			writer.WriteLine(sb.ToString());
			sb.Clear();

			// Without a changeset the temp table gets no alias; with one, ChangesetDeletes
			// supplies both the alias and a WHERE.
			sb.Append("FROM ");
			sb.Append(SqlServerDataComponentExtensions.GetTempTableName(_component, tableDef));

			// For a changeset, only the BEFORE rows of the rows it deletes.
			if (changeset)
			{
				sb.Append(' ');
				sb.Append(ChangesetDeletes(tableDef));
			}

			// SQL Server evaluates EXCEPT and UNION left to right and INTERSECT before UNION, so
			// each UNION adds cascaded rows to the result of the first comparison.
			foreach (var jtb in CascadeJoins(tableDef))
			{
				// The first pass flushes the temp-table FROM line and later passes flush the
				// previous cascade's WHERE line.
				if (sb.Length > 0)
				{
					writer.WriteLine(sb.ToString());
					sb.Clear();
				}
				writer.WriteLine("UNION");  // CASCADE UNION

				sb.Append("SELECT ");

				firstColumn = true;
				foreach (var column in columns)
				{
					if (!firstColumn)
						sb.Append(", ");
					sb.Append('[');
					sb.Append(tableDef.Alias);
					sb.Append("].[");
					sb.Append(column);
					sb.Append(']');
					firstColumn = false;
				}
				if (!firstColumn)
					sb.Append(", ");
				sb.Append("'DELETE'");
				writer.WriteLine(sb.ToString());
				sb.Clear();

				sb.Append("FROM ");
				sb.Append(GetTableName(tableDef));
				sb.Append(" [");
				sb.Append(tableDef.Alias);
				sb.Append(']');
				writer.WriteLine(sb.ToString());
				sb.Clear();

				WriteCascadeJoin(writer, tableDef, jtb);

				sb.Append("WHERE ");
				sb.Append('[');
				sb.Append(jtb.RequireReferenceTable.Alias);
				sb.Append(']');
				sb.Append(".[CHANGE] = 'DELETE'");
			}

			// Whatever line remains, the temp-table FROM or the last cascade WHERE, receives the
			// statement terminator.
			if (sb.Length > 0)
			{
				sb.Append(';');
				writer.WriteLine(sb.ToString());
				sb.Clear();
			}
		}

		/// <summary>
		/// Replaces each variable's key with its value, doubling single quotes so the value stays
		/// inside a T-SQL string literal. Variables with null values are left unreplaced, and a
		/// null Variables collection changes nothing. Example: O'Brien becomes O''Brien.
		/// </summary>
		private static void ReplaceVariables(StringBuilder sb, ISqlComponent component)
		{
			if (component.Variables is null)
				return;
			foreach (var variable in component.Variables)
			{
				if (variable.Value != null)
					sb.Replace(variable.Key, variable.Value.Replace("'", "''"));
			}
		}

		/// <summary>
		/// Referenced join tables whose delete the table's delete logic cascades to.
		/// </summary>
		private IEnumerable<JoinTable> CascadeJoins(TableDefinition tableDef)
		{
			// A join cascades when its parent has a lower RequireTable Id, it is not a lookup, and
			// the cascade setting allows it. Example: Version 1 with DeleteCascade unset cascades,
			// Version 2 with it unset does not, and DeleteCascade false stops it in every version.
			var tbl = tableDef.RequireTable;
			foreach (var jtb in tbl.JoinTables.Where(jtb => tbl.Id > jtb.RequireReferenceTable.RequireTable.Id))
			{
				// from version 2 the delete cascade setting decides, defaulting to off;
				// earlier versions cascade unless the setting is given
				var switched = _component.Version >= 2 || tbl.DeleteCascade.HasValue
					? tbl.DeleteCascade.GetValueOrDefault()
					: true;
				if (jtb.Relationship.Equals(Relationship.Lookup) || !switched)
					continue;
				yield return jtb;
			}
		}

		/// <summary>
		/// Writes one INNER JOIN line from the child row to the parent's change-summary table,
		/// aliased by the parent's Alias. Example: reference column Id, column ParentId and aliases
		/// P and C give [P].[Id] = [C].[ParentId].
		/// </summary>
		private static void WriteCascadeJoin(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
		{
			var sb = new StringBuilder();
			sb.Append("INNER JOIN ");
			sb.Append(GetTempChangeSummaryTableName(jtb.RequireReferenceTable));
			sb.Append($" [{jtb.RequireReferenceTable.Alias}]");
			sb.Append(" ON ");
			var joinCount = 0;
			foreach (var column in jtb.JoinColumns)
			{
				if (joinCount > 0)
				{
					sb.Append(" AND ");
				}
				sb.Append($"[{jtb.RequireReferenceTable.Alias}].[{column.ReferenceColumn}] = [{tableDef.Alias}].[{column.Column}]");
				joinCount++;
			}
			writer.WriteLine(sb.ToString());
		}

		/// <summary>
		/// The UPDATE renames a target key to an AFTER row's spelling when the changeset inserts
		/// that spelling and deletes the old one, logging the new keys as 'UPDATE'. The DELETE then
		/// prunes logged deletes. Example: a changeset deleting key 'abc' and inserting 'ABC'
		/// respells the existing row instead of deleting and reinserting it.
		/// </summary>
		private void WriteChangesetRespell(ISqlWriter writer, TableDefinition tableDef)
		{
			var keys = MicrosoftGeneralScript.GetMergeKeys(tableDef);
			// only keys joined case-sensitively can differ from the target in case alone
			if (!keys.Any(MicrosoftGeneralScript.JoinsCaseSensitively))
				return;

			var staging = SqlServerDataComponentExtensions.GetTempTableName(_component, tableDef);
			var summary = GetTempChangeSummaryTableName(tableDef);
			var target = GetTableName(tableDef);
			// Case-sensitively joined keys are compared on both sides under the database default
			// collation, so the join can reach a target row whose key differs only in case when
			// that collation ignores case.
			var joinOnAfter = string.Join(" AND ", keys.Select(k => MicrosoftGeneralScript.JoinsCaseSensitively(k)
				? $"[{ChangesetAfterAlias}].[{k.Name}] COLLATE DATABASE_DEFAULT = [TGT].[{k.Name}] COLLATE DATABASE_DEFAULT"
				: $"[{ChangesetAfterAlias}].[{k.Name}] = [TGT].[{k.Name}]"));

			// The key columns the summary records, as delete logging writes them.
			var columns = SummaryKeys(tableDef);

			writer.WriteLine("-- RESPELL : " + tableDef.Name + " : keys the changeset renames only in case");
			writer.WriteLine("UPDATE [TGT] SET "
				+ string.Join(", ", keys.Select(k => $"[TGT].[{k.Name}] = [{ChangesetAfterAlias}].[{k.Name}]")));
			// OUTPUT copies the updated row's keys from INSERTED into the summary under the
			// SummaryKeys columns, with CHANGE set to 'UPDATE'.
			writer.WriteLine($"OUTPUT 'UPDATE', {string.Join(", ", columns.Select(k => "[INSERTED].[" + k.Name + "]"))} "
				+ $"INTO {summary} ([CHANGE], {string.Join(", ", columns.Select(k => "[" + k.Name + "]"))})");
			writer.WriteLine("FROM " + target + " [TGT]");
			writer.WriteLine($"INNER JOIN {staging} [{ChangesetAfterAlias}] ON {joinOnAfter}");
			writer.Indentation(true);
			// AFTER rows whose change has no BEFORE row ...
			writer.WriteLine($"WHERE {ChangesetRows(ChangesetAfterAlias, "AFTER")} AND NOT EXISTS (SELECT 1 FROM {staging} [DS_OWN] "
				+ $"WHERE {ChangesetRows("DS_OWN", "BEFORE")} AND {ChangesetSameChange("DS_OWN", ChangesetAfterAlias)})");
			// ... where the target row is not already spelt that way ...
			writer.WriteLine("AND NOT (" + MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetAfterAlias, "TGT") + ")");
			// ... no other target row is spelt that way, and the changeset deletes the old spelling
			writer.WriteLine($"AND NOT EXISTS (SELECT 1 FROM {target} [DS_SPELLED] WHERE {MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetAfterAlias, "DS_SPELLED")})");
			// The changeset must have a BEFORE row without an AFTER row that matches this target
			// row on the merge join, meaning it deletes the old spelling.
			writer.WriteLine($"AND EXISTS (SELECT 1 FROM {staging} {ChangesetDeletes(tableDef)} AND {MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetBeforeAlias, "TGT")});");
			writer.Indentation(false);

			// Drop logged deletes whose row the respell renamed or that no changeset delete accounts for.
			writer.WriteLine("DELETE [DS_GONE] FROM " + summary + " [DS_GONE] WHERE [DS_GONE].[CHANGE] = 'DELETE' AND (");
			writer.Indentation(true);
			writer.WriteLine($"NOT EXISTS (SELECT 1 FROM {target} [TGT] WHERE {MicrosoftGeneralScript.GetMergeOnJoin(tableDef, "DS_GONE", "TGT")})");
			writer.WriteLine($"OR NOT EXISTS (SELECT 1 FROM {staging} {ChangesetDeletes(tableDef)} AND {MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetBeforeAlias, "DS_GONE")}));");
			writer.Indentation(false);
			writer.WriteLine();
		}

		/// <summary>
		/// The key columns a table's delete logging records to the change-summary table.
		/// </summary>
		private static ColumnDefinition[] SummaryKeys(TableDefinition tableDef)
		{
			var primary = tableDef.GetPrimaryKeyDefinitions();
			var columns = new List<ColumnDefinition>(primary);
			// Alternative keys whose names equal a primary key name ignoring case are left out,
			// and primary keys stay first. Example: primary Id with alternative id and Code gives
			// Id, Code.
			columns.AddRange(tableDef.GetAlternativeKeyDefinitions()
				.Where(alt => !primary.Any(p => p.Name.Equals(alt.Name, StringComparison.OrdinalIgnoreCase))));
			return columns.ToArray();
		}

		private static string ChangesetAfterRows()
			=> "[DS_CHANGESET_ROW] = 'AFTER'";

		/// <summary>
		/// A condition on a row's DS_CHANGESET_ROW tag under the given alias; the calls here pass
		/// 'BEFORE' or 'AFTER'.
		/// </summary>
		private static string ChangesetRows(string alias, string tag)
			=> $"[{alias}].[DS_CHANGESET_ROW] = '{tag}'";

		/// <summary>
		/// Pairs the BEFORE and AFTER rows of one change by their shared DS_CHANGESET_CHANGE value.
		/// </summary>
		private static string ChangesetSameChange(string alias, string other)
			=> $"[{alias}].[DS_CHANGESET_CHANGE] = [{other}].[DS_CHANGESET_CHANGE]";

		/// <summary>
		/// BEFORE rows of a change that no AFTER row answers: the rows the changeset deletes.
		/// </summary>
		private string ChangesetDeletes(TableDefinition tableDef)
			=> $"[{ChangesetBeforeAlias}] WHERE {ChangesetRows(ChangesetBeforeAlias, "BEFORE")} "
				+ $"AND NOT EXISTS (SELECT 1 FROM {SqlServerDataComponentExtensions.GetTempTableName(_component, tableDef)} [{ChangesetAfterAlias}] "
				+ $"WHERE {ChangesetRows(ChangesetAfterAlias, "AFTER")} AND {ChangesetSameChange(ChangesetAfterAlias, ChangesetBeforeAlias)})";

		/// <summary>
		/// The changes a changeset makes, refused where the script could not make them: a
		/// delete script, or a table the template leaves alone - which would otherwise be
		/// silently absent from the package.
		/// </summary>
		private void RequireChangesetSupport(ChangesetStaging changeset, bool deleting)
		{
			// Checks run in order and the first failure throws ScriptingException: a delete
			// script, any ChangesetSupport refusals joined with "; ", then per table an undeployed
			// table and deletes where the table does not delete.
			var id = changeset.WorkItem;
			if (deleting)
				throw new ScriptingException($"Changeset {id} has no delete script: " +
					"it deletes only the rows it records as deletes");

			var reasons = ChangesetSupport.Refusals(_component, DatabaseVendor.MicrosoftSql);
			if (reasons.Count > 0)
				throw new ScriptingException($"Changeset {id} cannot be applied: {string.Join("; ", reasons)}");

			// The owner name falls back from the template's FileName to the component's Name to
			// fixed text; the cast requires _component to be a BaseTemplate.
			var owner = ((BaseTemplate)_component).FileName ?? _component.Name ?? "the template";
			foreach (var table in _component.Tables)
			{
				var counts = changeset.CountsFor(table.Id);
				// Tables the changeset leaves untouched, or that have no entry in
				// _tableDictionary, are not checked.
				if (counts.Total == 0 || !_tableDictionary.TryGetValue(table.Id, out var reads))
					continue;

				// Insert and update switches are read from the component's table, and the delete
				// switch from its TableDefinition.
				if (!table.InsertEnabled && !table.UpdateEnabled && !reads.DeleteEnabled)
					throw new ScriptingException($"Changeset {id} changes table '{table.TableName}', " +
						$"which template '{owner}' does not deploy");

				if (counts.Deletes > 0 && !reads.DeleteEnabled)
					throw new ScriptingException($"Changeset {id} deletes {counts.Deletes} row(s) of table '{table.TableName}', " +
						$"which template '{owner}' does not delete from");
			}
		}

		/// <summary>
		/// Prints one line naming the changeset and component, then one line per touched table with
		/// its insert, update and delete counts; text values pass through SqlText before going
		/// inside the PRINT literal.
		/// </summary>
		private void WriteChangesetBanner(ISqlWriter writer, ISqlComponent component, ChangesetStaging changeset)
		{
			writer.WriteLine($"PRINT 'INFO: Changeset : {SqlText(changeset.WorkItem)} : {SqlText(component.Category)}.{SqlText(component.Name)}';");
			foreach (var table in _component.Tables)
			{
				var counts = changeset.CountsFor(table.Id);
				if (counts.Total == 0 || !_tableDictionary.TryGetValue(table.Id, out var tableDef))
					continue;
				writer.WriteLine($"PRINT 'INFO: Changeset : {SqlText(GetTableName(tableDef))} : " +
					$"Inserts {counts.Inserts} : Updates {counts.Updates} : Deletes {counts.Deletes}';");
			}
		}

		/// <summary>
		/// With exact comparison, appends alternative keys that are included, not update-excluded,
		/// and not already present by case-insensitive name. Example: update columns Name, Price
		/// plus included key Code give Name, Price, Code.
		/// </summary>
		private ColumnDefinition[] UpdatedColumns(TableDefinition tableDef)
		{
			var updated = tableDef.GetUpdateColumnDefinitions();
			// exact comparison also compares the included alternative keys the update writes
			if (!_component.ExactComparison)
				return updated;
			var columns = new List<ColumnDefinition>(updated);
			columns.AddRange(tableDef.GetAlternativeKeyDefinitions()
				.Where(key => key.Include && !key.UpdateExclude
					&& !updated.Any(u => string.Equals(u.Name, key.Name, StringComparison.OrdinalIgnoreCase))));
			return columns.ToArray();
		}

		/// <summary>
		/// Compares the update columns of two rows; exact comparison uses a binary collation,
		/// so differences in case count.
		/// </summary>
		private string SameValues(string left, string right, ColumnDefinition[] compared)
		{
			// FOR XML RAW turns each side's compared columns into one string and leaves out NULL
			// columns, so the INTERSECT yields a row exactly when both strings match, with two
			// NULLs counting as equal.
			var leftCriteria = MicrosoftGeneralScript.GenerateUpdateColumnCriteria(left, compared);
			var rightCriteria = MicrosoftGeneralScript.GenerateUpdateColumnCriteria(right, compared);
			if (!_component.ExactComparison)
				return $"SELECT (SELECT {leftCriteria} FOR XML RAW) INTERSECT SELECT (SELECT {rightCriteria} FOR XML RAW)";
			return $"SELECT (SELECT {leftCriteria} FOR XML RAW) COLLATE Latin1_General_BIN2 INTERSECT " +
				$"SELECT (SELECT {rightCriteria} FOR XML RAW) COLLATE Latin1_General_BIN2";
		}
    }
}
