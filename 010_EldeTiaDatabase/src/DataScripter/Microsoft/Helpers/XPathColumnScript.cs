/*
 * Writes a commented SQL script for one XML column through an ISqlWriter. WriteXmlColumnSql writes
 * a banner that lists the substitutions, an EXEC call with the column's options, and a DECLARE of
 * an XML variable. It then hands each XPath to WriteXpathSql and closes with a SET statement.
 * WriteXpathSql recurses into child XPaths, or calls WriteLookupSql once per lookup. All generated
 * names come from two-digit counters, so one ref index is threaded through every XPath call and
 * keeps the names unique within a column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;

namespace EldeTia.Database.DataScripter.Microsoft.Helpers
{
    /// <summary>
    /// Stateless; every value in the script comes from the arguments and the writer's own
    /// indentation.
    /// </summary>
    public static class XPathColumnScript
    {
        public static void WriteXmlColumnSql(ISqlWriter writer, TableDefinition table, ColumnDefinition column, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, int columnIndex)
        {
            // The alias has "#" replaced by "Temp" and is prefixed with "t", so an alias "#Orders"
            // becomes "tTempOrders".
            string tableName = "t" + table.TableAlias.Replace("#", "Temp").Trim();
            string columnName = column.EscapedName;
            string columnDataType = column.DataType;

            StringBuilder sbStr = new StringBuilder();
            // The same StringBuilder is reused and cleared between names, so each name starts from
            // an empty buffer.
            string xmlVarName = sbStr.Append("@xml").Append(columnIndex.ToString("00")).ToString();
            string xmlColumnName = sbStr.Clear().Append("[").Append(columnIndex.ToString("00")).Append("]").ToString();
            StringBuilder sbCmd = new StringBuilder();
            writer.WriteLine(sbCmd.Append("== XML [").Append(column.Name).Append("]").ToString());
            sbCmd.Clear();
            // Matched by the Indentation(false) at the end of the method; the second true after
            // DECLARE is matched by the first false.
            writer.Indentation(true);
            writer.WriteLine("=====================================================================");
            writer.WriteLine(sbCmd.Append("--   ").Append(table.Name)
                                       .Append(".").Append(column.Name).Append(" Substitutions").ToString());
            sbCmd.Clear();
            // A null or empty dictionary still writes both separator lines, just with no entries
            // between them.
            if (xmlSubstitutions != null && xmlSubstitutions.Count > 0)
            {
                foreach (var entry in xmlSubstitutions)
                {
                    writer.WriteLine("--     " + entry.Key);
                    // Each substitution prints one line per hash key, with the criteria text that
                    // GetCriteriasString returns for that key.
                    foreach (var key in entry.Value.GetHashKeyList())
                    {
                        writer.WriteLine("--       " + key + " = " + entry.Value.GetCriteriasString(key));
                    }
                }
            }
            writer.WriteLine("=====================================================================");

            writer.WriteLine(sbCmd.Append("EXEC dbo.xspSqlColumnToXmlDocument N'").Append(columnName).Append("'").ToString());
            sbCmd.Clear();

            // With no configured options, a single fixed default options line is written in their
            // place.
            if (!column.XmlColumn.Options.Any())
            {
                writer.WriteLine("       , 'symmetric,5000,5000' -- Symmetric1,BufferLen1,MaxStringLen1");
            }
            else
            {
                foreach (var option in column.XmlColumn.Options)
                {
                    // Each option becomes its own quoted argument, with the option name left as a
                    // trailing SQL comment.
                    writer.WriteLine(String.Format("       , '{0}' -- {1}", option.Value, option.Name));
                }
            }
            writer.WriteLine(sbCmd.Append("     ,").Append(xmlVarName).Append(" OUTPUT").ToString());
            sbCmd.Clear();

            writer.WriteLine(sbCmd.Append("     ,").Append(xmlColumnName).ToString());
            sbCmd.Clear();

            // This line uses the alias without the "t" prefix as the uri, unlike the tableName
            // used in the EXEC line below.
            sbCmd.Append("===  >> EXEC dbo.xspSqlColumnToXmlSinglePath N'");
            sbCmd.Append(tableName);
            sbCmd.Append("', N'");
            sbCmd.Append(column.EscapedName);
            sbCmd.Append("', @dbType = N'Xml', @uri = N'");
            sbCmd.Append(table.TableAlias.Replace("#", "Temp").Trim());
            sbCmd.Append("', @valueType = 'XmlAttribute', @validation = 0;");
            writer.WriteLine(sbCmd.ToString());

            sbCmd.Clear();

            sbCmd.Append("EXEC dbo.xspSqlColumnToXmlSinglePath N'");
            sbCmd.Append(tableName);
            sbCmd.Append("', N'");
            sbCmd.Append(columnName);
            sbCmd.Append("', @dbType = N'");
            sbCmd.Append(columnDataType);
            sbCmd.Append("', @valuePath = N'");
            sbCmd.Append(tableName);
            // The value path joins the derived table name and the escaped column name with a
            // colon, for example tTempOrders:[Data].
            sbCmd.Append(":").Append(columnName).Append("', @xml = N'");
            sbCmd.Append(xmlVarName).Append("'");
            sbCmd.Append(", @for = 'Insert';");

            writer.WriteLine(sbCmd.ToString());
            sbCmd.Clear();

            writer.WriteLine("DECLARE " + xmlVarName + " XML;");
            writer.Indentation(true);

            // The bean carries the derived names; its properties are read only for the final SET
            // statement.
            var t = new XmlColumnBean(tableName, columnName, xmlColumnName, xmlVarName, columnDataType);

            // Starts at 0 because WriteXpathSql increments before use, so the first XPath is
            // numbered 01; passing it by ref keeps numbering going across siblings and nested
            // children.
            int xpathIndex = 0;

            foreach (XmlColumnXpath x in column.XmlColumn.Xpaths)
            {
                WriteXpathSql(writer, xmlVarName, x, columnIndex, ref xpathIndex);
            }
            writer.WriteLine(sbCmd.Append("SET ").Append(t.XmlTableName).ToString());
            sbCmd.Clear();
            sbCmd.Append(" -- ").Append(t.XmlColumnName)
                .Append(" = @XML.query('");
            // The namespace declaration and the root element wrapper are only added when the
            // bean's data type is not "xml" (compared ignoring case).
            if (!"xml".Equals(t.XmlDataType, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(column.XmlColumn.Declaration))
                {
                    sbCmd.Append("declare ")
                         .Append(column.XmlColumn.Declaration)
                         .Append(";");
                }
            }
            if (!"xml".Equals(t.XmlDataType, StringComparison.OrdinalIgnoreCase))
            {
                sbCmd.Append(" element root {");
            }
            // For a non-xml type this yields " element root {" + variable + "}"; for xml the
            // variable is written bare inside query('...').
            sbCmd.Append(t.XmlVarName);
            if (!"xml".Equals(t.XmlDataType, StringComparison.OrdinalIgnoreCase))
            {
                sbCmd.Append("}");
            }
            sbCmd.Append("')").Append(t.XmlTableCursor);
            writer.WriteLine(sbCmd.ToString());
            sbCmd.Clear();
            writer.Indentation(false);
            writer.WriteLine(@"; -- wXpathNoteCol");
            writer.WriteLine("-- \t/** COLUMN " + column.Name + " **/;");
            writer.Indentation(false);
        }


        /// <summary>
        /// Writes one XPath node and increments xpathIndex first. Names follow depth-first order:
        /// with column 3, a parent XPath gets t0301 and its first child gets t0302.
        /// </summary>
        public static void WriteXpathSql(ISqlWriter writer, string xmlVarName, XmlColumnXpath xpath, int xmlColumnIndex, ref int xpathIndex)
        {
            xpathIndex++;

            StringBuilder sbStr = new StringBuilder();
            var xmlTableName = sbStr.Append("t")
                                    .Append(xmlColumnIndex.ToString("00"))
                                    .Append(xpathIndex.ToString("00")).ToString();
            sbStr.Clear();
            writer.WriteLine(sbStr.Append("---------- ").Append(xpath.Select).ToString());
            sbStr.Clear();
            writer.Indentation(true);

            // Child XPaths take precedence. An XPath that has children never writes its lookups,
            // and one with neither children nor lookups writes only the header line.
            if (xpath.Xpaths.Count > 0)
            {
                writer.WriteLine(sbStr.Append("; -- ").Append(xmlTableName).ToString());
                sbStr.Clear();
                writer.WriteLine(@"--+-----------------------------------------------------------------------");

                sbStr.Clear();
                sbStr.Append("--   ")
                     .Append(xmlVarName)
                     .Append(".nodes('").Append(xpath.Select).Append("')")
                     .Append(" AS x(n) -- Parent Node (x)")
                     ;
                writer.WriteLine(sbStr.ToString());
                sbStr.Clear();

                // Yields the same string as xmlTableName; xmlTable below adds a trailing "_" to
                // it, e.g. t0301_.
                string orgXmlTable = sbStr.Append("t")
                                          .Append(xmlColumnIndex.ToString("00"))
                                          .Append(xpathIndex.ToString("00")).ToString();
                sbStr.Clear();

                string xmlTable = sbStr.Append("t")
                                          .Append(xmlColumnIndex.ToString("00"))
                                          .Append(xpathIndex.ToString("00"))
                                          .Append(@"_").ToString();
                sbStr.Clear();
                writer.WriteLine("SELECT TOP 1 " + orgXmlTable + ".x.query('.')");
                writer.WriteLine("\t  , " + orgXmlTable + ".n.query('*')");
                writer.WriteLine("\tFROM " + xmlTable + "." + xpath.Select + " " + orgXmlTable + "(x)");
                writer.WriteLine("--+-----------------------------------------------------------------------");
                writer.Indentation(true);

                foreach (var subX in xpath.Xpaths)
                {
                    // Children receive orgXmlTable in the xmlVarName slot, so their nodes lines
                    // refer to the parent's table name rather than the @xml variable.
                    WriteXpathSql(writer, orgXmlTable, subX, xmlColumnIndex, ref xpathIndex);
                }
                writer.WriteLine("--    " + orgXmlTable + " RESULT/Value");
                if (!string.IsNullOrEmpty(xpath.Declaration))
                {
                    // With a declaration the value is read as nvarchar(max) after a namespace
                    // declare; otherwise the node is returned with query('.').
                    writer.WriteLine("--  " + orgXmlTable + " RESULT/Value" + ".value('declare namespace " + xpath.Declaration + "','nvarchar(max)')");
                }
                else
                {
                    writer.WriteLine("--  " + orgXmlTable + " RESULT/Value" + ".query('.')");
                }

                writer.WriteLine("-- FROM @xml response");
                writer.WriteLine("--    " + xmlVarName);


                writer.Indentation(true);
                // An exact, case-sensitive match on "attribute::*" drops TOP 1 from the count
                // subquery; every other select keeps it.
                if (!"attribute::*".Equals(xpath.Select))
                {
                    writer.WriteLine("WHERE 0 = (SELECT TOP 1 count(*) FROM " + orgXmlTable + "." + xpath.Select + ")");
                }
                else
                {
                    writer.WriteLine("WHERE 0 = (SELECT count(*) FROM " + orgXmlTable + "." + xpath.Select + ")");
                }
                writer.WriteLine("FOR XML PATH(''), ROOT(''), TYPE;");
                writer.Indentation(false);


                writer.WriteLine("SET " + xmlTableName + " = (");
                writer.WriteLine("\tSELECT " + orgXmlTable + ".n.query('.')" + " FROM " + xmlTable + "." + xpath.Select + " AS " + orgXmlTable + "(n) ");

                writer.WriteLine(");");
                // Two decrements here undo the increases made at the method start and before the
                // child loop; the pair inside the WHERE block balanced itself.
                writer.Indentation(false);
                writer.Indentation(false);
                writer.WriteLine("; -- end of " + xpath.Select + "");
            }
            else if (xpath.Lookups.Count > 0)
            {
                // Lookups are numbered from 1 and xpathIndex is not advanced per lookup, so every
                // lookup of one XPath shares its index, e.g. t030201, t030202.
                int lookupIndex = 1;
                foreach (Lookup l in xpath.Lookups)
                {
                    WriteLookupSql(writer, xmlVarName, xpath.Select, xmlColumnIndex, xpathIndex, lookupIndex, l, xpath.Type);
                    lookupIndex++;
                }
                // Undoes the increase made at the method start; each WriteLookupSql call balances
                // its own indentation.
                writer.Indentation(false);
                writer.WriteLine("; -- end of " + xpath.Select + "");
            }
        }

        /// <summary>
        /// Writes the lookup script for one lookup. It opens with the EXEC header, then a
        /// derived-table query over the lookup table filtered by criteria, a variable filled from
        /// that query, and finally a modify statement that replaces the first matched XPath value.
        /// </summary>
        public static void WriteLookupSql(ISqlWriter writer, string xmlVarName, string xpathSelect, int xmlColumnIndex, int xpathIndex, int lookupIndex, Lookup lookup, string xmlType)
        {
            StringBuilder sbStr = new StringBuilder();
            sbStr.Append("EXEC dbo.xspXpathLookupValueById").Append(" N'")
                .Append(lookup.Table).Append(".").Append(lookup.Column).Append("'")
                ;
            writer.WriteLine(sbStr.ToString());
            sbStr.Clear();

            writer.Indentation(true);
            sbStr.Append("     , N'")
                 .Append(lookup.Table).Append(".").Append(lookup.Column)
                 .Append("'")
                 ;
            writer.WriteLine(sbStr.ToString());
            sbStr.Clear();

            string xmlTableName = sbStr.Append(@"t")
                                       .Append(xmlColumnIndex.ToString("00"))
                                       .Append(xpathIndex.ToString("00"))
                                       .Append(lookupIndex.ToString("00")).ToString();
            sbStr.Clear();

            // The lookup alias swaps the leading "t" for "x": t030201 becomes x030201, and
            // sourceColName becomes t030201_value.
            string xlkTableName = sbStr.Append("x")
                                       .Append(xmlTableName.Substring(1)).ToString();
            sbStr.Clear();

            string sourceColName = sbStr.Append(xmlTableName).Append("_value").ToString();
            sbStr.Clear();

            // Left open with a trailing space so a type can follow; later concatenated with
            // tempTableColTypes to form "x030201(t030201_value NVARCHAR(..)))".
            string tempTableDeclareCols = sbStr.Append(xlkTableName).Append("(").Append(sourceColName).Append(" ").ToString();
            sbStr.Clear();

            writer.WriteLine(sbStr.Append("	   , ").Append(tempTableDeclareCols).Append(",").ToString());
            sbStr.Clear();

            // A Length below 1 (0 or negative) maps to MAX; 50 gives NVARCHAR(50). The same rule
            // feeds lengthStr, which ends in ",", and tempTableColTypes, which ends in "))".
            writer.WriteLine("	     /* " + lookup.Column + " LENGTH " + (lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length)) + " */ ");
            sbStr.Append("	        NVARCHAR(").Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length)).Append("),");
            string lengthStr = sbStr.ToString();
            sbStr.Clear();

            sbStr.Append("	        NVARCHAR(").Append(lookup.Length < 1 ? "MAX" : Convert.ToString(lookup.Length)).Append("))");
            string tempTableColTypes = sbStr.ToString();
            sbStr.Clear();
            sbStr.Append("	     AS (");

            writer.WriteLine(sbStr.Append(tempTableDeclareCols).Append(tempTableColTypes).ToString());
            sbStr.Clear();

            int i = 1;
            // Declares one variable per criterion, numbered @col01, @col02 and so on, sized by the
            // criterion length with the same MAX rule.
            foreach (var criteria in lookup.Criterias)
            {
                if (i > 1)
                {
                    // The separator comment only goes before the second and later declarations.
                    writer.WriteLine("------- CLean");
                }
                writer.WriteLine("			DECLARE @col" + i.ToString("00")
                               + " VARCHAR(" + (criteria.Length < 1 ? "MAX" : Convert.ToString(criteria.Length)) + ")");
                i++;
            }

            writer.WriteLine("-- LOG " + xmlVarName + ".value('(" + xpathSelect + ")[1]', 'Nvarchar(max)') if any condition is valid in all triggerValue, so we know whether we should trigger the SQL, else we dump the whole XPATH select");

            writer.WriteLine("	  	    SELECT " + lookup.Column + "," + lengthStr + "");
            // An empty or null schema writes the table name alone, without a leading dot.
            writer.WriteLine("	          FROM " + "\t" + (string.IsNullOrEmpty(lookup.Schema) ? "" : lookup.Schema + ".") + lookup.Table);
            writer.WriteLine("			  WHERE 1=1 ");
            i = 1;
            foreach (var c in lookup.Criterias)
            {
                if (i > 1)
                {
                    // Write rather than WriteLine, so "AND" and the next criterion text land on
                    // the same line.
                    writer.Write("				AND");
                }
                writer.WriteLine("				" + c.Column + "=@col" + i.ToString("00") + "");
                i++;
            }
            // Closes the parenthesis opened by the "AS (" line and names the derived table with
            // the x-prefixed alias.
            writer.WriteLine("				) " + xlkTableName);

            // WHERE Clause
            writer.WriteLine("		WHERE " + xlkTableName + "." + lookup.Column + "=" + sourceColName);
            i = 1;
            // The first criterion is skipped here because the lookup column equality already
            // starts the clause; the second and later criteria are appended as OR conditions
            // against @col02 onward.
            foreach (var c in lookup.Criterias)
            {
                if (i > 1)
                {
                    writer.WriteLine("		  OR " + xlkTableName + "." + c.Column + "=@col" + i.ToString("00") + "");
                }
                i++;
            }
            writer.WriteLine(";");


            // The type argument of value() is the lookup alias and column; for an xml XPath type
            // an extra "[1]" is appended.
            var trigger = @".value('(" + xpathSelect + ")[1]', '" + xlkTableName + "." + lookup.Column + "')";

            if ("xml".Equals(xmlType, StringComparison.OrdinalIgnoreCase))
            {
                trigger += @"[1]";
            }

            writer.WriteLine("");
            writer.WriteLine("	DECLARE @" + xmlTableName + "_value as " + tempTableColTypes);
            writer.WriteLine("	SELECT @" + xmlTableName + "_value = " + sourceColName + " FROM " + xlkTableName
                                         + " WHERE " + sourceColName + " = @xml" + trigger
                             );
            // A null WhenNotFound adds no extra conditions. Actions are compared case-sensitively,
            // and any value other than "Ignore" or "Fallback" also adds nothing.
            if (lookup.WhenNotFound != null)
            {
                // WHEN NOT FOUND, we check whether we need to do something
                if ("Ignore".Equals(lookup.WhenNotFound.Action))
                {
                    // Ignore keeps only non-null values. The listed ignore values are also
                    // excluded with NOT IN.
                    writer.WriteLine("    	  AND @" + xmlTableName + "_value IS NOT NULL");
                    if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                    {
                        writer.Write("    	      AND @" + xmlTableName + "_value NOT IN (");
                        int indx = 0;
                        foreach (string notFoundIgnoreValue in lookup.WhenNotFound.IgnoreValues)
                        {
                            if (indx > 0)
                            {
                                writer.Write(",");
                            }
                            // A null ignore value becomes an empty literal, and single quotes are
                            // doubled for SQL, so O'Brien is written as 'O''Brien'.
                            writer.Write(" '" + (notFoundIgnoreValue ?? string.Empty).Replace("'", "''") + "'");
                            indx++;
                        }
                        writer.Write(")");
                    }
                    writer.WriteLine(" -- but we don't want to insert any if we are not found");
                    writer.WriteLine("    	      AND @" + xmlTableName + "_value <> " + lookup.Table + "." + lookup.Column + " -- get anything we don't well match an got DefaultKey, that is 0 to process the value nevertheless for Binary Tool extension");
                }
                else if ("Fallback".Equals(lookup.WhenNotFound.Action))
                {
                    // Fallback opens a parenthesis that holds "IS NULL" plus an optional IN list.
                    // The Write at the end of this branch closes it whether or not the list was
                    // written.
                    writer.WriteLine("    	  AND (@" + xmlTableName + "_value IS NULL");
                    if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                    {
                        writer.Write("    	      OR @" + xmlTableName + "_value IN (");
                        int indx = 0;
                        foreach (string notFoundIgnoreValue in lookup.WhenNotFound.IgnoreValues)
                        {
                            if (indx > 0)
                            {
                                writer.Write(",");
                            }
                            writer.Write(" '" + (notFoundIgnoreValue ?? string.Empty).Replace("'", "''") + "'");
                            indx++;
                        }
                        writer.Write(")");
                    }
                    writer.Write(")");
                    writer.WriteLine(" -- but we need to fallback to values defined if not found");
                }
            }
            writer.WriteLine(";");

            sbStr.Clear();
            sbStr.Append("		SET @xml.modify('")
                 .Append("replace value of (");
            // Holds the shared modify prefix so the XPath and the "[1]" position can be appended
            // to it on the next line.
            string challenge = sbStr.ToString();
            sbStr.Clear();

            writer.WriteLine(sbStr.Append(challenge).Append(xpathSelect).Append(")").Append("[1]").ToString());
            sbStr.Clear();

            // The new value is wrapped in double quotes inside the XQuery replacement expression.
            writer.WriteLine(sbStr.Append("					with ('\"' + @").Append(xmlTableName).Append("_value + '\"')')").ToString());
            sbStr.Clear();

            // Balances the Indentation(true) written after the EXEC header at the start of this
            // method.
            writer.Indentation(false);
            writer.WriteLine(";");
        }
    }
}
