/*
 * Generates an Oracle deployment script for a data component and finds the other components that
 * its data refers to. GenerateScript checks the connection and initializes the base with it. It
 * then writes a header, optional private temporary tables and a PL/SQL block that declares
 * per-table variables, followed by the setups, each table's data, and the deletes and cleanups in
 * reverse table order around the teardowns. It finishes by dropping the temporary tables and
 * closing the script. GetReferences reads lookup values and XML-derived keys from the live data
 * and runs each reference query with that value substituted in, collecting category and file-name
 * pairs. Setups and teardowns flagged build time are executed on the connection, and those flagged
 * deploy time are copied into the script when a writer is present.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Catel.IoC;
using Catel.Logging;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Locator;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.SqlWriter;
using EldeTia.Database.Template;
using EldeTia.Database.Template.Base;
using EldeTia.Database.Template.Manager;
using EldeTia.Database.Template.Util;
using EldeTia.Data.Model;
using EldeTia.Foundation.Database;
using EldeTia.Oracle.Common;
using EldeTia.Oracle.Common.Scripting.Helpers;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle.Core.Scripting
{
    /// <summary>
    /// Oracle-specific half of the data scripter: it supplies the connection-bound operations
    /// (running setups and teardowns, filling DataTables, reading fields) that the base class's
    /// table processing calls into.
    /// </summary>
    public class OracleDataScript : OracleBaseDataScript, IScript
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        public OracleDataScript(DataComponent component, IDatabaseModelService databaseModelService)
            : base(component, databaseModelService)
        { }

        /// <summary>
        /// Records which data source and database the script is bound to. Calling it again with a
        /// connection to the same pair changes nothing and only logs. A connection that is not an
        /// OracleConnection leaves both values untouched.
        /// </summary>
        protected override void InitializeDataSource(IDbConnection conn)
        {
            OracleConnection oracleConnection = conn as OracleConnection;
            if (oracleConnection != null)
            {
                if (oracleConnection.DataSource == DataSource && oracleConnection.Database == Database)
                {
                    Log.Debug("OracleDataScript already initialized for " + DataSource + " : " + Database);
                    return;
                }
                Database = oracleConnection.Database;
                DataSource = oracleConnection.DataSource;
                Log.Debug("OracleDataScript initializing " + DataSource + " : " + Database);

            }
        }

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public override void GenerateScript(ISqlWriter writer, Component component, IDbConnection conn, bool deleteMode, bool excludeData,
            bool isRollbackScript, CancellationToken cancellationToken)
        {
            // Rejects non-Oracle connections before anything is written, so a wrong connection
            // never leaves a half-written script. A null connection also fails here and is
            // reported as "null".
            if (!(conn is OracleConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Unsupported connection type {0}", conn != null ? conn.GetType().FullName : "null");
            }
            // Setups, lookups and data reads all run commands on this connection, so it must
            // already be open; this method never opens it.
            if (conn.State != ConnectionState.Open)
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Database connection is not open {0}", conn.GetType().FullName);
            }

            // Runs before any TableDictionary lookup below, which reads per-table definitions by
            // table id.
            base.Initialize(conn);
            // The metadata takes category, name and variables from the parameter, but takes the
            // template name from the Component property.
            ScriptMetadata metadata = new ScriptMetadata { Category = component.Category, Name = component.Name, Variables = component.Variables, Template = Component.FileName };
            // Parsed only to get the data source for the script header; a missing value becomes an
            // empty string below.
            var connBuilder = new OracleConnectionStringBuilder(conn.ConnectionString);
            // The hash algorithm is set before BeginScript writes anything, so the header text is
            // covered too; the placeholder token marks where EndScript puts the hash.
            if (Component.IncludeHash)
            {
                writer.SetHashAlgorithm(new SHA256Managed(), "${ELDETIA_HASHCODE}");
            }

            string dataSource = connBuilder.DataSource ?? "";

            GeneralScript.BeginScript(writer, Component, dataSource, metadata, isRollbackScript);

            // When a private temporary table prefix is set, one temporary table definition is
            // written per component table, before the PL/SQL block opens, and a blank line follows
            // them.
            if (!string.IsNullOrWhiteSpace(Component.PttTablePrefix))
            {
                foreach (Table t in Component.Tables)
                {
                    TableDefinition tableDefinition = TableDictionary[t.Id];
                    GeneralScript.WriteTempTable(writer, Component, tableDefinition);
                }
                writer.WriteLine();
            }

            // Opens a block with a DECLARE section. Each table's variables go there, so they are
            // in scope for all the statements that ProcessTable, ProcessDelete and ProcessCleanUp
            // write later.
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            writer.WriteLine("DECLARE");
            writer.Indentation(true);
            //declare variables
            foreach (Table t in Component.Tables)
            {
                TableDefinition tableDefinition = TableDictionary[t.Id];
                GeneralScript.WriteVariableDeclarations(writer, tableDefinition);
            }
            // The indent is dropped again so the inner BEGIN lines up with DECLARE, and statements
            // inside it get one extra level.
            writer.Indentation(false);
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            // Single quotes are removed from the file name so it can be placed inside the quoted
            // started message.
            GeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName.Replace("'", ""));
            writer.WriteLine();
            // Setups come first, so build-time state exists before table data is read and
            // deploy-time setup text precedes the data statements.
            ProcessSetups(writer, Component.SetUps, conn);
            // Tables are processed in declared order and also pushed onto two stacks, so deletes
            // and cleanups come out in reverse. For tables A, B, C the data goes A, B, C, while
            // deletes and cleanups go C, B, A.
            Stack<Table> deletes = new Stack<Table>();
            Stack<Table> cleanup = new Stack<Table>();
            foreach (Table t in Component.Tables)
            {
                deletes.Push(t);
                cleanup.Push(t);
                ProcessTable(t.Id, writer, conn, component, deleteMode, excludeData);
            }

            while (deletes.Count > 0)
            {
                Table t = deletes.Pop();
                ProcessDelete(t.Id, writer, deleteMode);
            }
            // Teardowns sit between the deletes and the cleanups. A build-time teardown therefore
            // runs against the connection after every table's data has been read.
            ProcessTearDowns(writer, Component.TearDowns, conn);
            while (cleanup.Count > 0)
            {
                Table t = cleanup.Pop();
                ProcessCleanUp(t.Id, writer);
            }

            writer.Indentation(false);
            writer.WriteLine("END;");//anonymous block end
            // Temporary tables are dropped after the block ends, mirroring their creation before
            // it began.
            GeneralScript.DropPrivateTemporaryTablesScript(writer, Component, TableDictionary);
            // The hash flag is passed on so the closing step can fill in the placeholder token set
            // up before the header.
            GeneralScript.EndScript(writer, Component.IncludeHash);
        }

        /// <summary>
        /// Returns the distinct components referenced by this component's data, found through
        /// column lookups and XML column substitutions. Build-time setups run first and teardowns
        /// run last, so the queries see the same state as during script generation; no script text
        /// is written. Tables missing from TableDictionary, or with no lookup query, are skipped. A
        /// failure is logged and skipped: a bad column only loses that column's lookups for the
        /// row, and a failed table query loses that table.
        /// </summary>
        public List<Component> GetReferences(Component component, IDbConnection conn)
        {
            if (!(conn is OracleConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Unsupported connection type {0}", conn != null ? conn.GetType().FullName : "null");
            }

            List<Component> references = new List<Component>();
            //initialize tables as necessary for script generation
            ProcessSetups(Component.SetUps, conn);
            foreach (Table t in Component.Tables)
            {
                if (TableDictionary.ContainsKey(t.Id))
                {
                    TableDefinition tableDefinition = TableDictionary[t.Id];

                    // A null query means the table has nothing to look up for this component.
                    string lookupQuery = QueryHelper.GetLookupDataQuery(tableDefinition, component);
                    if (lookupQuery == null)
                    {
                        continue;
                    }
                    try
                    {
                        DataTable dataTable = new DataTable();
                        using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(lookupQuery, (OracleConnection)conn)))
                        {
                            adapter.Fill(dataTable);
                        }

                        // Each lookup value comes back in a column named alias_column; for alias
                        // T1 and column ID that is T1_ID. Null values are skipped.
                        foreach (DataRow r in dataTable.Rows)
                        {
                            foreach (Column c in t.Columns.Where(c => c.Lookups != null && c.Lookups.Count > 0))
                            {
                                try
                                {
                                    foreach (Lookup lookup in c.Lookups.Where(r => !string.IsNullOrWhiteSpace(r.ReferenceId)))
                                    {
                                        if (!r.IsNull(lookup.TableAlias + "_" + lookup.Column))
                                        {
                                            object value = r[(lookup.TableAlias + "_" + lookup.Column)];
                                            // Only the first text entry of the matching reference
                                            // is run as its query.
                                            Reference reference = Component.References.FirstOrDefault(r => r.Id.Equals(lookup.ReferenceId));
                                            if (reference != null && reference.Text != null && reference.Text.Length > 0)
                                            {
                                                DataTable dataTable2 = new DataTable();
                                                string sqlText = reference.Text[0];
                                                if (sqlText != null)
                                                {
                                                    sqlText = sqlText.Trim();

                                                    // The value is written as a literal typed by the
                                                    // lookup's type, precision, scale and length, with
                                                    // VARCHAR2 used when no type is given. The literal
                                                    // then replaces the reference's variable token in
                                                    // the query text.
                                                    DatabaseColumn column = new DatabaseColumn { DataType = lookup.Type, Precision = lookup.Precision, Scale = lookup.Scale, Length = lookup.Length, Name = lookup.Column };
                                                    if (string.IsNullOrWhiteSpace(lookup.Type))
                                                    {
                                                        column.DataType = "VARCHAR2";
                                                    }
                                                    ColumnDefinition pseudoKeyColumnDefinition = new ColumnDefinition(null, column);
                                                    sqlText = sqlText.Replace(reference.Variable, GeneralScript.ToEscapedString(value, pseudoKeyColumnDefinition));
                                                    using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(sqlText, (OracleConnection)conn)))
                                                    {
                                                        adapter.Fill(dataTable2);
                                                    }

                                                    // Each result row must hold the category in column 0
                                                    // and the file name in column 1. A null there fails
                                                    // the string cast and is caught by the per-column
                                                    // handler. Duplicates are skipped through
                                                    // Component's equality in Contains.
                                                    foreach (DataRow row in dataTable2.Rows)
                                                    {
                                                        string category = (string)row[0];
                                                        string fileName = (string)row[1];
                                                        Component derivedComponent = new Component(category, fileName);
                                                        if (!references.Contains(derivedComponent))
                                                        {
                                                            references.Add(derivedComponent);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Error(e, "Failed to resolve lookup on column {0}", c.Name);
                                }
                            }
                            // A fresh cache per data row, keyed by column name. ProcessXmlColumn
                            // fills each column's inner dictionary with the substitution results
                            // from this row's XML.
                            Dictionary<string, Dictionary<string, XmlSubstitutionResult>> cache = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();
                            foreach (Column c in t.Columns.Where(c => c.XmlColumn != null))
                            {
                                if (c.XmlColumn.Xpaths.Any())
                                {
                                    if (!cache.TryGetValue(c.Name, out Dictionary<string, XmlSubstitutionResult> lookupCache))
                                    {
                                        lookupCache = new Dictionary<string, XmlSubstitutionResult>();
                                        cache.Add(c.Name, lookupCache);
                                    }
                                    ColumnDefinition colDef = tableDefinition.GetColumnDefinition(c.Name);
                                    // Without a column definition the XML cannot be interpreted,
                                    // so the column is skipped with a warning rather than failing
                                    // the table.
                                    if (colDef == null)
                                    {
                                        Log.Warning("Skipping Xml Column {0} as could not determine column definition.", (object)c.Name);
                                        continue;
                                    }
                                    if (colDef != null)
                                    {
                                        ProcessXmlColumn(conn, tableDefinition.Schema, colDef, lookupCache, r, null);
                                    }
                                }
                            }
                            // After every XML column of the row has been processed, each
                            // substitution result's lookup keys are resolved the same way as the
                            // plain lookups above.
                            foreach (Dictionary<string, XmlSubstitutionResult> cached in cache.Values)
                            {
                                foreach (XmlSubstitutionResult result in cached.Values)
                                {
                                    foreach (string key in result.GetLookupReferenceKeys())
                                    {
                                        Lookup lookup = result.GetLookupForHashKey(key);
                                        if (lookup != null)
                                        {
                                            Reference reference = Component.References.FirstOrDefault(r => r.Id.Equals(lookup.ReferenceId));
                                            if (reference != null && reference.Text != null && reference.Text.Length > 0)
                                            {
                                                // Only the first key value is substituted into the
                                                // reference query. An empty key list or a null first
                                                // value yields no references for that key.
                                                List<KeyValuePair<string, object>> pks = result.GetKeys(key);
                                                if (pks != null && pks.Count > 0)
                                                {
                                                    if (pks[0].Value != null)
                                                    {
                                                        DataTable dataTable2 = new DataTable();
                                                        string sqlText = reference.Text[0];
                                                        if (sqlText != null)
                                                        {
                                                            sqlText = sqlText.Trim();

                                                            DatabaseColumn column = new DatabaseColumn { DataType = lookup.Type, Precision = lookup.Precision, Scale = lookup.Scale, Length = lookup.Length, Name = lookup.Column };
                                                            if (string.IsNullOrWhiteSpace(lookup.Type))
                                                            {
                                                                column.DataType = "VARCHAR2";
                                                            }
                                                            ColumnDefinition pseudoKeyColumnDefinition = new ColumnDefinition(null, column);
                                                            sqlText = sqlText.Replace(reference.Variable, GeneralScript.ToEscapedString(pks[0].Value, pseudoKeyColumnDefinition));
                                                            using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(sqlText, (OracleConnection)conn)))
                                                            {
                                                                adapter.Fill(dataTable2);
                                                            }

                                                            foreach (DataRow row in dataTable2.Rows)
                                                            {
                                                                string category = (string)row[0];
                                                                string fileName = (string)row[1];
                                                                Component derivedComponent = new Component(category, fileName);
                                                                if (!references.Contains(derivedComponent))
                                                                {
                                                                    references.Add(derivedComponent);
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
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Failed to resolve references on table {0}", t.TableName);
                    }
                }
            }

            ProcessTearDowns(Component.TearDowns, conn);

            return references;
        }

        /// <summary>
        /// A setup may be both build time and deploy time: it is then executed now and also copied
        /// into the script. The explicit cast throws for non-Oracle connections.
        /// </summary>
        protected override void ProcessSetups(ISqlWriter writer, List<StateSetUp> setups, IDbConnection conn)
        {
            OracleConnection oracleConn = (OracleConnection)conn;
            foreach (StateSetUp setup in setups)
            {
                if (setup.BuildTime)
                {
                    OracleCommand oracleCommand =
                        new OracleCommand
                        {
                            CommandText = setup.Setup,
                            CommandType = CommandType.Text,
                            Connection = oracleConn
                        };
                    // Runs synchronously on the caller's connection; an exception here propagates
                    // to the caller and aborts generation.
                    oracleCommand.ExecuteNonQuery();
                }

                // A null writer means only build-time setups take effect, which is how
                // GetReferences prepares state without producing text.
                if (setup.DeployTime && writer != null)
                {
                    // Splits on CRLF, CR or LF, so "a\r\n  b" gives the lines "a" and "b" after
                    // trimming. A blank line then separates each setup from what follows.
                    string[] lines = Regex.Split(setup.Setup, "\r\n|\r|\n");
                    foreach (string setupLine in lines)
                    {
                        writer.WriteLine(setupLine.Trim());
                    }
                    writer.WriteLine(String.Empty);
                }
            }
        }

        /// <summary>
        /// Delegates to the DataSet extension methods, so the base class stays free of
        /// provider-specific row access.
        /// </summary>
        protected override IEnumerable<DataRow> AsEnumerable(DataTable dataTable)
        {
            return dataTable.AsEnumerable();
        }

        /// <summary>
        /// Field&lt;T&gt; returns null for a DBNull value when T is a reference or nullable type,
        /// and throws for a non-nullable value type.
        /// </summary>
        protected override T GetField<T>(DataRow dataRow, string column)
        {
            return dataRow.Field<T>(column);
        }

        /// <summary>
        /// Same rules as ProcessSetups: build-time teardowns run now on the connection, and
        /// deploy-time ones are copied line by line into the script when a writer exists.
        /// </summary>
        protected override void ProcessTearDowns(ISqlWriter writer, List<StateTearDown> teardowns, IDbConnection conn)
        {
            OracleConnection oracleConn = (OracleConnection)conn;
            foreach (StateTearDown tearDown in teardowns)
            {
                if (tearDown.BuildTime)
                {
                    OracleCommand oracleCommand =
                        new OracleCommand
                        {
                            CommandText = tearDown.TearDown,
                            CommandType = CommandType.Text,
                            Connection = oracleConn
                        };
                    oracleCommand.ExecuteNonQuery();
                }

                if (tearDown.DeployTime && writer != null)
                {
                    string[] lines = Regex.Split(tearDown.TearDown, "\r\n|\r|\n");
                    // Set once a teardown line has been written, so that the blank separator line
                    // follows the teardown text.
                    bool firstLineSkipped = false;
                    foreach (string teardownLine in lines)
                    {
                        firstLineSkipped = true;
                        writer.WriteLine(teardownLine.Trim());
                    }
                    if (firstLineSkipped)
                    {
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the query on the Oracle connection and returns all rows in a new DataTable. The
        /// adapter is disposed once it has filled the table.
        /// </summary>
        protected override DataTable FillDataTable(string sqlquery, IDbConnection conn)
        {
            DataTable dataTable = new DataTable();
            using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(sqlquery, (OracleConnection)conn)))
            {
                adapter.Fill(dataTable);
            }
            return dataTable;
        }
    }
}
