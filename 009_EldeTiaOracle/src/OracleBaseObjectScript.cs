/*
 * Builds Oracle deployment script text through an ISqlWriter for tables, views, triggers,
 * functions and procedures, and also handles grants, template options, placeholder substitution
 * and a metadata header. Each object generator first records on the writer whether the supplied
 * DataTable had any rows (ComponentNotFound) and builds the quoted object name. It then writes
 * either a guarded PL/SQL drop block, or the DDL text from the table's first column followed by
 * '/' and a block that prints a message. Tables are the exception: their drop block is always
 * written, and the create part follows it. DDL text passes through WriteDdl and SplitToLines, and
 * every message is printed with dbms_output.put_line.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.Model;
using ISqlWriter = EldeTia.Database.ISqlWriter;
using ObjectScripter = EldeTia.Database.ObjectScripter;

namespace EldeTia.Oracle;

public abstract class OracleBaseObjectScript
{
  private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

  /// <summary>
  /// Replaces every occurrence of each variable key in value with that variable's value after
  /// doubling single quotes, so O'Brien is inserted as O''Brien. Keys are applied one after
  /// another, in the dictionary's enumeration order, to the text already substituted, so text
  /// inserted for an earlier key can itself be matched by a later key. Matching is ordinal and
  /// case-sensitive.
  /// </summary>
  protected static string SubstituteVariables(EldeTia.Repository.Model.ISqlComponent component,
    string value)
  {
    // Null, empty or whitespace-only input is returned as is, without reading Variables.
    if (string.IsNullOrWhiteSpace(value))
    {
      return value;
    }

    string substitutedValue = value;

    if (component.Variables is not null)
    {
      foreach (KeyValuePair<string, string> variable in component.Variables)
      {
        // Escape the variable value to prevent SQL injection
        string escapedValue = variable.Value?.Replace("'", "''") ?? string.Empty;

        // A key whose value is null is replaced by an empty string, which deletes the key from the
        // text.
        substitutedValue = substitutedValue.Replace(variable.Key, escapedValue);
      }
    }

    return substitutedValue;
  }



  /// <summary>
  /// Writes a drop block for the table and, unless deleteOnly is set or the DataTable is empty, the
  /// table's DDL after it. With schema HR and table EMP the name becomes "HR"."EMP"; with a blank
  /// schema it is just "EMP".
  /// </summary>
  protected static void GenerateTableScript(string schema, string table, DataTable dataTable, ISqlWriter writer, ObjectScripter.ScripterOptions options, bool deleteOnly)
  {
    // ComponentNotFound is state on the shared writer: it stays set after this call, and below it
    // decides whether the create part is written.
    writer.ComponentNotFound = dataTable.Rows.Count == 0;

    writer.WriteLine("BEGIN");
    writer.Indentation(true);

		StringBuilder tableNameBuilder = new();
		// A blank or whitespace schema leaves the name unqualified, so Oracle resolves it in the
		// session's current schema.
		if (!string.IsNullOrWhiteSpace(schema))
		{
			tableNameBuilder.Append('"');
			tableNameBuilder.Append(schema);
			tableNameBuilder.Append("\".");
		}
		tableNameBuilder.Append('"');
		tableNameBuilder.Append(table);
		tableNameBuilder.Append('"');

		string qualifiedTableName = tableNameBuilder.ToString();
		// The same builder is cleared and reused for the EXECUTE IMMEDIATE statement, which embeds
		// the quoted name inside a single-quoted literal.
		tableNameBuilder.Clear();
		// DROP TABLE runs through EXECUTE IMMEDIATE because DDL cannot appear directly inside a
		// PL/SQL block.
		tableNameBuilder.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
		tableNameBuilder.Append(qualifiedTableName);
		tableNameBuilder.Append("';");
		writer.WriteLine(tableNameBuilder.ToString());
		tableNameBuilder.Clear();

		writer.WriteLine($"dbms_output.put_line('INFO: Dropped Table : {qualifiedTableName}');");

    // The Indentation(true) and Indentation(false) calls are paired, so the writer is back at its
    // starting level by END;. Here EXCEPTION is outdented to line up with BEGIN.
    writer.Indentation(false);
    writer.WriteLine("EXCEPTION");
    writer.Indentation(true);
    writer.WriteLine("WHEN OTHERS THEN");
    writer.Indentation(true);
    // Only the error with SQLCODE -942 (ORA-00942, table or view does not exist) is swallowed, so
    // the script still runs where the table is absent; any other failure is re-raised.
    writer.WriteLine("IF SQLCODE != -942 THEN");
    writer.Indentation(true);
    writer.WriteLine("RAISE;");
    writer.Indentation(false);
    writer.WriteLine("END IF;");
    writer.Indentation(false);
    writer.Indentation(false);
    writer.WriteLine("END;");
    // The '/' ends the PL/SQL block, so a SQL*Plus-style runner executes the drop before the DDL
    // that follows.
    writer.WriteLine("/");

    // The create part needs both a create request and at least one DDL row; with no rows only the
    // drop is written.
    if (!deleteOnly && !writer.ComponentNotFound)
    {
      WriteDdl(writer, dataTable);
			// The '/' terminates the DDL text, and a separate anonymous block then prints the
			// created message.
			writer.WriteLine("/");
			writer.WriteLine("BEGIN");
			writer.Indentation(true);
			writer.WriteLine($"dbms_output.put_line('INFO: Created Table : {qualifiedTableName}');");
			writer.Indentation(false);
			writer.WriteLine("END;");
		}
	}

  /// <summary>
  /// Writes the text in column 0 of every row, line by line. Leading blank lines are dropped until
  /// the first non-blank line, which is left-trimmed. After that every line is written unchanged,
  /// including blank lines and lines from later rows, because first is tracked across all rows
  /// rather than per row. For "\n  CREATE VIEW V AS\n\n  SELECT 1" the output is "CREATE VIEW V
  /// AS", "" and "  SELECT 1".
  /// </summary>
  private static void WriteDdl(ISqlWriter writer, DataTable results)
  {
    bool first = true;
    foreach (DataRow row in results.Rows)
    {
      // A DBNull cell converts to an empty string, which yields no lines.
      foreach (string line in SplitToLines(Convert.ToString(row[0])))
      {
        if (!first || !string.IsNullOrWhiteSpace(line))
        {
          if (first)
          {
            writer.WriteLine(line.TrimStart());
            first = false;
          }
          else
          {
            writer.WriteLine(line);
          }
        }
      }
    }
  }

  /// <summary>
  /// Unlike tables, a view gets either a drop or a create, not both. The drop block is chosen when
  /// deleteOnly is set or no DDL rows came back; otherwise only the DDL and its message block are
  /// written.
  /// </summary>
  protected static void GenerateViewScript(string schema, string view, DataTable dataTable, ISqlWriter writer, ObjectScripter.ScripterOptions options, bool deleteOnly)
  {
    writer.ComponentNotFound = dataTable.Rows.Count == 0;

		StringBuilder viewNameBuilder = new();
		if (!string.IsNullOrWhiteSpace(schema))
		{
			viewNameBuilder.Append('"');
			viewNameBuilder.Append(schema);
			viewNameBuilder.Append("\".");
		}
		viewNameBuilder.Append('"');
		viewNameBuilder.Append(view);
		viewNameBuilder.Append('"');

		string qualifiedViewName = viewNameBuilder.ToString();
		viewNameBuilder.Clear();

		// An empty DataTable takes the drop path just as deleteOnly does, so a missing view
		// produces a drop script rather than nothing.
		if (deleteOnly || writer.ComponentNotFound)
    {
      writer.WriteLine("BEGIN");
      writer.Indentation(true);
			viewNameBuilder.Append("EXECUTE IMMEDIATE 'DROP VIEW ");
			viewNameBuilder.Append(qualifiedViewName);
			viewNameBuilder.Append("';");
			writer.WriteLine(viewNameBuilder.ToString());
			viewNameBuilder.Clear();

			writer.WriteLine($"dbms_output.put_line('INFO: Dropped View : {qualifiedViewName}');");

      writer.Indentation(false);
      writer.WriteLine("EXCEPTION");
      writer.Indentation(true);
      writer.WriteLine("WHEN OTHERS THEN");
      writer.Indentation(true);
      // The same -942 code as for tables is ignored, since Oracle reports a missing view with
      // ORA-00942 as well.
      writer.WriteLine("IF SQLCODE != -942 THEN");
      writer.Indentation(true);
      writer.WriteLine("RAISE;");
      writer.Indentation(false);
      writer.WriteLine("END IF;");
      writer.Indentation(false);
      writer.Indentation(false);
      writer.WriteLine("END;");
    }
    else
    {
      WriteDdl(writer, dataTable);
			writer.WriteLine("/");
			writer.WriteLine("BEGIN");
			writer.Indentation(true);
			writer.WriteLine($"dbms_output.put_line('INFO: Created View : {qualifiedViewName}');");
			writer.Indentation(false);
			writer.WriteLine("END;");
		}
	}

  /// <summary>
  /// Lazily splits input with StringReader.ReadLine, which treats \r\n, \n and \r all as line ends
  /// and drops them. Null and empty input yield no lines, and the reader is disposed when
  /// enumeration finishes or is abandoned.
  /// </summary>
  private static IEnumerable<string> SplitToLines(string input)
  {
    if (input is null)
    {
      yield break;
    }

    using StringReader reader = new(input);
    while (reader.ReadLine() is { } line)
    {
      yield return line;
    }
  }

  /// <summary>
  /// Follows the same drop-or-create choice as the view generator and differs only in the object
  /// keyword and the ignored error code.
  /// </summary>
  protected static void GenerateTriggerScript(string schema, string trigger, DataTable dataTable, ISqlWriter writer, ObjectScripter.ScripterOptions options, bool deleteOnly)
  {
    writer.ComponentNotFound = dataTable.Rows.Count == 0;

		StringBuilder triggerNameBuilder = new();
		if (!string.IsNullOrWhiteSpace(schema))
		{
			triggerNameBuilder.Append('"');
			triggerNameBuilder.Append(schema);
			triggerNameBuilder.Append("\".");
		}
		triggerNameBuilder.Append('"');
		triggerNameBuilder.Append(trigger);
		triggerNameBuilder.Append('"');

		string qualifiedTriggerName = triggerNameBuilder.ToString();
		triggerNameBuilder.Clear();

		if (deleteOnly || writer.ComponentNotFound)
    {
      writer.WriteLine("BEGIN");
      writer.Indentation(true);
			triggerNameBuilder.Append("EXECUTE IMMEDIATE 'DROP TRIGGER ");
			triggerNameBuilder.Append(qualifiedTriggerName);
			triggerNameBuilder.Append("';");
			writer.WriteLine(triggerNameBuilder.ToString());
			triggerNameBuilder.Clear();

			writer.WriteLine($"dbms_output.put_line('INFO: Dropped Trigger : {qualifiedTriggerName}');");

      writer.Indentation(false);
      writer.WriteLine("EXCEPTION");
      writer.Indentation(true);
      writer.WriteLine("WHEN OTHERS THEN");
      writer.Indentation(true);
      // Only SQLCODE -4080 (ORA-04080, trigger does not exist) is ignored when dropping a trigger;
      // other errors are re-raised.
      writer.WriteLine("IF SQLCODE != -4080 THEN");
      writer.Indentation(true);
      writer.WriteLine("RAISE;");
      writer.Indentation(false);
      writer.WriteLine("END IF;");
      writer.Indentation(false);
      writer.Indentation(false);
      writer.WriteLine("END;");
    }
    else
    {
      WriteDdl(writer, dataTable);
			writer.WriteLine("/");
			writer.WriteLine("BEGIN");
			writer.Indentation(true);
			writer.WriteLine($"dbms_output.put_line('INFO: Created Trigger : {qualifiedTriggerName}');");
			writer.Indentation(false);
			writer.WriteLine("END;");
		}
	}

  protected static void GenerateFunctionScript(string schema, string function, DataTable dataTable, ISqlWriter writer, ObjectScripter.ScripterOptions options, bool deleteOnly)
  {
    writer.ComponentNotFound = dataTable.Rows.Count == 0;

		StringBuilder functionNameBuilder = new();
		if (!string.IsNullOrWhiteSpace(schema))
		{
			functionNameBuilder.Append('"');
			functionNameBuilder.Append(schema);
			functionNameBuilder.Append("\".");
		}
		functionNameBuilder.Append('"');
		functionNameBuilder.Append(function);
		functionNameBuilder.Append('"');

		string qualifiedFunctionName = functionNameBuilder.ToString();
		functionNameBuilder.Clear();

		if (deleteOnly || writer.ComponentNotFound)
    {
      writer.WriteLine("BEGIN");
      writer.Indentation(true);
			functionNameBuilder.Append("EXECUTE IMMEDIATE 'DROP FUNCTION ");
			functionNameBuilder.Append(qualifiedFunctionName);
			functionNameBuilder.Append("';");
			writer.WriteLine(functionNameBuilder.ToString());
			functionNameBuilder.Clear();

			writer.WriteLine($"dbms_output.put_line('INFO: Dropped Function : {qualifiedFunctionName}');");

      writer.Indentation(false);
      writer.WriteLine("EXCEPTION");
      writer.Indentation(true);
      writer.WriteLine("WHEN OTHERS THEN");
      writer.Indentation(true);
      // -4043 (ORA-04043, object does not exist) is the code Oracle gives for dropping a missing
      // function or procedure, so only that error is suppressed.
      writer.WriteLine("IF SQLCODE != -4043 THEN");
      writer.Indentation(true);
      writer.WriteLine("RAISE;");
      writer.Indentation(false);
      writer.WriteLine("END IF;");
      writer.Indentation(false);
      writer.Indentation(false);
      writer.WriteLine("END;");
    }
    else
    {
      WriteDdl(writer, dataTable);
			writer.WriteLine("/");
			writer.WriteLine("BEGIN");
			writer.Indentation(true);
			writer.WriteLine($"dbms_output.put_line('INFO: Created Function : {qualifiedFunctionName}');");
			writer.Indentation(false);
			writer.WriteLine("END;");
		}
	}

  /// <summary>
  /// Procedure variant of the drop-or-create generator; on drop it ignores the same -4043 code as
  /// functions.
  /// </summary>
  protected static void GenerateProcedureScript(string schema, string procedure, DataTable dataTable, ISqlWriter writer, ObjectScripter.ScripterOptions options, bool deleteOnly)
  {
    writer.ComponentNotFound = dataTable.Rows.Count == 0;

		StringBuilder procedureNameBuilder = new();
		if (!string.IsNullOrWhiteSpace(schema))
		{
			procedureNameBuilder.Append('"');
			procedureNameBuilder.Append(schema);
			procedureNameBuilder.Append("\".");
		}
		procedureNameBuilder.Append('"');
		procedureNameBuilder.Append(procedure);
		procedureNameBuilder.Append('"');

		string qualifiedProcedureName = procedureNameBuilder.ToString();
		procedureNameBuilder.Clear();

		if (deleteOnly || writer.ComponentNotFound)
    {
      writer.WriteLine("BEGIN");
      writer.Indentation(true);
			procedureNameBuilder.Append("EXECUTE IMMEDIATE 'DROP PROCEDURE ");
			procedureNameBuilder.Append(qualifiedProcedureName);
			procedureNameBuilder.Append("';");
			writer.WriteLine(procedureNameBuilder.ToString());
			procedureNameBuilder.Clear();

			writer.WriteLine($"dbms_output.put_line('INFO: Dropped Procedure : {qualifiedProcedureName}');");

      writer.Indentation(false);
      writer.WriteLine("EXCEPTION");
      writer.Indentation(true);
      writer.WriteLine("WHEN OTHERS THEN");
      writer.Indentation(true);
      writer.WriteLine("IF SQLCODE != -4043 THEN");
      writer.Indentation(true);
      writer.WriteLine("RAISE;");
      writer.Indentation(false);
      writer.WriteLine("END IF;");
      writer.Indentation(false);
      writer.Indentation(false);
      writer.WriteLine("END;");
    }
    else
    {
      WriteDdl(writer, dataTable);
			writer.WriteLine("/");
			writer.WriteLine("BEGIN");
			writer.Indentation(true);
			writer.WriteLine($"dbms_output.put_line('INFO: Created Procedure : {qualifiedProcedureName}');");
			writer.Indentation(false);
			writer.WriteLine("END;");
		}
	}

  /// <summary>
  /// Copies recognised template options onto scripterOptions. Names are matched after ToUpper, and
  /// unknown names are skipped. Options are applied in list order, so a name that appears twice
  /// ends with its last value.
  /// </summary>
  protected static void ApplyOptions(ObjectScripter.ScripterOptions scripterOptions, List<EldeTia.Templates.Model.Option> options)
  {
    foreach (EldeTia.Templates.Model.Option option in options)
    {
      switch (option.Name.ToUpper())
      {
        case "PERMISSIONS":
          // bool.TryParse yields false for text other than true or false (in any case), so an
          // unparsable value turns the option off instead of keeping its previous setting; the
          // same holds for the other boolean options.
          bool.TryParse(option.Value, out bool perms);
          scripterOptions.Permissions = perms;
          break;
        case "SERVEROUTPUT":
          // SERVEROUTPUT is on only for the text ON in any case; every other value, including
          // null, turns it off.
          scripterOptions.ServerOutput = "ON".Equals(option.Value, StringComparison.OrdinalIgnoreCase);
          break;
        case "NOCOLLATION":
          bool.TryParse(option.Value, out bool noCol);
          scripterOptions.NoCollation = noCol;
          break;
        case "ANSIPADDING":
          bool.TryParse(option.Value, out bool ansiPad);
          scripterOptions.AnsiPadding = ansiPad;
          break;
        case "INDEXES":
          bool.TryParse(option.Value, out bool indexes);
          scripterOptions.Indexes = indexes;
          break;
        case "ALTER":
          bool.TryParse(option.Value, out bool alter);
          scripterOptions.CreateOrAlter = alter;
          break;
      }
    }
  }

  /// <summary>
  /// Writes one grant statement per non-blank line of column 0 in each row, between a leading '/'
  /// and a summary block. When there are no rows nothing at all is written, not even the '/'.
  /// </summary>
  protected static void GenerateGrantsScript(string schema, string objectName, DataTable dataTable, ISqlWriter writer, ObjectScripter.ScripterOptions options, bool deleteOnly)
  {
    if (dataTable.Rows.Count == 0)
    {
      return;
    }

    int grantCount = 0;
    // The leading '/' runs any preceding PL/SQL block before the grants start, such as the message
    // block that the create paths end with END; and no '/'.
    writer.WriteLine("/");

		foreach (DataRow row in dataTable.Rows)
		{
			string text = Convert.ToString(row[0]) ?? string.Empty;
			// Splitting on '\n' alone leaves a trailing '\r' from CRLF text, which Trim removes
			// along with other surrounding whitespace.
			foreach (string rawLine in text.Split('\n'))
			{
				string trimmedLine = rawLine.Trim();
				if (trimmedLine.Length == 0)
				{
					continue;
				}

				StringBuilder formattedGrantBuilder = new();
				formattedGrantBuilder.Append(trimmedLine);
				// A missing semicolon is appended, so "GRANT SELECT ON T TO U" and "GRANT SELECT
				// ON T TO U;" both come out as the latter. grantCount counts written lines: text
				// with two grant lines and one blank line gives 2.
				if (!trimmedLine.EndsWith(";"))
				{
					formattedGrantBuilder.Append(';');
				}

				writer.WriteLine(formattedGrantBuilder.ToString());
				grantCount++;
			}
		}

		writer.WriteLine("BEGIN");
		writer.Indentation(true);
		writer.WriteLine($"dbms_output.put_line('INFO: Applied {grantCount} Grants On : \"{schema}\".\"{objectName}\"');");
		writer.Indentation(false);
		writer.WriteLine("END;");
		// The closing '/' makes the summary block run on its own.
		writer.WriteLine("/");
	}

  /// <summary>
  /// Writes a comment header that holds the script metadata as single-line JSON.
  /// UnsafeRelaxedJsonEscaping leaves characters such as &lt;, &gt;, &amp;, ' and non-ASCII letters
  /// unescaped, so the JSON reads as typed. A rollback script also gets a banner, the UTC
  /// generation time in the invariant universal sortable pattern (date, time and a trailing Z) and
  /// the environment name. Both forms end with the same ruler line.
  /// </summary>
  protected static void WriteNotice(ISqlWriter writer, string environment, ScriptMetadata metadata, bool isRollbackScript)
  {
    var jsonOptions = new JsonSerializerOptions
    {
      WriteIndented = false,
      Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    string metadataJson = JsonSerializer.Serialize(metadata, jsonOptions);

    if (isRollbackScript)
    {
      writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
      writer.WriteRawLine("-- Metadata: " + metadataJson);
      writer.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
      writer.WriteLine("-- Environment: " + environment);
    }
    else
    {
      writer.WriteLine("-- =================================================================================");
			writer.WriteRawLine("-- Metadata: " + metadataJson);
		}
		writer.WriteLine("-- =================================================================================");
	}
}
