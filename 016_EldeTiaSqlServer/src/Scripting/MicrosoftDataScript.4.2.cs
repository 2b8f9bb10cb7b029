/*
 * Generates T-SQL guard blocks that stop a deploy script when the target database does not match
 * what the data expects, and rewrites XML column values before they are scripted.
 * WriteChangesetCheck fills a table variable with one classified row per logged change and per
 * child a cascade would orphan, then lists the conflicts and raises an error.
 * WriteAlternativeKeyCheck embeds the data's alternative-key values in the script and raises an
 * error if any of them matches more than one target row; it also stores the rows it reads in the
 * caller's readRows dictionary. ChangesetKeyText and SqlText build the key text and quoted
 * literals used in those messages. ProcessXmlColumn parses one XML cell and applies each XPath
 * rule to it in place, recursing into XML held as text and collecting lookup substitutions in a
 * dictionary the caller supplies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Extensions;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;
using Xml = System.Xml.Linq;

namespace EldeTia.SqlServer.Scripting;

public partial class MicrosoftDataScript : IScript
{
    /// <summary>
    /// Turns the changeset's change log for one table into checks against the
    /// target, and stops the deploy when any change conflicts with it.
    /// </summary>
    private void WriteChangesetCheck(ISqlWriter writer, TableDefinition tableDef, ChangesetStaging changeset)
    {
        // Per-kind totals of the change log's entries for this table; a kind with a zero count
        // emits no classification block below.
        var counts = changeset.CountsFor(tableDef.RequireTable.Id);

        // Deletes are checked back along the relations too.
        var cascadeJoins = tableDef.DeleteEnabled ? CascadeJoins(tableDef).ToList() : [];

        // A table with no logged changes is still checked when deletes are enabled and it has
        // cascade relations, because a parent's delete can leave its rows behind.
        if (counts.Total == 0 && cascadeJoins.Count == 0)
        {
            // The change log says nothing about this table: nothing to check.
            return;
        }

        // The check table's name is derived from the temp table name, so each table's checks get
        // their own variable, declared below as a table variable that lasts only for the batch.
        var tempTable = _component.GetTempTableName(tableDef);
        var check = tempTable + "_CHANGESET";
        var target = GetTableName(tableDef);

        // The columns the company may change.
        var compared = UpdatedColumns(tableDef);

        // Whether any of those columns can be compared: computed columns and
        // columns without an update trigger cannot.
        var hasCompared = compared.Any(u => !u.IsComputed && u.UpdateTrigger);

        var alternateKeys = tableDef.GetAlternativeKeyDefinitions();

        // Passed to every match builder, so the insert, update and delete checks agree on whether
        // a change finds its target row by alternative key or by primary key.
        var byAlternateKey = ChangesetRowIdentity.IdentifiesByAlternateKey(
            _component, tableDef.RequireTable, [.. tableDef.GetPrimaryKeyDefinitions().Select(k => k.Name)]);

        writer.WriteLine("-- Changeset Check : " + tableDef.Name);
        // [ID] keeps the order in which rows were classified, which the report cursor sorts by;
        // [KEY] holds the text from ChangesetKeyText so each conflict can be named.
        writer.WriteLine(
            "DECLARE " + check + " TABLE([ID] INT IDENTITY(1, 1), [CHANGE] VARCHAR(20), [STATUS] VARCHAR(20), [KEY] NVARCHAR(MAX));");
        writer.WriteLine();

        // An insert is a change with an after row and no before row.
        var noBeforeRow = "AND NOT EXISTS (SELECT 1 FROM " + tempTable + " [" + ChangesetBeforeAlias + "] WHERE "
            + ChangesetRows(ChangesetBeforeAlias, "BEFORE") + " "
            + "AND " + ChangesetSameChange(ChangesetBeforeAlias, ChangesetAfterAlias) + ")";

        // --- inserts still wanted, or already made -----------------------------
        if (counts.Inserts > 0)
        {
            // CASE branches are tried in order and the first true one wins. For an insert, a row
            // flagged by ReportedInTarget conflicts, a key missing from the target is still to
            // Apply, a target row equal to the after row is Applied, and a key present with other
            // values conflicts.
            WriteChangesetCheckRow(writer, tableDef, check, "Insert", ChangesetAfterAlias,
                [
                    "WHEN " + ReportedInTarget(tableDef, target, ChangesetAfterAlias, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Conflict'",
                    "WHEN NOT " + InTheTarget(tableDef, target, ChangesetAfterAlias, null, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Apply'",
                    "WHEN " + InTheTarget(tableDef, target, ChangesetAfterAlias, ChangesetAfterAlias, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Applied'",
                    "ELSE 'Conflict'"
                ],
                "FROM " + tempTable + " [" + ChangesetAfterAlias + "]",
                "WHERE " + ChangesetRows(ChangesetAfterAlias, "AFTER") + " " + noBeforeRow);
        }

        // --- updates made by the user, or made again by the company ------------
        if (counts.Updates > 0)
        {
            // An update joins each after row to the before row of the same change. If the target
            // row is gone, it conflicts. Because the after row is compared before the before row,
            // a change whose before and after agree on the compared columns reads as Applied.
            WriteChangesetCheckRow(writer, tableDef, check, "Update", ChangesetAfterAlias,
                [
                    "WHEN " + ReportedInTarget(tableDef, target, ChangesetAfterAlias, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Conflict'",
                    "WHEN NOT " + InTheTarget(tableDef, target, ChangesetAfterAlias, null, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Conflict'",
                    "WHEN " + InTheTarget(tableDef, target, ChangesetAfterAlias, ChangesetAfterAlias, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Applied'",
                    "WHEN " + InTheTarget(tableDef, target, ChangesetAfterAlias, ChangesetBeforeAlias, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Apply'",
                    "ELSE 'Conflict'"
                ],
                "FROM " + tempTable + " [" + ChangesetAfterAlias + "] "
                    + "INNER JOIN " + tempTable + " [" + ChangesetBeforeAlias + "] ON " + ChangesetSameChange(ChangesetBeforeAlias, ChangesetAfterAlias) + " "
                    + "AND " + ChangesetRows(ChangesetBeforeAlias, "BEFORE"),
                "WHERE " + ChangesetRows(ChangesetAfterAlias, "AFTER"));
        }

        // --- deletes made by the user, or by a parent's cascade ----------------
        if (counts.Deletes > 0)
        {
            // A delete is judged on its before row: a row gone from the target counts as Applied,
            // a row still equal to the before row is Apply, and a row changed since then
            // conflicts.
            WriteChangesetCheckRow(writer, tableDef, check, "Delete", ChangesetBeforeAlias,
                [
                    "WHEN " + ReportedInTarget(tableDef, target, ChangesetBeforeAlias, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Conflict'",
                    "WHEN NOT " + InTheTarget(tableDef, target, ChangesetBeforeAlias, null, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Applied'",
                    "WHEN " + InTheTarget(tableDef, target, ChangesetBeforeAlias, ChangesetBeforeAlias, compared, hasCompared, alternateKeys, byAlternateKey) + " THEN 'Apply'",
                    "ELSE 'Conflict'"
                ],
                "FROM " + tempTable + " " + ChangesetDeletes(tableDef), string.Empty);
        }

        // --- a child left behind by its parent's cascade delete ----------------
        //
        // Per relation: a row of the target whose parent the changeset deletes,
        // while the changeset does not delete the row itself.
        foreach (var relationJoin in cascadeJoins)
        {
            // Cascade rows are always Conflict, and their key is read from the target row itself
            // (staged: false), so no change number is shown.
            writer.WriteLine("INSERT INTO " + check + " ([CHANGE], [STATUS], [KEY])");
            writer.WriteLine(
                "SELECT 'Cascade', 'Conflict', " + ChangesetKeyText(tableDef, tableDef.Alias, staged: false));
            writer.WriteLine(
                $"FROM {target} [{tableDef.Alias}]");
            // The join written here must expose the parent under the relation's reference-table
            // alias, since the WHERE below reads that alias's [CHANGE] column.
            WriteCascadeJoin(writer, tableDef, relationJoin);
            writer.WriteLine("WHERE [" + relationJoin.RequireReferenceTable.Alias + "].[CHANGE] = 'DELETE'");
            // A child that the changeset deletes itself is left out, matched by the merge join
            // between its before row and the target row, so only children the cascade would orphan
            // remain.
            writer.WriteLine(
                "AND NOT EXISTS (SELECT 1 FROM " + tempTable + " " + ChangesetDeletes(tableDef)
                + " AND " + MicrosoftGeneralScript.GetMergeOnJoin(tableDef, ChangesetBeforeAlias, tableDef.Alias) + ");");
            writer.WriteLine();
        }

        // --- report ------------------------------------------------------------
        // The check table is filled to its end before anything is reported, so
        // every conflict is named, not only the first.
        var applied = check + "_APPLIED";
        var conflicts = check + "_CONFLICTS";
        var conflict = check + "_CONFLICT";
        var cursor = tableDef.TableAlias + "_CHANGESET_CURSOR";
        // Each conflict line is this prefix plus one "[CHANGE] : [KEY]" value; the table name goes
        // through SqlText because it sits inside a quoted literal.
        var failed = "PRINT 'ERROR: Changeset Conflict : " + SqlText(target) + " : ' + ";

        // Applied rows are only counted and printed; they never stop the deploy.
        writer.WriteLine(
            $"DECLARE {applied} INT = (SELECT COUNT(1) FROM {check} WHERE [STATUS] = 'Applied');");

        writer.WriteLine(
            $"PRINT 'INFO: {tempTable} : Changeset Changes Already Applied : ' + CAST({applied} AS VARCHAR);");

        // The conflicting rows are listed on the message log, one line each, up to
        // the cap.
        writer.WriteLine($"DECLARE {conflicts} INT = (SELECT COUNT(1) FROM {check} WHERE [STATUS] = 'Conflict');");

        writer.WriteLine($"IF ({conflicts} > 0)");
        writer.WriteLine("BEGIN");
        writer.Indentation(true);

        writer.WriteLine($"DECLARE {conflict} NVARCHAR(MAX);");
        // A LOCAL FAST_FORWARD cursor is read-only and forward-only, which is all that the single
        // pass of the loop below needs.
        writer.WriteLine($"DECLARE {cursor} CURSOR LOCAL FAST_FORWARD FOR");
        // TOP caps the printed lines. ORDER BY [ID] lists conflicts in the order they were
        // written: inserts, updates, deletes, then cascades.
        writer.WriteLine(
            $"SELECT TOP ({ChangesetConflictsListed}) [CHANGE] + ' : ' + [KEY] FROM {check} WHERE [STATUS] = 'Conflict' ORDER BY [ID];");
        writer.WriteLine($"OPEN {cursor};");
        writer.WriteLine($"FETCH NEXT FROM {cursor} INTO {conflict};");
        // @@FETCH_STATUS is 0 while the last FETCH returned a row, so the loop ends after the last
        // listed conflict.
        writer.WriteLine("WHILE @@FETCH_STATUS = 0");
        writer.WriteLine("BEGIN");
        writer.Indentation(true);
        writer.WriteLine(failed + conflict + ";");
        writer.WriteLine($"FETCH NEXT FROM {cursor} INTO {conflict};");
        writer.Indentation(false);
        writer.WriteLine("END");
        writer.WriteLine("CLOSE " + cursor + ";");
        writer.WriteLine("DEALLOCATE " + cursor + ";");

        // Any that were not listed are said to be there too, so a log that cannot
        // hold a table's worth of conflicts is not read as a table with only these
        // in it.
        writer.WriteLine($"IF ({conflicts} > {ChangesetConflictsListed})");
        writer.Indentation(true);
        // Example: with 130 conflicts and a cap of 100, 100 lines are printed, followed by one
        // line ending in "30 more".
        writer.WriteLine($"{failed}CAST({conflicts} - {ChangesetConflictsListed} AS VARCHAR) + ' more';");
        writer.Indentation(false);

        // RAISERROR reads % as a format marker, so percent signs in the table name and work item
        // are doubled; %d takes the conflict count, and severity 16 makes it an error.
        writer.WriteLine("RAISERROR(N'Error: %d Changeset Conflicts for Table ["
            + SqlText(tableDef.Name).Replace("%", "%%")
            + "]: the target no longer holds what changeset " + SqlText(changeset.WorkItem).Replace("%", "%%")
            + " changed', 16, 1, " + conflicts + ");");
        // RETURN ends the batch right after the error, so nothing later in it runs once a conflict
        // is found.
        writer.WriteLine("RETURN;");
        writer.Indentation(false);
        writer.WriteLine("END");
        writer.WriteLine();
    }

    /// <summary>
    /// Stops the deploy when the target holds more than one row for an
    /// alternative key the data uses: which row each change means could then
    /// not be told.
    /// </summary>
    private void WriteAlternativeKeyCheck(
        int tableId,
        ISqlWriter writer,
        ISqlComponent component,
        IRowDataSource rowSource,
        Dictionary<int, DataTable> readRows)
    {
        var tableDef = TableFor(tableId);
        // A table that takes no inserts, updates or deletes receives no changes, so it needs no
        // key check.
        if (!tableDef.RequireTable.InsertEnabled
            && !tableDef.RequireTable.UpdateEnabled
            && !tableDef.DeleteEnabled)
        {
            return;
        }

        var altKeys = tableDef.GetAlternativeKeyDefinitions();
        // The check runs only when the table has alternative keys and at least one of its primary
        // key columns is transient.
        if (altKeys.Length == 0 || !tableDef.GetPrimaryKeyDefinitions().Any(pk => pk.Transient))
        {
            return;
        }

        var rows = rowSource.GetTableData(tableDef, component, false);

        // Kept so the rows are not read again.
        readRows[tableId] = rows;

        // If the data lacks any alternative key column, no value tuple can be built, so the check
        // is dropped; the rows stay stored in readRows.
        if (altKeys.Any(k => !rows.Columns.Contains(k.Name)))
        {
            return;
        }

        // One VALUES tuple per data row whose alternative key columns are all non-null, escaped
        // per column in key order. A row with a null key part is skipped, since an equality join
        // never matches NULL.
        var combos = rows.Rows.Cast<DataRow>()
            .Where(row => altKeys.All(k => !row.IsNull(k.Name)))
            .Select(row => "(" + string.Join(", ",
                altKeys.Select(k => MicrosoftGeneralScript.ToEscapedString(row[k.Name], k))) + ")")
            .ToList();

        if (combos.Count == 0)
        {
            return;
        }

        // The variable receives the first offending key as text, or NULL when no key value matches
        // more than one row.
        var banner = $"@{tableDef.TableAlias}_DUPLICATE_KEY";

        var selectLabel = string.Join(", ", altKeys
            .Select(k => $"[TGT].[{k.Name}]"));
        // Each key column's name comes before its value, for example N'CODE = ', [TGT].[CODE], N',
        // ', N'REGION = ', [TGT].[REGION]. CONCAT treats a NULL as empty text.
        var concatArgs = string.Join(", N', ', ", altKeys
            .Select(k => $"N'{SqlText(k.Name)} = ', [TGT].[{k.Name}]"));
        var joinOnColumns = string.Join(" AND ", altKeys
            .Select(k => $"[{tableDef.Alias}].[{k.Name}] = [TGT].[{k.Name}]"));

        // The schema is left out of the bracketed name when the definition has none.
        var tableName = string.IsNullOrEmpty(tableDef.Schema)
            ? "[" + tableDef.Name + "]"
            : $"[{tableDef.Schema}].[{tableDef.Name}]";

        writer.WriteLine("-- Check " + _component.GetTempTableName(tableDef) + " Alternative Keys Identify One Row");
        writer.WriteLine("DECLARE " + banner + " NVARCHAR(4000) = (");
        writer.Indentation(true);
        // Only one duplicate is named; with no ORDER BY, which one is not fixed.
        writer.WriteLine("SELECT TOP 1 CONCAT(" + concatArgs + ")");
        writer.WriteLine("FROM (VALUES");
        writer.Indentation(true);
        for (int i = 0; i < combos.Count; i++)
        {
            // Every tuple but the last ends with a comma, as the VALUES list requires.
            writer.WriteLine(combos[i] + (i < combos.Count - 1 ? "," : ""));
        }

        writer.Indentation(false);
        writer.WriteLine(
            ") AS TGT(" + string.Join(", ", altKeys.Select(k => "[" + k.Name + "]")) + ")");
        // The LEFT JOIN keeps a tuple with no target match as a single row, which counts 1 and
        // passes. Example: CODE 'A' held by two target rows yields two rows, a count of 2, and the
        // banner "CODE = A".
        writer.WriteLine(
            $"LEFT JOIN {tableName} [{tableDef.Alias}]");
        writer.WriteLine(
            "ON " + joinOnColumns);
        // Grouping by the tuple columns counts the joined rows per key value; HAVING keeps only
        // the values with more than one.
        writer.WriteLine("GROUP BY " + selectLabel);
        writer.WriteLine("HAVING COUNT(1) > 1);");
        writer.Indentation(false);
        writer.WriteLine("IF (" + banner + " IS NOT NULL)");
        writer.WriteLine("BEGIN");
        writer.Indentation(true);
        // %s takes the banner, so the message names the key values. The table name's percent signs
        // are doubled, and template''s is the SQL escape for a single quote.
        writer.WriteLine(
            "RAISERROR(N'Error: Table [" + SqlText(tableDef.Name).Replace("%", "%%")
            + "]: more than one row holds %s, so which row each change means cannot be told. "
            + "Make the key unique, or correct the template''s alternative key, then deploy again." + "', 16, 1, " + banner + ");");
        writer.WriteLine("RETURN;");
        writer.Indentation(false);
        writer.WriteLine("END");
        writer.WriteLine();
    }

    /// <summary>
    /// What a changeset check shows for a row of <paramref name="tableDef"/>: its
    /// alternative key, or its primary key where it has none, each key marked
    /// with its name.
    /// </summary>
    private static string ChangesetKeyText(TableDefinition tableDef, string alias, bool staged)
    {
        // A table without alternative keys is named by its primary key instead; if it has neither,
        // the identity text is N''.
        var alternateKeys = tableDef.GetAlternativeKeyDefinitions();
        if (alternateKeys.Length == 0)
        {
            alternateKeys = tableDef.GetPrimaryKeyDefinitions();
        }

        var parts = new List<string>();
        foreach (var key in alternateKeys)
        {
            // Dates are shown as SQL Server writes them (style 121), not as the
            // client formats them.
            var style = SqlServerDataTypeHelper.IsDateTimeType(key.DataType) || SqlServerDataTypeHelper.IsDateTime2Type(key.DataType)
                        || SqlServerDataTypeHelper.IsDateType(key.DataType) || SqlServerDataTypeHelper.IsTimeType(key.DataType) ? ", 121" : string.Empty;
            // ISNULL stops a NULL key part from turning the whole concatenation NULL and shows the
            // text NULL instead. Example: ID 5 gives "[ID] = 5", and a date in style 121 reads
            // yyyy-mm-dd hh:mi:ss.mmm.
            parts.Add($"N'[{SqlText(key.Name)}] = ' + ISNULL(CONVERT(NVARCHAR(MAX), [{alias}].[{key.Name}]{style}), N'NULL')");
        }

        // Parts are joined with a comma, for example "[CODE] = A, [REGION] = 1".
        var identity = parts.Count > 0 ? string.Join(" + N', ' + ", parts) : "N''";
        // Staged rows carry their change number, giving for example "Change 3 : [ID] = 5"; a
        // target row, passed with staged false, gets the key text alone.
        return staged
            ? $"N'Change ' + CAST([{alias}].[DS_CHANGESET_CHANGE] AS NVARCHAR(10)) + N' : ' + {identity}"
            : identity;
    }

    /// <summary>
    /// A string literal: the text with each quote doubled.
    /// </summary>
    private static string SqlText(string text)
    {
        // A null text gives an empty literal body; for example, it's becomes it''s.
        return (text ?? string.Empty).Replace("'", "''");
    }

    private void ProcessXmlColumn(IRowDataSource rowSource, IDbConnection conn, string schema, ColumnDefinition columnDefinition, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, DataRow row, StringBuilder? line = null)
    {
        // A column that reaches this method must carry an XML definition; otherwise the call fails
        // at once.
        var xmlInfo = columnDefinition.XmlColumn
            ?? throw new InvalidOperationException($"Column '{columnDefinition.Name}' has no Xml definition.");

        // The cell is parsed whole. A cell that is not well-formed XML, such as an empty or DBNull
        // value, makes Parse throw an XmlException that is not caught here.
        var xmldoc = Xml.XDocument.Parse(row[columnDefinition.Name].ToString() ?? string.Empty);

        // Each XPath rule edits the same parsed document in place, so a later rule sees what
        // earlier rules wrote.
        foreach (var xpath in xmlInfo.Xpaths)
        {
            ProcessXmlColumnXpath(rowSource, conn, schema, xmlSubstitutions, xmldoc, xpath);
        }

        // Without a line, the call only fills the substitution dictionary. With one, it appends
        // the rewritten document, unindented and escaped for the column.
        if (line != null)
        {
            line.Append(MicrosoftGeneralScript.ToEscapedString(xmldoc.ToString(Xml.SaveOptions.DisableFormatting), columnDefinition));
        }
    }

    private void ProcessXmlColumnXpath(IRowDataSource rowSource, IDbConnection conn, string schema, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, Xml.XDocument xmldoc, XmlColumnXpath xpath)
    {
        // Child rules describe XML stored as text inside the selected nodes. Each selected value
        // is parsed as its own document, the child rule is applied to it recursively, and the
        // result is written back as text.
        if (xpath.Xpaths.Count > 0)
        {
            foreach (var child in xpath.Xpaths)
            {
                // The select is evaluated again for each child rule, so each child sees what
                // earlier children wrote back; the select must pick nodes, since a numeric or
                // boolean result fails this cast.
                IEnumerable selectedNodes = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                if ("Attribute".Equals(xpath.Type))
                {
                    // Cast throws if the selection holds anything but attributes, so the select of
                    // an Attribute rule must name only attributes.
                    foreach (Xml.XAttribute? xmlAttribute in selectedNodes.Cast<Xml.XAttribute>())
                    {
                        if (xmlAttribute != null)
                        {
                            try
                            {
                                var xmldocChild = Xml.XDocument.Parse(xmlAttribute.Value);
                                ProcessXmlColumnXpath(rowSource, conn, schema, xmlSubstitutions, xmldocChild, child);
                                var childStringBuilder = new StringBuilder();
                                // XDocument.ToString leaves out the XML declaration, so a
                                // configured declaration is put back in front.
                                if (!string.IsNullOrEmpty(xpath.Declaration))
                                {
                                    childStringBuilder.Append(xpath.Declaration);
                                }

                                childStringBuilder.Append(xmldocChild.ToString(Xml.SaveOptions.DisableFormatting));
                                xmlAttribute.Value = childStringBuilder.ToString();
                            }
                            catch (System.Xml.XmlException e)
                            {
                                // Invalid inner XML is logged and the attribute is left as it was;
                                // processing moves on to the next attribute.
                                Log.LogWarning(e, "Nested Xpath Attribute Select {Select} contains invalid Xml: {Value}", xpath.Select, xmlAttribute.Value);
                            }
                        }
                        else
                        {
                            Log.LogWarning("Xpath Attribute Select {Select} selected null attribute at: {Value}", xpath.Select, selectedNodes.ToString());
                        }
                    }
                }
                else if ("Element".Equals(xpath.Type))
                {
                    // The selection is materialized because it is enumerated twice below, once for
                    // elements and once for text nodes.
                    var selectedNodeL = selectedNodes as IList<object> ?? selectedNodes.Cast<object>().ToList();
                    foreach (var node in selectedNodeL.OfType<Xml.XElement>())
                    {
                        if (node != null)
                        {
                            // Only the direct text nodes of a selected element are parsed as inner
                            // XML, each on its own; its child elements are not.
                            foreach (var nChild in node.Nodes().OfType<Xml.XText>())
                            {
                                if (nChild != null)
                                {
                                    var value = nChild.Value;
                                    try
                                    {
                                        var xmldocChild = Xml.XDocument.Parse(value);
                                        ProcessXmlColumnXpath(rowSource, conn, schema, xmlSubstitutions, xmldocChild, child);
                                        nChild.Value = xmldocChild.ToString(Xml.SaveOptions.DisableFormatting);
                                    }
                                    catch (System.Xml.XmlException e)
                                    {
                                        Log.LogWarning(e, "Nested Element Xpath Select {Select} contains invalid Xml: {Value}", xpath.Select, value);
                                    }
                                }
                            }
                        }
                    }

                    // Text nodes that the select picks directly, as with text(), are handled the
                    // same way.
                    foreach (var node in selectedNodeL.OfType<Xml.XText>())
                    {
                        if (node != null)
                        {
                            var value = node.Value;
                            try
                            {
                                var xmldocChild = Xml.XDocument.Parse(value);
                                ProcessXmlColumnXpath(rowSource, conn, schema, xmlSubstitutions, xmldocChild, child);
                                node.Value = xmldocChild.ToString(Xml.SaveOptions.DisableFormatting);
                            }
                            catch (System.Xml.XmlException e)
                            {
                                Log.LogWarning(e, "Nested Element Xpath Select {Select} contains invalid Xml: {Value}", xpath.Select, value);
                            }
                        }
                    }
                }
            }
        }

        // Lookups replace the selected values with keys taken from lookup rows, and record for
        // each key what it stands for.
        if (xpath.Lookups.Count > 0)
        {
            XmlSubstitutionResult substitutionResult;
            // Results are kept per select string, so every document that uses the same select adds
            // to one shared result.
            if (!xmlSubstitutions.TryGetValue(xpath.Select, out substitutionResult!))
            {
                substitutionResult = new XmlSubstitutionResult();
                xmlSubstitutions.Add(xpath.Select, substitutionResult);
            }

            foreach (var lookup in xpath.Lookups)
            {
                var lookupData = XpathLookupResults(rowSource, conn, xpath.Select, xpath.Type, schema, lookup, xmldoc, substitutionResult);
                // The select is evaluated anew after each lookup. A node replaced by an earlier
                // lookup now holds that key, so later lookups compare against the key, not the
                // original value.
                IEnumerable selectedNodes = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                if ("Attribute".Equals(xpath.Type))
                {
                    foreach (Xml.XAttribute attribute in selectedNodes)
                    {
                        // The first lookup row whose lookup column, as text, equals the attribute
                        // value exactly (ordinal, case-sensitive) is used; an attribute with no
                        // match is left unchanged.
                        var dataRow = lookupData.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == attribute.Value).FirstOrDefault();
                        if (dataRow != null)
                        {
                            var keyBuilder = new StringBuilder();
                            foreach (var criteria in lookup.Criterias)
                            {
                                var value = dataRow[criteria.Column];
                                if (value == null)
                                {
                                    value = System.String.Empty;
                                }

                                keyBuilder.Append(value);
                            }

                            // The key is the matched lookup row's HASHBYTES column, converted to
                            // text.
                            var key = Convert.ToString(dataRow["HASHBYTES"]) ?? string.Empty;
                            // A reference is recorded every time the key is met, not only the
                            // first time.
                            if (lookup.ReferenceId != null)
                            {
                                substitutionResult.AddLookupReference(key, lookup);
                            }

                            // Only the first occurrence of a key stores its lookup value and
                            // criteria values; later matches from any node or lookup reuse that
                            // entry.
                            if (!substitutionResult.ContainsKey(key))
                            {
                                substitutionResult.AddKey(key, lookup.Column, dataRow[lookup.Column]!);
                                foreach (var criteria in lookup.Criterias)
                                {
                                    substitutionResult.AddCriteria(key, criteria.Column, dataRow.Field<object>(criteria.Column)!);
                                }

                            }

                            // The attribute now holds the key in place of the looked-up value, and
                            // the rewritten document is what ProcessXmlColumn serializes.
                            attribute.SetValue(key);

                        }
                    }
                }
                else if ("Element".Equals(xpath.Type))
                {
                    // Materialized for the same reason as above: the selection is enumerated
                    // twice.
                    var selectedNodeL = selectedNodes as IList<object> ?? selectedNodes.Cast<object>().ToList();
                    foreach (var node in selectedNodeL.OfType<Xml.XElement>())
                    {
                        if (node != null)
                        {
                            foreach (var text in node.Nodes().OfType<Xml.XText>())
                            {
                                // Each direct text node of a selected element is matched and
                                // replaced on its own, by the same rules as attributes.
                                var dataRow = lookupData.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == text.Value).FirstOrDefault();
                                if (dataRow != null)
                                {
                                    var key = Convert.ToString(dataRow["HASHBYTES"]) ?? string.Empty;
                                    if (lookup.ReferenceId != null)
                                    {
                                        substitutionResult.AddLookupReference(key, lookup);
                                    }

                                    if (!substitutionResult.ContainsKey(key))
                                    {
                                        substitutionResult.AddKey(key, lookup.Column, dataRow[lookup.Column]!);
                                        foreach (var criteria in lookup.Criterias)
                                        {
                                            substitutionResult.AddCriteria(key, criteria.Column, dataRow.Field<object>(criteria.Column)!);
                                        }
                                    }

                                    text.Value = key;
                                }
                            }
                        }
                    }

                    // Text nodes that the select picks directly are matched and replaced the same
                    // way.
                    foreach (var text in selectedNodeL.OfType<Xml.XText>())
                    {
                        if (text != null)
                        {
                            var dataRow = lookupData.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == text.Value).FirstOrDefault();
                            if (dataRow != null)
                            {
                                var key = Convert.ToString(dataRow["HASHBYTES"]) ?? string.Empty;
                                if (lookup.ReferenceId != null)
                                {
                                    substitutionResult.AddLookupReference(key, lookup);
                                }

                                if (!substitutionResult.ContainsKey(key))
                                {
                                    substitutionResult.AddKey(key, lookup.Column, dataRow[lookup.Column]!);
                                    foreach (var criteria in lookup.Criterias)
                                    {
                                        substitutionResult.AddCriteria(key, criteria.Column, dataRow.Field<object>(criteria.Column)!);
                                    }
                                }

                                text.Value = key;
                            }
                        }
                    }
                }
            }
        }
    }
}
