/*
 * Collects the components that one component's data refers to in a SQL Server database.
 * GetReferences runs the setup scripts from c39b090f511bba827331c25762bc53d31 against the
 * connection, passes each of its tables to Logic, then runs the teardown scripts, so every lookup
 * query runs after the setups. Logic reads the component's rows of one table. For each column
 * lookup and each XML lookup, it fills a reference query from
 * c39b090f511bba827331c25762bc53d31.References with the found value and runs it. Every result row
 * gives a category and a name, added as a Component to one shared list unless an equal one is
 * already there.
 */
using EldeTia.Data.Model;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Microsoft.Helpers;
using EldeTia.Database.Template;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Catel.Logging;

namespace EldeTia.Database.DataScripter.Microsoft
{
    /// <summary>
    /// This class contains methods which enables data population, data creation, etc.
    /// </summary>
    public partial class MicrosoftDataScript : IScript
    {
        /// <summary>
        /// Gets the references.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="conn">The connection.</param>
        /// <returns></returns>
        /// <exception cref="ApplicationException">$"'Component' Connection is not a MSSQL Connection is a {conn?.GetType().FullName}"</exception>
        public List<Data.Model.Component> GetReferences(Data.Model.Component component, IDbConnection conn)
        {
            // A null connection also fails this test, and the message then ends after "is a",
            // since conn?.GetType() yields null.
            if (conn is not SqlConnection)
            {
                throw c6294d7bafbe746b024c1548d9e015508.ErrorAndCreateException<ApplicationException>($"'Component' Connection is not a MSSQL Connection is a {conn?.GetType().FullName}");
            }

            // Shared by every Logic call, so the result gathers references across all tables in
            // the order the template lists them.
            var comps = new List<Data.Model.Component>();

            //Create Set up scripts
            GeneralScript.ProcessSetups(c39b090f511bba827331c25762bc53d31.SetUps, component.Variables, conn);
            // Each table is processed between the setups and the teardowns; Logic catches errors
            // raised while reading and processing its rows, so a failing table leaves the others
            // to run.
            foreach (var table in c39b090f511bba827331c25762bc53d31.Tables)
            {
                this.Logic(component, conn, comps, table);
            }

            GeneralScript.ProcessTearDowns(c39b090f511bba827331c25762bc53d31.TearDowns, component.Variables, conn);

            return comps;
        }

        private void Logic(Data.Model.Component component, IDbConnection conn, List<Data.Model.Component> comps, Template.Table table)
        {
            // Tables without an entry in caaf984214f3940045641b7e2f937a4fb, keyed by the template
            // table's Id, add nothing to the result.
            if (!caaf984214f3940045641b7e2f937a4fb.ContainsKey(table.Id))
            {
                return;
            }
            var tableDef = caaf984214f3940045641b7e2f937a4fb[table.Id];

            //select the Select statement from the table
            var query = QueryHelper.GetLookupDataQuery(tableDef, component);
            // A null query means no lookup data is read for this component, so the table
            // contributes nothing.
            if (query != null)
            {
                try
                {
                    DataTable dt = new DataTable();
                    var command = new SqlCommand(query, (SqlConnection)conn);
                    using (SqlDataAdapter da = new SqlDataAdapter(command))
                    {
                        // SqlDataAdapter.Fill opens a closed connection and closes it again
                        // afterwards, and leaves an already open connection open.
                        da.Fill(dt);
                    }

                    foreach (DataRow row in dt.Rows)
                    {
                        //Handle the lookups
                        foreach (var column in table.Columns.Where(x => x.Lookups.Any()))
                        {
                            // The try is per column: an error, such as a failed cast in the
                            // reference result, skips the remaining lookups of this column for
                            // this row, is logged, and processing goes on with the next column.
                            try
                            {
                                foreach (var lookup in column.Lookups.Where(x => x.Enabled))
                                {
                                    // The value comes from the result column named alias,
                                    // underscore, column: TableAlias "c" and Column "Id" read
                                    // row["c_Id"]; a DBNull there has nothing to resolve.
                                    if (row.IsNull(lookup.TableAlias + "_" + lookup.Column))
                                    {
                                        continue;
                                    }

                                    object val = row[lookup.TableAlias + "_" + lookup.Column];

                                    //Key value
                                    var reference = c39b090f511bba827331c25762bc53d31.References.FirstOrDefault(x => x.Key.Trim() == lookup.GetReferenceKey());
                                    //If we have a key
                                    if (reference != null && reference.Text != null && reference.Text.Length > 0)
                                    {
                                        //Build the Query
                                        DataTable dtRef = new DataTable();
                                        // Only the first entry of reference.Text serves as the
                                        // query; the reference is matched on its trimmed Key
                                        // against the lookup's reference key.
                                        string queryText = reference.Text[0];
                                        if (queryText != null)
                                        {
                                            queryText = queryText.Trim();
                                            var type = lookup.Type;
                                            //Use a default type of VARCHAR (Backwards compatibility)
                                            if (string.IsNullOrWhiteSpace(type))
                                                type = "VARCHAR";

                                            // string.Replace swaps every occurrence of
                                            // reference.Variable, so a query naming the variable
                                            // twice gets the escaped value in both places.
                                            queryText = queryText.Replace(reference.Variable, val.ToEscapedString(type));
                                            var commandRef = new SqlCommand(queryText, (SqlConnection)conn);

                                            using (SqlDataAdapter da = new SqlDataAdapter(commandRef))
                                            {
                                                da.Fill(dtRef);
                                            }

                                            foreach (DataRow rowRef in dtRef.Rows)
                                            {
                                                // The reference query must return the category in
                                                // its first column and the name in its second; a
                                                // DBNull or non-string value makes the cast throw,
                                                // which the column's catch logs.
                                                var dbCategory = (string)rowRef[0];
                                                var dbName = (string)rowRef[1];

                                                var comp = new Data.Model.Component()
                                                {
                                                    Category = dbCategory,
                                                    Name = dbName
                                                };
                                                // Contains uses Component's equality, so a repeat is
                                                // skipped only as far as its Equals treats two
                                                // instances with the same category and name as
                                                // equal.
                                                if (!comps.Contains(comp))
                                                {
                                                    comps.Add(comp);
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                            catch (Exception e)
                            {
                                c6294d7bafbe746b024c1548d9e015508.Error(e, $"Unable to process Lookup for column {column.Name}");
                            }
                        }

                        //Handle the XML Lookups
                        var xmlSubstitutions = new Dictionary<string, Dictionary<String, XmlSubstitutionResult>>();
                        // xmlSubstitutions is rebuilt for each row and keyed by column name, so a
                        // column listed twice in the template reuses one inner dictionary instead
                        // of failing on Add.
                        foreach (var column in table.Columns.Where(x => x.XmlColumn != null))
                        {
                            if (!column.XmlColumn.Xpaths.Any())
                            {
                                continue;
                            }

                            Dictionary<String, XmlSubstitutionResult> xpath;
                            if (!xmlSubstitutions.TryGetValue(column.Name, out xpath))
                            {
                                xpath = new Dictionary<string, XmlSubstitutionResult>();
                                xmlSubstitutions.Add(column.Name, xpath);
                            }

                            //Find the Columns Data column
                            var columnDefinition = tableDef.GetColumnDefinition(column.Name);
                            if (columnDefinition == null)
                            {
                                c6294d7bafbe746b024c1548d9e015508.Warning("The column {column} is not present in the table definition, this can happen it the table is defines multiple times.", column.Name);
                                continue;
                            }

                            // The column's inner dictionary is passed in with the current row; the
                            // loop below reads whatever xmlSubstitutions holds after these calls.
                            this.cafdde83559fef419226b2c9eba748d83(conn, tableDef.Schema, columnDefinition, xpath, row, null);
                        }

                        //Handle all the XML Substitutions
                        foreach (var keyValuePairs in xmlSubstitutions.Values)
                        {
                            //Loop through the string substitution
                            foreach (var xmlSubstitutionResult in keyValuePairs.Values)
                            {
                                //Get all the Lookups for this xmlSubstitution
                                var lookupHashKeys = xmlSubstitutionResult.GetLookupReferenceKeys();
                                // Each lookup hash key is turned back into its lookup; a key with
                                // no lookup is skipped.
                                foreach (var lookupHashKey in lookupHashKeys)
                                {
                                    //Get the original lookup
                                    var lookup = xmlSubstitutionResult.GetLookupForHashKey(lookupHashKey);
                                    if (lookup == null)
                                        continue;

                                    //Key value
                                    var reference = c39b090f511bba827331c25762bc53d31.References.FirstOrDefault(x => x.Key.Trim() == lookup.GetReferenceKey());
                                    //If we have a key
                                    if (reference != null && reference.Text != null && reference.Text.Length > 0)
                                    {
                                        //Build the Query
                                        DataTable dtRef = new DataTable();
                                        string queryText = reference.Text[0];
                                        if (queryText != null)
                                        {
                                            // Only the first key's value is substituted into the
                                            // query; an empty key list or a null first value runs
                                            // nothing for this lookup.
                                            var keys = xmlSubstitutionResult.GetKeys(lookupHashKey);

                                            //Only execute if the value is not null
                                            if (keys != null && keys.Count > 0 && keys[0].Value != null)
                                            {
                                                queryText = queryText.Trim();
                                                var type = lookup.Type;
                                                //Use a default type of VARCHAR (Backwards compatibility)
                                                if (string.IsNullOrWhiteSpace(type))
                                                    type = "VARCHAR";

                                                queryText = queryText.Replace(reference.Variable, keys[0].Value.ToEscapedString(type));
                                                // Unlike the column lookups, errors here have no
                                                // per-column catch, so they reach the table-level
                                                // catch and end processing of the remaining rows of
                                                // this table.
                                                var commandRef = new SqlCommand(queryText, (SqlConnection)conn);

                                                using (SqlDataAdapter da = new SqlDataAdapter(commandRef))
                                                {
                                                    da.Fill(dtRef);
                                                }

                                                foreach (DataRow rowRef in dtRef.Rows)
                                                {
                                                    var dbCategory = (string)rowRef[0];
                                                    var dbName = (string)rowRef[1];

                                                    var comp = new Data.Model.Component()
                                                    {
                                                        Category = dbCategory,
                                                        Name = dbName
                                                    };
                                                    // Same shared list as the column lookups, so a
                                                    // component found through both paths is added once,
                                                    // as far as Component's equality allows.
                                                    if (!comps.Contains(comp))
                                                    {
                                                        comps.Add(comp);
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    // Logged with the template table name; rows after the failing one are not
                    // processed, but GetReferences goes on with the next table and keeps what
                    // comps already holds.
                    c6294d7bafbe746b024c1548d9e015508.Error(e, "Failed to process Lookup/XML  for table {tableName}", table.TableName);
                }
            }
        }
    }
}
