/*
 * Generates an Oracle PL/SQL data-deployment script for one configured data component, and
 * separately finds the components its data refers to. Initialize resolves every template table,
 * join, lookup and XML xpath against the connected schema or the configured temp-table
 * definitions, and stores the resulting TableDefinitions in _tableDictionary by table id.
 * GenerateScript writes one anonymous block. In it, ProcessTable copies each table's current rows
 * into its temp table, fills transient keys, lookups and generated keys, tags every temp row
 * INSERT, UPDATE or DELETE, and merges the tagged rows into the real table. Deletes and temp-table
 * clean-ups then run in reverse table order around the teardowns. GetReferences and
 * GetGlobalTempTableScript read the same dictionary but do not call Initialize, so it must already
 * have run.
 */
using System;
using System.Data;
using System.Text;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Linq;
using Catel;
using Catel.Logging;
using System.Collections;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using EldeTia.Database;
using EldeTia.Database.Model;
using EldeTia.Database.Template;
using EldeTia.Database.Services;
using EldeTia.Database.Utils;
using EldeTia.Data.Model;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Oracle.Scripting.Extensions;
using EldeTia.Oracle.Common.Scripting.Helpers;
using EldeTia.Foundation.Database;
using System.Linq.Expressions;
using System.Threading;
using System.Collections.Concurrent;
using EldeTia.Database.DataScripter;
using System.Security.Cryptography;
using EldeTia.Oracle.Core.Scripting.Helpers;

namespace EldeTia.Oracle.Scripting
{
    /// <summary>
    /// Keeps per-component state built by Initialize: table definitions by id, the alias counter, a
    /// temp-table metadata cache and the identity of the last Oracle connection. That state carries
    /// over between calls, so one instance belongs to one DataComponent.
    /// </summary>
    public class OracleDataScript  : IScript
    {
        /// <summary>
        /// Supplies DatabaseTable metadata for real tables and lookup tables. It is only consulted
        /// when a name does not route to the configured temp-table definitions.
        /// </summary>
        private readonly IDatabaseModelService _databaseModelService;
        /// <summary>
        /// Counter behind NextAlias. It is zero before the first alias, so the first generated
        /// alias comes from IntToAA(1).
        /// </summary>
        private int _aliasIndex = 0;
        private readonly DataComponent _component;

        /// <summary>
        /// Reading this property has a side effect: every read bumps _aliasIndex and returns a new
        /// alias. It must only be read where a fresh alias is actually assigned. Two reads in a row
        /// give IntToAA(n) and IntToAA(n+1).
        /// </summary>
        private string NextAlias
        {
            get 
            {
                _aliasIndex++;
                return TableAliasUtil.IntToAA(_aliasIndex);
            }
        }

        /// <summary>
        /// Schema taken from the component when it declares one. Tables without their own schema
        /// fall back to it, but only when IncludeSchema is set. It is not cleared if a later
        /// component schema is empty.
        /// </summary>
        private string _defaultSchema = string.Empty;
        /// <summary>
        /// Data source and database of the last Oracle connection Initialize ran against.
        /// Initialize compares them to skip rebuilding all definitions for the same target.
        /// </summary>
        private string _dataSource = string.Empty;
        private string _database = string.Empty;
        /// <summary>
        /// Table definitions keyed by Table.Id, filled by Initialize. Tables whose metadata could
        /// not be loaded are absent. Code that indexes the dictionary directly (GenerateScript,
        /// ProcessTable, ProcessDelete, ProcessCleanUp, GetGlobalTempTableScript) then throws
        /// KeyNotFoundException, while GetReferences checks ContainsKey first.
        /// </summary>
        private readonly Dictionary<int, TableDefinition> _tableDictionary = new Dictionary<int, TableDefinition>();
        /// <summary>
        /// Cache of DatabaseTable objects built from &lt;TempTable&gt; definitions. It is keyed by
        /// the exact name passed in, so the same table referenced with different letter case is
        /// built and cached twice, even though the definition search itself ignores case.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseTable> _tempTatabaseTableDictionary = new ConcurrentDictionary<string, DatabaseTable>();

        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both arguments are required; Catel's Argument.IsNotNull throws ArgumentNullException for
        /// either null.
        /// </summary>
        public OracleDataScript(DataComponent component, IDatabaseModelService databaseModelService)
        {
            Argument.IsNotNull(() => component);
            Argument.IsNotNull(() => databaseModelService);

            _component = component;
            _databaseModelService = databaseModelService;
        }

        /// <summary>
        /// Builds table definitions in two passes. The first pass loads metadata, assigns aliases
        /// and decides delete behaviour for each table. The second pass links join tables,
        /// propagates transient flags and resolves lookup and XML-xpath tables. Only then are the
        /// columns sorted. The second pass needs every table from the first, because joins refer to
        /// other tables by id.
        /// </summary>
        public void Initialize(IDbConnection conn)
        {
            // Only Oracle connections take part in the repeat check. Any other connection type
            // goes through full initialization on every call.
            if (conn is OracleConnection oaracleConnection)
            {
                // Same data source and database as last time: the earlier definitions, aliases and
                // lookup metadata are kept as they are. Changes made to the component in between
                // are not picked up until the connection target changes.
                if (oaracleConnection.DataSource == _dataSource && oaracleConnection.Database == _database)
                {
                    Log.Debug("OracleDataScript already initialized for " + _dataSource + " : " + _database);
                    return;
                }
                _database = oaracleConnection.Database;
                _dataSource = oaracleConnection.DataSource;

                Log.Debug("OracleDataScript initializing " + _dataSource + " : " + _database);
            }


            // Restarts alias numbering on every full initialization, so a rebuild against a new
            // connection hands out the same generated aliases as the first build did.
            _aliasIndex = 0;
            if(!string.IsNullOrEmpty(_component.Schema))
            {
                _defaultSchema = _component.Schema;
            }

            foreach (Table table in _component.Tables)
            {
                // Schema stays null when IncludeSchema is off. Names are then written unqualified
                // by GetTableName, and the model service receives a null schema.
                string schema = null;

                if (_component.IncludeSchema)
                {
                    if (!string.IsNullOrEmpty(table.Schema))
                    {
                        schema = table.Schema;
                    }
                    else
                    {
                        schema = _defaultSchema;
                    }
                }

                DatabaseTable databaseTable = null;
                // Names starting with # or @ never reach the database model service. They are
                // built only from the component's <TempTable> definitions, and stay unloaded if
                // none matches.
                if (table.TableName.StartsWith("#") || table.TableName.StartsWith("@"))
                {
                    databaseTable = LoadTempDatabaseTable(table.TableName);
                }
                else
                {
                    databaseTable = _databaseModelService.LoadDatabaseTable(conn, schema, table.TableName, false);
                }

                // A table whose metadata could not be loaded is silently left out of
                // _tableDictionary. The only trace is the Info log written for a missing temp
                // table.
                if (databaseTable != null)
                {
                    // A blank alias is generated and written back onto the template Table, so
                    // later passes, the lookup data query and generated SQL all see the same
                    // alias.
                    if (string.IsNullOrWhiteSpace(table.Alias))
                    {
                        table.Alias = NextAlias;
                    }

                    TableDefinition tableDefinition = new TableDefinition(table.Alias, schema, table, databaseTable);

                    // The table's own DeleteEnabled wins only when it was specified. When it is
                    // specified and equal to the component's value, both branches give the same
                    // result. So the effective rule is: the table's value if specified, otherwise
                    // the component's.
                    if (table.DeleteEnabledSpecified && table.DeleteEnabled != _component.DeleteEnabled) 
                    {
                        tableDefinition.DeleteEnabled = table.DeleteEnabled;
                    }
                    else
                    {
                        tableDefinition.DeleteEnabled = _component.DeleteEnabled;
                    }

                    // Re-initializing for a different connection replaces the old entry, so
                    // Dictionary.Add does not throw on a duplicate id.
                    if (_tableDictionary.ContainsKey(table.Id))
                    {
                        _tableDictionary.Remove(table.Id);
                    }
                    _tableDictionary.Add(table.Id, tableDefinition);
                }

            }

            // Second pass: every loadable table is now in the dictionary, so joins can look up
            // their reference tables by id.
            foreach (Table table in _component.Tables)
            {
                if (_tableDictionary.ContainsKey(table.Id))
                {
                    TableDefinition tableDefinition = _tableDictionary[table.Id];
                    foreach (JoinTable joinTable in table.JoinTables)
                    {
                        // The indexer throws if the referenced table failed to load or is not part
                        // of this component.
                        TableDefinition referenceTableDefinition = _tableDictionary[joinTable.ReferenceId];
                        joinTable.Table = tableDefinition;
                        joinTable.ReferenceTable = referenceTableDefinition;

                        // If the referenced column is transient, the local join column is marked
                        // transient too. ProcessTable then writes NULL for it and the transient
                        // join-key MERGE fills it in later. For example, a local CUSTOMER_ID
                        // joined to a transient ID on the reference table becomes transient.
                        foreach (KeyValuePair<ColumnDefinition, ColumnDefinition> joinColumn in joinTable.GetJoinColumns())
                        {
                            if (joinColumn.Value.Transient)
                            {
                                ColumnDefinition columnDefinition = tableDefinition.GetColumnDefinition(joinColumn.Key.Name);
                                if (columnDefinition != null)
                                {
                                    columnDefinition.Transient = true;
                                }
                            }
                        }
                    }

                    // Lookups and XML xpath lookups inherit the table's resolved schema, which may
                    // be null, as their fallback schema.
                    foreach (EldeTia.Database.DataScripter.Builder.ColumnDefinition column in tableDefinition.ColumnDefinitions)
                    {
                        if (column.HasLookup)
                        {
                            foreach (Lookup lookup in column.Lookups)
                            {
                                InitializeLookup(conn, tableDefinition.Schema, lookup);
                            }
                        }
                        if (column.IsXmlColumn)
                        {
                            foreach (XmlColumnXpath xpath in column.XmlColumn.Xpaths)
                            {
                                InitializeXpathColumn(conn, tableDefinition.Schema, xpath);
                            }
                        }
                    }

                    // Sorts only after lookups and xpaths are resolved. The order set by
                    // ColumnComparer is the order later loops walk: lookups, key generators, XML
                    // column scripts and definition-driven column lists.
                    tableDefinition.ColumnDefinitions.Sort(new ColumnComparer());
                }
            }
            
        }

        /// <summary>
        /// Returns temp-table metadata from the cache, or builds it from a matching
        /// &lt;TempTable&gt; element, matched by name ignoring case. Each template column is copied
        /// with its type, length, precision and scale. A missing definition returns null and is not
        /// cached, so every later request searches again and logs again.
        /// </summary>
        private DatabaseTable LoadTempDatabaseTable(string name)
        {
            DatabaseTable tempDatabaseTable;
            if (_tempTatabaseTableDictionary.TryGetValue(name, out tempDatabaseTable))
            {
                return tempDatabaseTable;
            }

            // Check for Configured Temp Tables
            TempTable tempTable = _component.TableDefinitions.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Null here makes the calling table or lookup unresolved. Initialize then leaves the
            // table out of the dictionary.
            if (tempTable == null)
            {
                Log.Info("Temp Table " + name + " not found, consider adding the <TempTable> element");
                return null;
            }

            tempDatabaseTable = new DatabaseTable();
            tempDatabaseTable.TableName = tempTable.Name;
            foreach (EldeTia.Database.Template.Column templateColumn in tempTable.Columns)
            {
                DatabaseColumn databaseColumn= new DatabaseColumn();
                databaseColumn.Name = templateColumn.Name;
                databaseColumn.DataType = templateColumn.DataType;
                databaseColumn.Length = templateColumn.Length;
                databaseColumn.Precision = templateColumn.Precision;
                databaseColumn.Scale = templateColumn.Scale;

                tempDatabaseTable.Columns.Add(databaseColumn);
            }

            // If the name was already cached, TryAdd keeps the existing entry. This freshly built
            // instance is still returned to the caller.
            _tempTatabaseTableDictionary.TryAdd(name, tempDatabaseTable);

            return tempDatabaseTable;
        }

        /// <summary>
        /// Walks a nested xpath tree depth first. Every lookup at every level is resolved with the
        /// owning table's schema, so nested lookups get LookupTableDefinition and lengths just like
        /// column lookups.
        /// </summary>
        private void InitializeXpathColumn(IDbConnection conn, string schema, XmlColumnXpath xpathColumn)
        {
            foreach (XmlColumnXpath xpath in xpathColumn.Xpaths)
            {
                InitializeXpathColumn(conn, schema, xpath);
            }

            foreach (Lookup lookup in xpathColumn.Lookups)
            {
                InitializeLookup(conn, schema, lookup);
            }
        }

        /// <summary>
        /// Resolves a lookup's table into LookupTableDefinition, using the lookup's own alias or a
        /// fresh one. Missing Length values on the lookup and its criteria are filled from the
        /// looked-up columns. If the table cannot be loaded, nothing on the lookup is assigned.
        /// </summary>
        private void InitializeLookup(IDbConnection conn, string tableSchema, Lookup lookup)
        {
            string schema = null;

            // With IncludeSchema set, the lookup's schema wins over the owning table's. Without
            // it, the schema stays null and names are unqualified.
            if (_component.IncludeSchema)
            {
                if (!string.IsNullOrEmpty(lookup.Schema))
                {
                    schema = lookup.Schema;
                }
                else
                {
                    schema = tableSchema;
                }
            }

            DatabaseTable lookupDatabaseTable;
            // A GTT_ prefix first tries a configured temp table under the full name. Only if none
            // exists is the real table loaded with the prefix removed. For example, GTT_CUSTOMER
            // resolves to a <TempTable> named GTT_CUSTOMER if configured, otherwise to the
            // database table CUSTOMER.
            if (lookup.Table.StartsWith("GTT_"))
            {
                lookupDatabaseTable = LoadTempDatabaseTable(lookup.Table);
                if (lookupDatabaseTable == null && lookup.Table.StartsWith("GTT_"))
                {
                    lookupDatabaseTable = _databaseModelService.LoadDatabaseTable(conn, schema, lookup.Table.Substring("GTT_".Length), false);
                }                
            }
            else
            {
                // Names starting with # or @ are not routed to temp-table definitions here, unlike
                // table names in Initialize and XpathLookupResults.
                lookupDatabaseTable = _databaseModelService.LoadDatabaseTable(conn, schema, lookup.Table, false);
            }
            if (lookupDatabaseTable != null)
            {
                if (string.IsNullOrWhiteSpace(lookup.Alias))
                {
                    lookup.Alias = NextAlias;
                }
                // This TableDefinition is built without a template Table, from the alias, schema
                // and loaded metadata only.
                lookup.LookupTableDefinition = new TableDefinition(lookup.Alias, schema, lookupDatabaseTable);

                // A Length below 1 counts as unset and is copied from the lookup table's column.
                // For example, a lookup declared with Length 0 on a column whose definition
                // reports length 50 ends with Length 50. An unknown column leaves the value
                // unchanged.
                if (lookup.Length < 1)
                {
                    ColumnDefinition columnDefinition = lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column);
                    if (columnDefinition != null)
                    {
                        lookup.Length = columnDefinition.Length;
                    }
                }
                // Criteria lengths follow the same rule, read from the lookup table's columns, so
                // later casts and escapes of criteria values have a size.
                foreach (Criteria criteria in lookup.Criterias)
                {
                    if (criteria.Length < 1)
                    {
                        ColumnDefinition columnDefinition = lookup.LookupTableDefinition.GetColumnDefinition(criteria.Column);
                        if (columnDefinition != null)
                        {
                            criteria.Length = columnDefinition.Length;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload that always produces a forward (non-rollback) script. Its fifth
        /// argument, named deleteAll, is passed on as excludeData.
        /// </summary>
        public void GenerateScript(ISqlWriter writer, Component component, IDbConnection conn, bool deleteMode, bool deleteAll, CancellationToken cancellationToken)
        {
            GenerateScript(writer, component, conn, deleteMode, deleteAll, false, cancellationToken);
        }

        /// <summary>
        /// Writes the full PL/SQL block for the component. The parts come in this order: header,
        /// DECLARE with per-table variables, BEGIN, start message, setups, one ProcessTable section
        /// per table in component order, deletes in reverse order, teardowns, temp-table clean-ups
        /// in reverse order, and EndScript. The itemComponent supplies metadata and variables;
        /// _component supplies the template.
        /// </summary>
        public void GenerateScript(ISqlWriter writer, Component component, IDbConnection conn, bool deleteMode, bool excludeData, bool isRollbackScript, CancellationToken cancellationToken)
        {
            // A null or non-Oracle connection fails here. Catel logs the error and creates the
            // ApplicationException that is thrown.
            if (!(conn is OracleConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Unsupported connection type {0}", conn?.GetType().FullName ?? "null");
            }

            // The connection must already be open. Table data, lookup and reference queries run
            // against it while the script is being written.
            if (conn.State != ConnectionState.Open)
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Database connection is not open {0}", conn.GetType().FullName ?? "null");
            }

            // Initialize is a no-op when the connection points at the same data source and
            // database as the last call. Otherwise it rebuilds every definition.
            Initialize(conn);

            // Category, name and variables describe the item being scripted. Template records the
            // component definition's file name.
            ScriptMetadata metadata = new ScriptMetadata
            {
                Category = component.Category
                ,
                Name = component.Name
                ,
                Variables = component.Variables
                ,
                Template = _component.FileName
            };

            // Parses the connection string so the data source can be written into the script
            // header. A missing data source becomes an empty string.
            OracleConnectionStringBuilder csb = new OracleConnectionStringBuilder(conn.ConnectionString);

            // When IncludeHash is set, the writer hashes its output with SHA-256 and fills in the
            // given placeholder. EndScript receives the same flag.
            if (_component.IncludeHash)
            {
                writer.SetHashAlgorithm(new SHA256Managed(), "${ELDETIA_HASHCODE}");
            }

            string source = csb.DataSource ?? "";
            // The rollback flag only reaches the header writer. The body below is generated the
            // same way for rollback and forward scripts.
            GeneralScript.BeginScript(writer, _component.Options, source, metadata, isRollbackScript);

            // Variables are declared up front because ProcessTable later SELECTs row counts and
            // report summaries INTO them. The loop indexes the dictionary directly, so a table
            // that failed to load throws here.
            writer.WriteLine("DECLARE");
            writer.Indentation(true);

            foreach (Table table in _component.Tables)
            {
                TableDefinition tableDefinition = _tableDictionary[table.Id];
                GeneralScript.WriteVariableDeclarations(writer, tableDefinition);
            }
            writer.Indentation(false);

            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            // Single quotes are stripped from the file name before it goes into the
            // started-message output.
            GeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName.Replace("'", ""));

            writer.WriteLine();

            // Setups are written after the start message and before any table work.
            OracleScript.ProcessSetups(writer, _component.SetUps, conn);

            // Both stacks receive tables in component order, so popping yields reverse order. With
            // tables A, B, C, the merges run A, B, C, while the deletes and clean-ups run C, B, A.
            Stack<Table> deleteStack = new Stack<Table>();
            Stack<Table> cleanUpStack = new Stack<Table>();

            foreach (Table table in _component.Tables)
            {
                deleteStack.Push(table);
                cleanUpStack.Push(table);

                // Each table is fully merged before the next one starts, so later tables' lookups
                // and joins can see rows merged by earlier tables in the same run.
                ProcessTable(table.Id, writer, conn, component, deleteMode, excludeData);
            }

            // Deletes come only after every table has been merged. They act on the DELETE rows
            // that each table's identify step placed in its temp table.
            while (deleteStack.Count > 0)
            {
                Table table = deleteStack.Pop();
                ProcessDelete(table.Id, writer, deleteMode);
            }

            // Teardowns are written between the deletes and the temp-table clean-up.
            OracleScript.ProcessTearDowns(writer, _component.TearDowns, conn);

            // Clean-up empties each delete-enabled temp table in reverse order. The data was only
            // needed during this block.
            while (cleanUpStack.Count > 0)
            {
                Table table = cleanUpStack.Pop();
                ProcessCleanUp(table.Id, writer);
            }

            // EndScript gets the same IncludeHash flag that decided whether the writer was given a
            // hash algorithm above.
            GeneralScript.EndScript(writer, _component.IncludeHash);
        }

        /// <summary>
        /// Collects components referenced by this item's data without writing any SQL. For each
        /// table it runs the lookup data query. For every returned row it runs the Reference SQL of
        /// each lookup that has a ReferenceId, for both plain column lookups and XML xpath lookups.
        /// Each (type, identifier) pair it finds is turned into a Component. It relies on
        /// _tableDictionary from an earlier Initialize; tables missing from it are skipped.
        /// </summary>
        public List<Component> GetReferences(Component component, IDbConnection conn)
        {
            if (!(conn is OracleConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Unsupported connection type {0}", conn?.GetType().FullName ?? "null");
            }

            // The list is deduplicated with Contains, so a component reached from several rows,
            // columns or tables appears once, in first-seen order.
            List<Component> references = new List<Component>();

            // This overload of setups and teardowns takes no writer; it works directly on the
            // connection around the reference queries.
            OracleScript.ProcessSetups(_component.SetUps, conn);

            foreach (Table table in _component.Tables)
            {
                if (_tableDictionary.ContainsKey(table.Id))
                {
                    TableDefinition tableDefinition = _tableDictionary[table.Id];

                    // A null query means QueryHelper found nothing to look up for this table, and
                    // the table is skipped.
                    string query = QueryHelper.GetLookupDataQuery(tableDefinition, component);
                    if (query != null)
                    {
                        // Any exception inside a table, including a failed data query or an XML
                        // parse error, is logged. Processing moves on to the next table, and
                        // references collected so far are kept.
                        try
                        {
                            DataTable lookupsTable = new DataTable();
                            using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(query, (OracleConnection)conn)))
                            {
                                adapter.Fill(lookupsTable);
                            }

                            foreach (DataRow row in lookupsTable.Rows)
                            {
                                // Only template columns that declare at least one lookup are
                                // examined.
                                foreach (EldeTia.Database.Template.Column column in table.Columns.Where(c => c.Lookups != null && c.Lookups.Count > 0))
                                {
                                    try
                                    {
                                        // Lookups without a ReferenceId only map values and never
                                        // produce components.
                                        foreach (Lookup reference in column.Lookups.Where(r => !string.IsNullOrWhiteSpace(r.ReferenceId)))
                                        {
                                            // The lookup data query returns lookup values in
                                            // columns named alias_column. For example, a lookup
                                            // with alias AB on column CODE is read from AB_CODE. A
                                            // DBNull there means there is nothing to resolve.
                                            if (!row.IsNull(reference.TableAlias + "_" + reference.Column))
                                            {
                                                object lookupId = row[reference.TableAlias + "_" + reference.Column];
                                                // References are matched to the lookup by Id with
                                                // Equals. A missing reference, or one with no Text,
                                                // is skipped silently.
                                                Reference lookupReference = _component.References.FirstOrDefault(r => r.Id.Equals(reference.ReferenceId));
                                                if (lookupReference != null && lookupReference.Text != null && lookupReference.Text.Length > 0)
                                                {
                                                    DataTable referenceResults = new DataTable();
                                                    // Only the first Text entry is used as SQL, after
                                                    // trimming.
                                                    string lookupSql = lookupReference.Text[0];
                                                    if (lookupSql != null)
                                                    {
                                                        lookupSql = lookupSql.Trim();
                                                        // Builds a throwaway column from the lookup's
                                                        // declared type, precision, scale and length, so
                                                        // ToEscapedString writes the looked-up id as a
                                                        // literal of that type. A blank type is treated as
                                                        // VARCHAR2 just below.
                                                        DatabaseColumn databaseColumn = new DatabaseColumn
                                                        {
                                                            DataType = reference.Type,
                                                            Precision = reference.Precision,
                                                            Scale = reference.Scale,
                                                            Length = reference.Length,
                                                            Name = reference.Column
                                                        };
                                                        if (string.IsNullOrWhiteSpace(reference.Type))
                                                        {
                                                            databaseColumn.DataType = "VARCHAR2";
                                                        }
                                                        EldeTia.Database.DataScripter.Builder.ColumnDefinition lookupColumnDefinition = new EldeTia.Database.DataScripter.Builder.ColumnDefinition(null, databaseColumn);
                                                        // Every occurrence of the reference's Variable token
                                                        // in the SQL is replaced by the escaped literal of
                                                        // the looked-up id.
                                                        lookupSql = lookupSql.Replace(lookupReference.Variable, GeneralScript.ToEscapedString(lookupId, lookupColumnDefinition));
                                                        using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(lookupSql, (OracleConnection)conn)))
                                                        {
                                                            adapter.Fill(referenceResults);
                                                        }

                                                        foreach (DataRow dataRow in referenceResults.Rows)
                                                        {
                                                            // The reference query must return the component type
                                                            // and identifier as its first two columns, both as
                                                            // strings. A DBNull or non-string value makes the
                                                            // cast throw; the per-column catch logs it.
                                                            string type = (string)dataRow[0];
                                                            string identifier = (string)dataRow[1];
                                                            Component lookupComponent = new Component(type, identifier);
                                                            if (!references.Contains(lookupComponent))
                                                            {
                                                                references.Add(lookupComponent);
                                                            }
                                                        }
                                                    }

                                                }
                                            }
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        // A failure on one column is logged and the remaining
                                        // lookup columns of the same row are still tried.
                                        Log.Error(exception, "Failed to resolve lookup on column {0}", column.Name);
                                    }
                                }

                                // A fresh substitution map for each row, so hash keys found for
                                // one row's XML are not carried into the next row.
                                Dictionary<string, Dictionary<string, XmlSubstitutionResult>> xmlSubstitutions = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();

                                // XML columns without xpaths are skipped. Columns whose definition
                                // is unknown are logged and skipped.
                                foreach (EldeTia.Database.Template.Column xmlColumn in table.Columns.Where(c => c.XmlColumn != null))
                                {
                                    if (xmlColumn.XmlColumn.Xpaths.Any())
                                    {
                                        Dictionary<string, XmlSubstitutionResult> xmlsubs;
                                        if (!xmlSubstitutions.TryGetValue(xmlColumn.Name, out xmlsubs))
                                        {
                                            xmlsubs = new Dictionary<string, XmlSubstitutionResult>();
                                            xmlSubstitutions.Add(xmlColumn.Name, xmlsubs);
                                        }

                                        ColumnDefinition columnDefinition = tableDefinition.GetColumnDefinition(xmlColumn.Name);
                                        if (columnDefinition == null)
                                        {
                                            Log.Warning("Skipping Xml Column {0} as could not determine column definition.", xmlColumn.Name);
                                        }
                                        else
                                        {
                                            if (columnDefinition != null)
                                            {
                                                // Called without a StringBuilder, ProcessXmlColumn
                                                // only fills xmlsubs with hash keys, key values and
                                                // lookup references. The rewritten XML itself is
                                                // discarded.
                                                ProcessXmlColumn(conn, tableDefinition.Schema, columnDefinition, xmlsubs, row);
                                            }
                                        }
                                    }
                                }

                                // Walks every hash key that XML processing registered against a
                                // lookup with a ReferenceId, then runs that lookup's Reference SQL
                                // just as for plain column lookups.
                                foreach (Dictionary<string, XmlSubstitutionResult> results in xmlSubstitutions.Values)
                                {
                                    foreach (XmlSubstitutionResult result in results.Values)
                                    {
                                        foreach (string hashKey in result.GetLookupReferenceKeys())
                                        {
                                            Lookup lookup = result.GetLookupForHashKey(hashKey);
                                            if (lookup != null)
                                            {
                                                Reference lookupReference = _component.References.FirstOrDefault(r => r.Id.Equals(lookup.ReferenceId));
                                                if (lookupReference != null && lookupReference.Text != null && lookupReference.Text.Length > 0)
                                                {
                                                    // Only the first recorded key value for the hash is
                                                    // used to fill the reference's Variable token. Empty
                                                    // or null key values skip the query.
                                                    List<KeyValuePair<string, object>> keys = result.GetKeys(hashKey);
                                                    if (keys != null && keys.Count > 0) 
                                                    {
                                                        if (keys[0].Value != null)
                                                        {
                                                            DataTable referenceResults = new DataTable();
                                                            string lookupSql = lookupReference.Text[0];
                                                            if (lookupSql != null)
                                                            {
                                                                lookupSql = lookupSql.Trim();
                                                                DatabaseColumn databaseColumn = new DatabaseColumn
                                                                {
                                                                    DataType = lookup.Type,
                                                                    Precision = lookup.Precision,
                                                                    Scale = lookup.Scale,
                                                                    Length = lookup.Length,
                                                                    Name = lookup.Column
                                                                };
                                                                if (string.IsNullOrWhiteSpace(lookup.Type))
                                                                {
                                                                    databaseColumn.DataType = "VARCHAR2";
                                                                }
                                                                EldeTia.Database.DataScripter.Builder.ColumnDefinition lookupColumnDefinition = new EldeTia.Database.DataScripter.Builder.ColumnDefinition(null, databaseColumn);
                                                                lookupSql = lookupSql.Replace(lookupReference.Variable, GeneralScript.ToEscapedString(keys[0].Value, lookupColumnDefinition));
                                                                using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(lookupSql, (OracleConnection)conn)))
                                                                {
                                                                    adapter.Fill(referenceResults);
                                                                }

                                                                foreach (DataRow dataRow in referenceResults.Rows)
                                                                {
                                                                    string type = (string)dataRow[0];
                                                                    string identifier = (string)dataRow[1];
                                                                    Component lookupComponent = new Component(type, identifier);
                                                                    if (!references.Contains(lookupComponent))
                                                                    {
                                                                        references.Add(lookupComponent);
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
                        catch (Exception exception)
                        {
                            Log.Error(exception, "Failed to resolve references on table {0}", table.TableName);
                        }

                    }
                }
            }

            OracleScript.ProcessTearDowns(_component.TearDowns, conn);

            return references;
        }

        /// <summary>
        /// Empties the temp table of a delete-enabled table at the end of the script. Tables
        /// without delete enabled are left alone, even in deleteMode.
        /// </summary>
        private void ProcessCleanUp(int tableId, ISqlWriter writer)
        {
            TableDefinition tableDef = _tableDictionary[tableId];
            if (!tableDef.DeleteEnabled)
            {
                return;
            }

            StringBuilder tempSql = new StringBuilder();

            tempSql.Append("-- CLEAN UP : ");
            tempSql.Append(_component.GetTempTableName(tableDef));
            writer.WriteLine(tempSql.ToString());
            tempSql.Clear();

            tempSql.Append("DELETE FROM ");
            tempSql.Append(_component.GetTempTableName(tableDef));
            tempSql.Append(";");
            writer.WriteLine(tempSql.ToString());
            tempSql.Clear();
        }

        /// <summary>
        /// Deletes real-table rows that have a DELETE-tagged row in the temp table, matched on the
        /// join built by GetMergeOnJoin. Runs when the table has delete enabled or when the whole
        /// script is in deleteMode.
        /// </summary>
        private void ProcessDelete(int tableId, ISqlWriter writer, bool deleteMode)
        {
            TableDefinition tableDef = _tableDictionary[tableId];
            if (!tableDef.DeleteEnabled && !deleteMode)
            {
                return;
            }

            StringBuilder tempSql = new StringBuilder();

            tempSql.Append("-- DELETE : ");
            tempSql.Append(GetTableName(tableDef));
            writer.WriteLine(tempSql.ToString());
            tempSql.Clear();

            // The target table is aliased TGT and the temp table SRC. GetMergeOnJoin uses these
            // two aliases to build the key join.
            tempSql.Append("DELETE FROM ");
            tempSql.Append(GetTableName(tableDef));
            tempSql.Append(" \"TGT\"");
            writer.WriteLine(tempSql.ToString());
            tempSql.Clear();

            writer.WriteLine("WHERE EXISTS (");
            writer.Indentation(true);

            tempSql.Append("SELECT 1 FROM ");
            tempSql.Append(_component.GetTempTableName(tableDef));
            tempSql.Append(" \"SRC\"");
            writer.WriteLine(tempSql.ToString());
            tempSql.Clear();

            // Only temp rows tagged DELETE in the action column, by WriteIdentifyDeletes, select
            // target rows. Rows tagged INSERT or UPDATE never cause a delete.
            tempSql.Append("WHERE \"SRC\".\"");
            tempSql.Append(_component.GttActionColumn);
            tempSql.Append("\" = 'DELETE'");
            writer.WriteLine(tempSql.ToString());
            tempSql.Clear();

            tempSql.Append("AND ");
            tempSql.Append(GeneralScript.GetMergeOnJoin(tableDef, "SRC", "TGT"));
            writer.WriteLine(tempSql.ToString());
            tempSql.Clear();

            writer.Indentation(false);
            writer.WriteLine(");");

        }

        /// <summary>
        /// Writes one table's section of the script. Steps, in order: copy the current rows into
        /// the temp table, write XML column scripts, count rows, resolve transient primary and join
        /// keys, apply lookups and key generators, tag rows INSERT, UPDATE or DELETE, merge into
        /// the real table, and print a summary. Keys and lookups must be filled before tagging,
        /// because the tagging compares key columns with the target table.
        /// </summary>
        private void ProcessTable(int tableId, ISqlWriter writer, IDbConnection conn, Component itemComponent, bool deleteMode, bool excludeData)
        {
            TableDefinition tableDef = _tableDictionary[tableId];

            // A table with insert, update and delete all disabled gets no section. Its delete and
            // clean-up calls still run later, keyed only on its own flags and deleteMode.
            if (!tableDef.Table.InsertEnabled && !tableDef.Table.UpdateEnabled && !tableDef.DeleteEnabled)
            {
                return;
            }
            GeneralScript.WriteTableTitle(writer, tableDef.Schema, tableDef.Name);

            // Table options are written verbatim as "SET name value;" lines before the data
            // inserts.
            if (tableDef.Table.Options.Any())
            {
                foreach (Option option in tableDef.Table.Options)
                {
                    writer.WriteLine(string.Format("SET {0} {1};", option.Name, option.Value));
                }
                writer.WriteLine();
            }

            // The data query comes from QueryHelper and reflects excludeData and the item
            // component. The rows are read now, while the script is being written, and embedded as
            // literals.
            string tableDataQuery = QueryHelper.GetTableDataQuery(tableDef, itemComponent, excludeData);

            DataTable tableData = new DataTable();
            using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(tableDataQuery, (OracleConnection)conn)))
            {
                adapter.Fill(tableData);
            }

            // Create a per script XML Transform Lookup Cache
            Dictionary<string, Dictionary<string, XmlSubstitutionResult>> xmlSubstitutions = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();
            // The result columns are captured once and reused for both the column list and the
            // values list of every row.
            DataColumn[] tableColumns = tableData.Columns.Cast<DataColumn>().ToArray();
            foreach (DataRow row in tableData.Rows)
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("INSERT INTO ");
                sql.Append(_component.GetTempTableName(tableDef));
                sql.Append(" (");
                bool first = true;
                // Column list rule: result columns with no definition, such as alias_column lookup
                // criteria columns, are always included. Defined columns are included only if
                // Include is set and they are not computed. The VALUES loop below must apply the
                // same rule so the counts line up.
                foreach (DataColumn column in tableColumns.ToArray())
                {
                    ColumnDefinition columnDefinition = tableDef.GetColumnDefinition(column.ColumnName);
                    if (columnDefinition == null || (columnDefinition.Include && !columnDefinition.IsComputed))
                    {
                        if (!first)
                        {
                            sql.Append(", ");
                        }
                        else
                        {
                            first = false;
                        }
                        sql.Append("\"");
                        sql.Append(column.ColumnName);
                        sql.Append("\"");
                    }
                }
                sql.Append(") VALUES (");
                first = true;
                foreach (DataColumn column in tableColumns.ToArray())
                {
                    ColumnDefinition columnDefinition = tableDef.GetColumnDefinition(column.ColumnName);
                    // Undefined result columns are escaped by their .NET DataType. Nulls are
                    // passed as a null value so ToEscapedString can write its null literal.
                    if (columnDefinition == null)
                    {
                        if (!first)
                        {
                            sql.Append(", ");
                        }
                        else
                        {
                            first = false;
                        }
                        if (row.IsNull(column))
                        {
                            if (column != null)
                            {
                                sql.Append(GeneralScript.ToEscapedString(null, column.DataType, columnDefinition));
                            }
                            else
                            {
                                sql.Append(GeneralScript.ToEscapedString(null, typeof(string), columnDefinition));
                            }
                        }
                        else
                        {
                            sql.Append(GeneralScript.ToEscapedString(row[column.ColumnName], column.DataType, columnDefinition));
                        }
                    }
                    else if (columnDefinition != null)
                    {
                        // Same inclusion test as the column list, keeping the value positions
                        // aligned with the column names.
                        if (columnDefinition.Include && !columnDefinition.IsComputed)
                        {
                            if (!first)
                            {
                                sql.Append(", ");
                            }
                            else
                            {
                                first = false;
                            }
   
                            // A transient column is always written as NULL, and a later MERGE
                            // fills it. Its fetched value belongs to another database and would
                            // not match here.
                            if (columnDefinition.Transient)
                            {
                                sql.Append("NULL");
                            }
                            else if (columnDefinition.Value != null)
                            {
                                // A fixed Value from the template overrides the fetched row value
                                // for every row.
                                sql.Append(GeneralScript.ToEscapedString(columnDefinition.Value, columnDefinition));
                            }
                            else if (columnDefinition.HasLookup)
                            {
                                // A transient lookup whose criteria columns came back non-null
                                // forces NULL. The lookup MERGE only fills target columns that are
                                // still NULL, so it then supplies the value. With no such lookup,
                                // the fetched value is kept as is.
                                bool isNull = false;
                                foreach (Lookup lookup in columnDefinition.Lookups)
                                {
                                    if(lookup.Transient && lookup.Criterias.Any(criteria => !row.IsNull(lookup.TableAlias + "_" + criteria.Column)))
                                    {
                                        isNull = true;
                                        break;
                                    }
                                }

                                if(isNull)
                                {
                                    sql.Append("NULL");
                                }
                                else
                                {
                                    sql.Append(GeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                                }
                            }
                            else if (row.IsNull(column))
                            {
                                // A DBNull value, on a column that is not transient and has no
                                // fixed value or lookup, is written as the column's null literal.
                                sql.Append(GeneralScript.ToEscapedString(null, columnDefinition));
                            }
                            else if (columnDefinition.IsXmlColumn && columnDefinition.XmlColumn.Xpaths.Any()) 
                            {
                                // Substitution maps are kept per column name for the whole table,
                                // so XmlSubstitutionResult entries from earlier rows are reused.
                                // XpathLookupResults skips values that are already keys in the
                                // map.
                                Dictionary<string, XmlSubstitutionResult> xmlsubs;
                                if (!xmlSubstitutions.TryGetValue(columnDefinition.Name, out xmlsubs))
                                {
                                    xmlsubs = new Dictionary<string, XmlSubstitutionResult>();
                                    xmlSubstitutions.Add(columnDefinition.Name, xmlsubs);
                                }

                                // The row's XML is parsed, its xpath-selected values are replaced
                                // by hash keys, and the rewritten, escaped document is appended as
                                // this column's value.
                                ProcessXmlColumn(conn, tableDef.Schema, columnDefinition, xmlsubs, row, sql);
                            }
                            else
                            {
                                sql.Append(GeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                            }
                        }
                    }
                }
                // One INSERT statement per fetched row, so the script grows with the number of
                // rows returned by the data query.
                sql.Append(");");
                writer.WriteLine(sql.ToString());
            }
            tableData.Dispose();
            writer.WriteLine(string.Empty);

            // Numbers the XML columns that have xpaths, starting at 1, in sorted column order.
            // XPathColumnScript receives the number with each column.
            int lookupIndex = 1;

            // Need to parse and escape all XPath Lookup & Replace Cells
            foreach (EldeTia.Database.DataScripter.Builder.ColumnDefinition columnDefinition in tableDef.ColumnDefinitions)
            {
                if (columnDefinition.IsXmlColumn && columnDefinition.XmlColumn.Xpaths.Any())
                {
                    Dictionary<string, XmlSubstitutionResult> xmlsubs;
                    // xmlsubs stays null for a column that never had a non-null XML value, for
                    // example when the query returned no rows. XPathColumnScript receives that
                    // null.
                    xmlSubstitutions.TryGetValue(columnDefinition.Name, out xmlsubs);

                    XPathColumnScript.WriteXmlColumnSql(_component, writer, tableDef, columnDefinition, xmlsubs, lookupIndex);
                    lookupIndex++;
                }
            }

            // Stores the temp-table row count in the per-table variable declared in the DECLARE
            // section, and prints it.
            StringBuilder rowCountSql = new StringBuilder();
            rowCountSql.Append("SELECT COUNT(*) INTO ");
            rowCountSql.Append(VariableHelper.GetTableRowCountVariableName(tableDef));
            rowCountSql.Append(" FROM ");
            rowCountSql.Append(_component.GetTempTableName(tableDef));
            rowCountSql.Append(";");
            writer.WriteLine(rowCountSql.ToString());
            rowCountSql.Clear();

            rowCountSql.Append("dbms_output.put_line('INFO: ");
            rowCountSql.Append(_component.GetTempTableName(tableDef));
            rowCountSql.Append(" Table Record Count: ' || ");
            rowCountSql.Append(VariableHelper.GetTableRowCountVariableName(tableDef));
            rowCountSql.Append(");");
            writer.WriteLine(rowCountSql.ToString());
            writer.WriteLine();

            StringBuilder identifySql = new StringBuilder();

            // Resolve Transient Primary Keys & Alternative Join Keys against the Primary Table
            EldeTia.Database.DataScripter.Builder.ColumnDefinition[] primaryKeys = tableDef.GetPrimaryKeyDefinitions();
            // Alternative keys let rows be matched by business key when primary key values differ
            // between databases.
            EldeTia.Database.DataScripter.Builder.ColumnDefinition[] alteranteKeys = tableDef.GetAlternativeKeyDefinitions();
            // Only needed when a primary key column is transient (NULL in the temp table) and
            // alternative keys exist to find the real value.
            if (primaryKeys.Any(pk => pk.Transient) && alteranteKeys.Any())
            {
                identifySql.Append("-- Resolve ");
                identifySql.Append(_component.GetTempTableName(tableDef));
                identifySql.Append(" Transient Primary Keys");
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                // Merges into the temp table from a DISTINCT join of temp rows to the real table
                // on the alternative keys, copying the real primary key into each matched temp
                // row. For example, a temp row with CODE 'X' and a NULL transient ID, matched to a
                // target row with CODE 'X' and ID 7, gets ID 7.
                identifySql.Append("MERGE INTO ");
                identifySql.Append(_component.GetTempTableName(tableDef));
                identifySql.Append(" \"TGT\"");
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                identifySql.Append("USING ( ");
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                identifySql.Append("SELECT DISTINCT ");
                bool first = true;
                foreach (EldeTia.Database.DataScripter.Builder.ColumnDefinition primaryKey in primaryKeys.Where(pk => pk.Transient))
                {
                    if (primaryKey.Transient)
                    {
                        if (!first)
                        {
                            identifySql.Append(", ");
                        }
                        identifySql.Append("\"");
                        identifySql.Append(tableDef.Alias);
                        identifySql.Append("\".\"");
                        identifySql.Append(primaryKey.Name);
                        identifySql.Append("\"");
                        first = false;
                    }
                }

                // Alternative keys are selected after the transient primary keys, so the MERGE ON
                // clause can reference them on SRC.
                for (int i = 0; i < alteranteKeys.Length; i++)
                {
                    if (!first)
                    {
                        identifySql.Append(", ");
                    }
                    identifySql.Append("\"");
                    identifySql.Append(tableDef.Alias);
                    identifySql.Append("\"");
                    identifySql.Append(".");
                    identifySql.Append("\"");
                    identifySql.Append(alteranteKeys[i].Name);
                    identifySql.Append("\"");
                }

                writer.Indentation(true);
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                identifySql.Append("FROM ");
                identifySql.Append(_component.GetTempTableName(tableDef));
                identifySql.Append(" \"GTT\"");
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                identifySql.Append("INNER JOIN ");
                identifySql.Append(GetTableName(tableDef));
                identifySql.Append(" ");
                identifySql.Append("\"");
                identifySql.Append(tableDef.Alias);
                identifySql.Append("\"");
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                // Temp rows and real rows are paired on every alternative key with AND. A row
                // whose alternative keys match no real row keeps its NULL key.
                identifySql.Append("ON ");
                for (int i = 0; i < alteranteKeys.Length; i++)
                {
                    if (i > 0)
                    {
                        identifySql.Append(" AND ");
                    }
                    identifySql.Append("\"");
                    identifySql.Append(tableDef.Alias);
                    identifySql.Append("\"");
                    identifySql.Append(".");
                    identifySql.Append("\"");
                    identifySql.Append(alteranteKeys[i].Name);
                    identifySql.Append("\"");
                    identifySql.Append(" = ");
                    identifySql.Append("\"GTT\".");
                    identifySql.Append("\"");
                    identifySql.Append(alteranteKeys[i].Name);
                    identifySql.Append("\"");
                }
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                writer.Indentation(false);
                // Paired back to the temp rows on the same alternative keys, now named on the SRC
                // subquery.
                identifySql.Append(") SRC ON (");
                for (int i = 0; i < alteranteKeys.Length; i++)
                {
                    if (i > 0)
                    {
                        identifySql.Append(" AND ");
                    }
                    identifySql.Append("\"");
                    identifySql.Append("TGT");
                    identifySql.Append("\"");
                    identifySql.Append(".");
                    identifySql.Append("\"");
                    identifySql.Append(alteranteKeys[i].Name);
                    identifySql.Append("\"");
                    identifySql.Append(" = ");
                    identifySql.Append("\"SRC\".");
                    identifySql.Append("\"");
                    identifySql.Append(alteranteKeys[i].Name);
                    identifySql.Append("\"");
                }
                identifySql.Append(")");
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                // Only the transient primary key columns are overwritten. Oracle MERGE cannot
                // update the columns used in its ON clause, and the alternative keys used there
                // are not touched.
                writer.WriteLine("WHEN MATCHED THEN UPDATE");
                identifySql.Append("SET ");

                first = true;
                foreach (EldeTia.Database.DataScripter.Builder.ColumnDefinition primaryKey in primaryKeys.Where(pk => pk.Transient))
                {
                    if (primaryKey.Transient)
                    {
                        if (!first)
                        {
                            identifySql.Append(", ");
                        }
                        identifySql.Append("\"");
                        identifySql.Append("TGT");
                        identifySql.Append("\".\"");
                        identifySql.Append(primaryKey.Name);
                        identifySql.Append("\" = \"");                        
                        identifySql.Append("SRC");
                        identifySql.Append("\".\"");
                        identifySql.Append(primaryKey.Name);
                        identifySql.Append("\"");
                        first = false;
                    }
                }
                
                identifySql.Append(";");
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                // sql%rowcount after the MERGE reports how many temp rows received a primary key.
                identifySql.Append("dbms_output.put_line('INFO: ");
                identifySql.Append(GetTableName(tableDef));
                identifySql.Append(" : Transient Primary Keys Matched : '");
                identifySql.Append(" || sql%rowcount);");
                writer.WriteLine(identifySql.ToString());
                identifySql.Clear();

                writer.WriteLine();
            }

            // Resolve Transient Join Keys for the non primary tables
            foreach (JoinTable joinTable in tableDef.Table.JoinTables.Where(j => j.Relationship.Equals(Relationship.Inner) || j.Relationship.Equals(Relationship.LeftOuter)))
            {
                // Alternative keys of the referenced table are used to find the referenced row's
                // real key value.
                EldeTia.Database.DataScripter.Builder.ColumnDefinition[] referenceTableKeys = joinTable.ReferenceTable.GetAlternativeKeyDefinitions();
                // Each pair maps a local join column (Key) to the referenced table's column
                // (Value). Initialize marked a local column transient when its referenced column
                // is transient.
                List<KeyValuePair<EldeTia.Database.DataScripter.Builder.ColumnDefinition, EldeTia.Database.DataScripter.Builder.ColumnDefinition>> joins = joinTable.GetJoinColumns();
                // Only Inner and LeftOuter joins with a transient local column, whose reference
                // table has alternative keys, get this MERGE.
                if (joins.Any(c => c.Key.Transient) && referenceTableKeys.Any())
                {
                    identifySql = new StringBuilder();
                    identifySql.Append("-- Resolve ");
                    identifySql.Append(_component.GetTempTableName(tableDef));
                    identifySql.Append(" Transient Join Keys");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    identifySql.Append("MERGE INTO ");
                    identifySql.Append(_component.GetTempTableName(tableDef));
                    identifySql.Append(" \"TGT\"");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    identifySql.Append("USING ( ");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    // Selects the referenced table's real values for the transient join columns,
                    // together with its alternative keys, from temp rows joined to the real
                    // referenced table.
                    identifySql.Append("SELECT DISTINCT ");
                    bool first = true;
                    foreach (KeyValuePair<EldeTia.Database.DataScripter.Builder.ColumnDefinition, EldeTia.Database.DataScripter.Builder.ColumnDefinition> joinColumn in joins.Where(c => c.Key.Transient))
                    {
                        if (!first)
                        {
                            identifySql.Append(", ");
                        }
                        identifySql.Append("\"");
                        identifySql.Append(joinTable.ReferenceTable.Alias);
                        identifySql.Append("\".\"");
                        identifySql.Append(joinColumn.Value.Name);
                        identifySql.Append("\"");
                        first = false;
                    }

                    for (int i = 0; i < referenceTableKeys.Length; i++)
                    {
                        if (!first)
                        {
                            identifySql.Append(", ");
                        }
                        identifySql.Append("\"");
                        identifySql.Append(joinTable.ReferenceTable.Alias);
                        identifySql.Append("\"");
                        identifySql.Append(".");
                        identifySql.Append("\"");
                        identifySql.Append(referenceTableKeys[i].Name);
                        identifySql.Append("\"");
                    }
                    writer.Indentation(true);
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    identifySql.Append("FROM ");
                    identifySql.Append(_component.GetTempTableName(tableDef));
                    identifySql.Append(" \"GTT\"");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    identifySql.Append("INNER JOIN ");
                    identifySql.Append(GetTableName(joinTable.ReferenceTable));
                    identifySql.Append(" \"");
                    identifySql.Append(joinTable.ReferenceTable.Alias);
                    identifySql.Append("\"");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    identifySql.Append("ON ");
                    if (referenceTableKeys == null && referenceTableKeys.Length == 0) 
                    {
                        first = true;
                        foreach (KeyValuePair<EldeTia.Database.DataScripter.Builder.ColumnDefinition, EldeTia.Database.DataScripter.Builder.ColumnDefinition> joinColumn in joins.Where(c => c.Key.Transient))
                        {
                            if (!first)
                            {
                                identifySql.Append(" AND ");
                            }
                            identifySql.Append("\"");
                            identifySql.Append(joinTable.ReferenceTable.Alias);
                            identifySql.Append("\"");
                            identifySql.Append(".");
                            identifySql.Append("\"");
                            identifySql.Append(joinColumn.Value.Name);
                            identifySql.Append("\"");
                            identifySql.Append(" = ");
                            identifySql.Append("\"GTT\".");
                            identifySql.Append("\"");
                            identifySql.Append(joinColumn.Key.Name);
                            identifySql.Append("\"");
                            first = false;
                        }
                    }
                    else 
                    {
                        // The temp table carries the referenced table's alternative keys as
                        // alias_key columns. For example, reference alias AC with key CODE is
                        // matched against "GTT"."AC_CODE".
                        for (int i = 0; i < referenceTableKeys.Length; i++)
                        {
                            if (i > 0)
                            {
                                identifySql.Append(" AND ");
                            }
                            identifySql.Append("\"");
                            identifySql.Append(joinTable.ReferenceTable.Alias);
                            identifySql.Append("\"");
                            identifySql.Append(".");
                            identifySql.Append("\"");
                            identifySql.Append(referenceTableKeys[i].Name);
                            identifySql.Append("\"");
                            identifySql.Append(" = ");
                            identifySql.Append("\"GTT\".");
                            identifySql.Append("\"");
                            identifySql.Append(joinTable.ReferenceTable.Alias);
                            identifySql.Append("_");
                            identifySql.Append(referenceTableKeys[i].Name);
                            identifySql.Append("\"");
                        }
                    }
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    writer.Indentation(false);
                    identifySql.Append(") SRC ON (");
                    if (referenceTableKeys == null && referenceTableKeys.Length == 0)
                    {
                        first = true;
                        foreach (KeyValuePair<EldeTia.Database.DataScripter.Builder.ColumnDefinition, EldeTia.Database.DataScripter.Builder.ColumnDefinition> joinColumn in joins.Where(c => c.Key.Transient))
                        {
                            if (!first)
                            {
                                identifySql.Append(" AND ");
                            }
                            identifySql.Append("\"");
                            identifySql.Append("SRC");
                            identifySql.Append("\"");
                            identifySql.Append(".");
                            identifySql.Append("\"");
                            identifySql.Append(joinColumn.Value.Name);
                            identifySql.Append("\"");
                            identifySql.Append(" = ");
                            identifySql.Append("\"TGT\".");
                            identifySql.Append("\"");
                            identifySql.Append(joinColumn.Key.Name);
                            identifySql.Append("\"");
                            first = false;
                        }
                    }
                    else 
                    {
                        // The MERGE matches temp rows on the same alias_key columns, joined by AND
                        // for multi-column keys.
                        for (int i = 0; i < referenceTableKeys.Length; i++)
                        {
                            if (i > 0)
                            {
                                identifySql.Append(" AND ");
                            }
                            identifySql.Append("\"");
                            identifySql.Append("SRC");
                            identifySql.Append("\"");
                            identifySql.Append(".");
                            identifySql.Append("\"");
                            identifySql.Append(referenceTableKeys[i].Name);
                            identifySql.Append("\"");
                            identifySql.Append(" = ");
                            identifySql.Append("\"TGT\".");
                            identifySql.Append("\"");
                            identifySql.Append(joinTable.ReferenceTable.Alias);
                            identifySql.Append("_");
                            identifySql.Append(referenceTableKeys[i].Name);
                            identifySql.Append("\"");
                        }
                    }
                    identifySql.Append(")");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    writer.WriteLine("WHEN MATCHED THEN UPDATE");
                    identifySql.Append("SET ");

                    first = true;
                    // Copies each referenced column's real value into the matching local join
                    // column of the temp row.
                    foreach (KeyValuePair<EldeTia.Database.DataScripter.Builder.ColumnDefinition, EldeTia.Database.DataScripter.Builder.ColumnDefinition> joinColumn in joins.Where(c => c.Key.Transient))
                    {
                        if (!first)
                        {
                            identifySql.Append(", ");
                        }
                        identifySql.Append("\"");
                        identifySql.Append("TGT");
                        identifySql.Append("\".\"");
                        identifySql.Append(joinColumn.Key.Name);
                        identifySql.Append("\" = \"");
                        identifySql.Append("SRC");
                        identifySql.Append("\".\"");
                        identifySql.Append(joinColumn.Value.Name);
                        identifySql.Append("\"");
                        first = false;
                    }

                    identifySql.Append(";");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    // sql%rowcount after the MERGE reports how many temp rows received join key
                    // values.
                    identifySql.Append("dbms_output.put_line('INFO: ");
                    identifySql.Append(GetTableName(tableDef));
                    identifySql.Append(" : Transient Join Keys Matched : '");
                    identifySql.Append(" || sql%rowcount);");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    writer.WriteLine();
                }
            }

            // Process Lookups
            foreach (EldeTia.Database.DataScripter.Builder.ColumnDefinition columnDef in tableDef.ColumnDefinitions)
            {
                if (columnDef.HasLookup)
                {
                    // Counts lookups within one column, starting at 1. The count makes the
                    // row-count variable names unique when a column has several WhenNotFound
                    // lookups.
                    int lookupIndex1 = 0;
                    foreach (Lookup lookup in columnDef.Lookups)
                    {
                        lookupIndex1++;
                        // Each lookup MERGE only fills rows still NULL, so several lookups on one
                        // column act as fallbacks in list order.
                        WriteLookup(writer, tableDef, columnDef, lookup);

                        // WhenNotFound opens its own PL/SQL sub-block to count rows the lookups
                        // left NULL, and can warn, fail or assign a default.
                        if (lookup.WhenNotFound != null)
                        {
                            writer.WriteLine("DECLARE");
                            writer.Indentation(true);

                            // Variable name: the lookup table name with spaces turned into
                            // underscores, lowercased, then _rc and the lookup's position. For
                            // example, the second lookup against "Order Status" uses
                            // order_status_rc2.
                            string lookurpRCName = lookup.Table.Replace(" ", "_").ToLower() + "_rc" + Convert.ToString(lookupIndex1);
                            identifySql.Append(lookurpRCName);
                            identifySql.Append(" INT;");
                            writer.WriteLine(identifySql.ToString());
                            identifySql.Clear();

                            writer.Indentation(false);
                            writer.WriteLine("BEGIN");
                            writer.Indentation(true);

                            identifySql.Append("SELECT COUNT(1) INTO ");
                            identifySql.Append(lookurpRCName);

                            identifySql.Append(" FROM ");
                            identifySql.Append(_component.GetTempTableName(tableDef));
                            identifySql.Append(" WHERE \"");
                            identifySql.Append(columnDef.Name);
                            identifySql.Append("\" IS NULL");
                            // IgnoreValues are appended raw between commas, so each must already
                            // be a valid SQL literal, quotes included for strings.
                            if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                            {
                                identifySql.Append(" AND \"");
                                identifySql.Append(columnDef.Name);
                                identifySql.Append("\" NOT IN (");
                                bool firstIgnoreValue = true;
                                foreach (string ignoreValue in lookup.WhenNotFound.IgnoreValues)
                                {
                                    if (!firstIgnoreValue)
                                    {
                                        identifySql.Append(", ");
                                    }
                                    else
                                    {
                                        firstIgnoreValue = false;
                                    }
                                    identifySql.Append(ignoreValue);
                                }
                                identifySql.Append(")");
                            }
                            identifySql.Append(";");
                            writer.WriteLine(identifySql.ToString());
                            identifySql.Clear();

                            // Action "Warn" prints a warning line when the count is above zero.
                            // "Error" issues ROLLBACK and then RAISE_APPLICATION_ERROR with
                            // -20000, ending the script. Any other action only counts.
                            if ("Warn".Equals(lookup.WhenNotFound.Action))
                            {
                                identifySql.Append("IF (");
                                identifySql.Append(lookurpRCName);
                                identifySql.Append(" > 0)");
                                identifySql.Append(" THEN");
                                writer.WriteLine(identifySql.ToString());
                                identifySql.Clear();
                                writer.Indentation(true);

                                identifySql.Append("dbms_output.put_line('WARN: ' || ");
                                identifySql.Append(lookurpRCName);
                                identifySql.Append(" || ' Lookups Not Found for Table ");
                                identifySql.Append(GetTableName(tableDef));
                                identifySql.Append(" Column \"");
                                identifySql.Append(columnDef.Name);
                                identifySql.Append("\"");
                                identifySql.Append("');");
                                writer.WriteLine(identifySql.ToString());
                                identifySql.Clear();

                                writer.Indentation(false);
                                writer.WriteLine("END IF;");
                            }
                            else if ("Error".Equals(lookup.WhenNotFound.Action))
                            {
                                identifySql.Append("IF (");
                                identifySql.Append(lookurpRCName);
                                identifySql.Append(" > 0)");
                                identifySql.Append(" THEN");
                                writer.WriteLine(identifySql.ToString());
                                identifySql.Clear();
                                writer.Indentation(true);

                                writer.WriteLine("ROLLBACK;");
                                identifySql.Append("RAISE_APPLICATION_ERROR(-20000, ");
                                identifySql.Append(lookurpRCName);
                                identifySql.Append(" || ' Lookups Not Found for Table ");
                                identifySql.Append(GetTableName(tableDef));
                                identifySql.Append(" Column \"");
                                identifySql.Append(columnDef.Name);
                                identifySql.Append("\"");
                                identifySql.Append("');");
                                writer.WriteLine(identifySql.ToString());
                                identifySql.Clear();

                                writer.Indentation(false);
                                writer.WriteLine("END IF;");
                            }

                            writer.Indentation(false);
                            writer.WriteLine("END;");
                            writer.WriteLine();

                            // A non-blank Assign sets every row still NULL to that value. With a
                            // lookup Type it is quoted and cast, for example CAST('0' AS type).
                            // Without a Type it is inserted raw as an SQL expression.
                            if (!string.IsNullOrWhiteSpace(lookup.WhenNotFound.Assign))
                            {
                                identifySql.Append("-- Apply WhenNotFound Assignments");
                                writer.WriteLine(identifySql.ToString());
                                identifySql.Clear();

                                identifySql.Append("UPDATE ");
                                identifySql.Append(_component.GetTempTableName(tableDef));
                                identifySql.Append(" SET ");
                                identifySql.Append("\"");
                                identifySql.Append(columnDef.Name);
                                identifySql.Append("\" = ");
                                if (!string.IsNullOrEmpty(lookup.Type))
                                {
                                    identifySql.Append("CAST('");
                                }
                                identifySql.Append(lookup.WhenNotFound.Assign);
                                if (!string.IsNullOrEmpty(lookup.Type))
                                {
                                    identifySql.Append("' AS ");
                                    identifySql.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                                    identifySql.Append(")");
                                }
                                identifySql.Append(" WHERE ");
                                identifySql.Append("\"");
                                identifySql.Append(columnDef.Name);
                                identifySql.Append("\" IS NULL;");
                                writer.WriteLine(identifySql.ToString());
                                identifySql.Clear();

                                identifySql.Append("dbms_output.put_line('INFO: ");
                                identifySql.Append(GetTableName(tableDef));
                                identifySql.Append(" : WhenNotFound assignments : '");
                                identifySql.Append(" || sql%rowcount);");
                                writer.WriteLine(identifySql.ToString());
                                identifySql.Clear();

                                writer.WriteLine();
                            }
                        }
                    }
                    
                }

                // A Generator fills NULL key values one row at a time. A cursor selects the NULL
                // rows FOR UPDATE. For each row the generator statement runs with @ID replaced by
                // a PL/SQL variable, and the row is updated WHERE CURRENT OF the cursor.
                if (!string.IsNullOrEmpty(columnDef.Generator))
                {
                    writer.WriteLine("-- Key Generator");
                    writer.WriteLine("DECLARE");
                    writer.Indentation(true);

                    identifySql = new StringBuilder();
                    // Cursor and variable names come from the column name with spaces turned into
                    // underscores, lowercased. For example, column "Order Id" gives cursor
                    // order_id_cur and variable v_order_id.
                    identifySql.Append("CURSOR ");
                    identifySql.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    identifySql.Append("_cur IS SELECT \"");
                    identifySql.Append(columnDef.Name);
                    identifySql.Append("\" FROM ");
                    identifySql.Append(_component.GetTempTableName(tableDef));
                    identifySql.Append(" WHERE \"");
                    identifySql.Append(columnDef.Name);
                    identifySql.Append("\" IS NULL FOR UPDATE OF \"");
                    identifySql.Append(columnDef.Name);
                    identifySql.Append("\";");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    identifySql.Append("v_");
                    identifySql.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    identifySql.Append(" ");
                    // The variable uses the column's own SQL type, so the generator can assign
                    // into it directly.
                    identifySql.Append(GeneralScript.GetDataTypeSql(columnDef, false));
                    identifySql.Append(";");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    writer.Indentation(false);
                    writer.WriteLine("BEGIN");
                    writer.Indentation(true);

                    identifySql.Append("OPEN ");
                    identifySql.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    identifySql.Append("_cur;");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    writer.WriteLine("LOOP");
                    writer.Indentation(true);

                    identifySql.Append("FETCH ");
                    identifySql.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    identifySql.Append("_cur INTO ");
                    identifySql.Append("v_");
                    identifySql.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    identifySql.Append(";");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    identifySql.Append("EXIT WHEN ");
                    identifySql.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    identifySql.Append("_cur%NOTFOUND;");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    // Every @ID in the generator text becomes the variable. For example, "SELECT
                    // seq.NEXTVAL INTO @ID FROM dual" becomes "SELECT seq.NEXTVAL INTO v_order_id
                    // FROM dual". The generator must assign the variable itself.
                    identifySql.Append(columnDef.Generator.Replace("@ID", "v_" + columnDef.Name.Replace(" ", "_").ToLower()));
                    identifySql.Append(";");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    identifySql.Append("UPDATE ");
                    identifySql.Append(_component.GetTempTableName(tableDef));
                    identifySql.Append(" TGT");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    identifySql.Append("SET \"TGT\".\"");
                    identifySql.Append(columnDef.Name);
                    identifySql.Append("\" = ");
                    identifySql.Append("v_");
                    identifySql.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    writer.WriteLine("WHERE CURRENT OF ");
                    identifySql.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    identifySql.Append("_cur;");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    writer.Indentation(false);
                    writer.WriteLine("END LOOP;");

                    identifySql.Append("CLOSE ");
                    identifySql.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    identifySql.Append("_cur;");
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();

                    writer.Indentation(false);
                    writer.WriteLine("END;");
                    writer.WriteLine();
                }
            }


            // Process Inserts
            WriteIdentifyInserts(writer, tableDef);
            // WriteIdentifyInserts always runs first, because the update and delete steps only tag
            // rows whose action is still NULL or add new rows.
            writer.WriteLine();

            // Process Updates
            if (WriteIdentifyUpdates(writer, tableDef))
            {
                // Updates are identified only when some non-computed column has UpdateTrigger.
                // Otherwise no UPDATE tags exist, and the MERGE below has no matched clause.
                writer.WriteLine();
            }

            // Process Deletes
            
            if (tableDef.DeleteEnabled)
            {
                // Deletes are identified only for delete-enabled tables. deleteMode alone does not
                // add DELETE rows here.
                WriteIdentifyDeletes(writer, tableDef, itemComponent);
                writer.WriteLine();
            }

            StringBuilder generalSql = new StringBuilder();

            // Single Table Merge
            generalSql.Append("-- MERGE : ");
            generalSql.Append(tableDef.Name);
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            // One MERGE from the tagged temp rows into the real table. The temp table is read as
            // SRC and the target as TGT, joined by GetMergeOnJoin.
            generalSql.Append("MERGE INTO ");
            generalSql.Append(GetTableName(tableDef));
            generalSql.Append(" \"TGT\" USING (");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();
            writer.Indentation(true);

            // DELETE rows are kept out of the MERGE source; ProcessDelete handles them after all
            // tables are merged.
            generalSql.Append("SELECT * FROM ");
            generalSql.Append(_component.GetTempTableName(tableDef));
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            generalSql.Append("WHERE \"");
            generalSql.Append(_component.GttActionColumn);
            generalSql.Append("\" IN ('INSERT', 'UPDATE')");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();
            writer.Indentation(false);

            generalSql.Append(") \"SRC\" ON (");
            generalSql.Append(GeneralScript.GetMergeOnJoin(tableDef, "SRC", "TGT"));
            generalSql.Append(")");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            // The update column set is the same one WriteIdentifyUpdates uses, with the same
            // UpdateTrigger test. UPDATE tags can only exist when this matched clause is written.
            EldeTia.Database.DataScripter.Builder.ColumnDefinition[] columnDefinitions = tableDef.GetUpdateColumnDefinitions().ToArray();
            if (columnDefinitions.Length > 0 && columnDefinitions.Any(u => !u.IsComputed && u.UpdateTrigger)) 
            {
                writer.WriteLine("WHEN MATCHED THEN");
                writer.Indentation(true);
                generalSql.Append("UPDATE SET ");
                for (int i = 0; i < columnDefinitions.Length; i++)
                {
                    if (i > 0)
                    {
                        generalSql.Append(", ");
                    }
                    generalSql.Append("\"TGT\".");
                    generalSql.Append("\"");
                    generalSql.Append(columnDefinitions[i].Name);
                    generalSql.Append("\"");
                    generalSql.Append(" = ");
                    // CurrentDate overrides everything else for the column. DateTime and Time
                    // write CURRENT_TIMESTAMP. Date writes today's date with the time part removed
                    // by a TO_CHAR/TO_DATE round trip. Other values fall through to the rules
                    // below.
                    if(columnDefinitions[i].CurrentDate != null)
                    {
                        if("DateTime".Equals(columnDefinitions[i].CurrentDate))
                        {
                            generalSql.Append("CURRENT_TIMESTAMP");
                            continue;
                        }
                        else if("Date".Equals(columnDefinitions[i].CurrentDate))
                        {
                            generalSql.Append("TO_DATE(TO_CHAR(CURRENT_DATE, 'yyyy/mm/dd'),'yyyy/mm/dd')");
                            continue;
                        }
                        else if("Time".Equals(columnDefinitions[i].CurrentDate))
                        {
                            generalSql.Append("CURRENT_TIMESTAMP");
                            continue;
                        }
                    }

                    // A Value wrapped in percent signs is an SQL expression written without
                    // quotes. For example, %SYSDATE% writes SYSDATE. The length check keeps "%%"
                    // from producing an empty expression.
                    if (!string.IsNullOrEmpty(columnDefinitions[i].Value) && columnDefinitions[i].Value.StartsWith("%") && columnDefinitions[i].Value.EndsWith("%") && columnDefinitions[i].Value.Length > 2)
                    {
                        generalSql.Append(columnDefinitions[i].Value.Substring(1, columnDefinitions[i].Value.Length - 2));
                    }
                    else if (GeneralScript.IsNumericType(columnDefinitions[i]) && columnDefinitions[i].Increment > -1)
                    {
                        // A numeric column with Increment of 0 or more is set to Default +
                        // Increment. An unparsable or missing Default counts as 0. For example,
                        // Default "5" and Increment 1 write "5 + 1".
                        int convertedDefault;
                        if (int.TryParse(columnDefinitions[i].Default, out convertedDefault))
                        {
                            generalSql.Append(convertedDefault);
                        }
                        else
                        {
                            generalSql.Append(0);
                        }
                        generalSql.Append(" + ");
                        generalSql.Append(columnDefinitions[i].Increment);
                    }
                    else if (columnDefinitions[i].Default != null)
                    {
                        // With a Default, SRC NULLs are replaced by the escaped default literal
                        // through NVL.
                        generalSql.Append("NVL(\"SRC\".\"");
                        generalSql.Append(columnDefinitions[i].Name);
                        generalSql.Append("\", ");
                        generalSql.Append(GeneralScript.ToEscapedString(columnDefinitions[i].Default, columnDefinitions[i]));
                        generalSql.Append(")");
                    }
                    else
                    {
                        // OverrideDataType casts the source column to the type from
                        // GetDataTypeSql. Otherwise the SRC value is copied as is.
                        if (!string.IsNullOrEmpty(columnDefinitions[i].OverrideDataType))
                        {
                            generalSql.Append("CAST(");
                        }
                        generalSql.Append("\"SRC\".");
                        generalSql.Append("\"");
                        generalSql.Append(columnDefinitions[i].Name);
                        generalSql.Append("\"");
                        if (!string.IsNullOrEmpty(columnDefinitions[i].OverrideDataType))
                        {
                            generalSql.Append(" AS ");
                            generalSql.Append(GeneralScript.GetDataTypeSql(columnDefinitions[i], true));
                            generalSql.Append(")");
                        }
                    }
                }
                writer.WriteLine(generalSql.ToString());
                generalSql.Clear();
                // The matched branch only updates rows tagged UPDATE. Matched rows tagged INSERT
                // are left untouched.
                generalSql.Append("WHERE \"SRC\".\"");
                generalSql.Append(_component.GttActionColumn);
                generalSql.Append("\" = 'UPDATE'");
                writer.WriteLine(generalSql.ToString());
                generalSql.Clear();
                writer.Indentation(false);
            }

            // The not-matched branch inserts only rows tagged INSERT. It uses the insert column
            // set, which may differ from the update set.
            generalSql.Append("WHEN NOT MATCHED THEN");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();
            writer.Indentation(true);

            generalSql.Append("INSERT (");
            // The same value rules as the update clause apply, except that the numeric increment
            // rule writes only the parsed Default (0 if unparsable), with no Increment added.
            EldeTia.Database.DataScripter.Builder.ColumnDefinition[] insertColumnDefinitions = tableDef.GetInsertColumnDefinitions();
            for (int i = 0; i < insertColumnDefinitions.Length; i++)
            {
                if (i > 0)
                {
                    generalSql.Append(", ");
                }
                generalSql.Append("\"");
                generalSql.Append(insertColumnDefinitions[i].Name);
                generalSql.Append("\"");
            }
            generalSql.Append(") VALUES (");
            for (int i = 0; i < insertColumnDefinitions.Length; i++)
            {
                if (i > 0) 
                {
                    generalSql.Append(", ");
                }
                if(insertColumnDefinitions[i].CurrentDate != null)
                {
                    if("DateTime".Equals(insertColumnDefinitions[i].CurrentDate))
                    {
                        generalSql.Append("CURRENT_TIMESTAMP");
                        continue;
                    }
                    else if("Date".Equals(insertColumnDefinitions[i].CurrentDate))
                    {
                        generalSql.Append("TO_DATE(TO_CHAR(CURRENT_DATE, 'yyyy/mm/dd'),'yyyy/mm/dd')");
                        continue;
                    }
                    else if("Time".Equals(insertColumnDefinitions[i].CurrentDate))
                    {
                        generalSql.Append("CURRENT_TIMESTAMP");
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(insertColumnDefinitions[i].Value) && insertColumnDefinitions[i].Value.StartsWith("%") && insertColumnDefinitions[i].Value.EndsWith("%") && insertColumnDefinitions[i].Value.Length > 2)
                {
                    generalSql.Append(insertColumnDefinitions[i].Value.Substring(1, insertColumnDefinitions[i].Value.Length - 2));
                }
                else if (GeneralScript.IsNumericType(insertColumnDefinitions[i]) && insertColumnDefinitions[i].Increment > -1)
                {
                    int convertedDefault;
                    if (int.TryParse(insertColumnDefinitions[i].Default, out convertedDefault))
                    {
                        generalSql.Append(convertedDefault);
                    }
                    else
                    {
                        generalSql.Append(0);
                    }
                }
                else if (insertColumnDefinitions[i].Default != null)
                {
                    generalSql.Append("NVL(\"SRC\".\"");
                    generalSql.Append(insertColumnDefinitions[i].Name);
                    generalSql.Append("\", ");
                    generalSql.Append(GeneralScript.ToEscapedString(insertColumnDefinitions[i].Default, insertColumnDefinitions[i]));
                    generalSql.Append(")");
                }
                else
                {
                    if (!string.IsNullOrEmpty(insertColumnDefinitions[i].OverrideDataType))
                    {
                        generalSql.Append("CAST(");
                    }
                    generalSql.Append("\"SRC\".");
                    generalSql.Append("\"");
                    generalSql.Append(insertColumnDefinitions[i].Name);
                    generalSql.Append("\"");
                    if (!string.IsNullOrEmpty(insertColumnDefinitions[i].OverrideDataType))
                    {
                        generalSql.Append(" AS ");
                        generalSql.Append(GeneralScript.GetDataTypeSql(insertColumnDefinitions[i], true));
                        generalSql.Append(")");
                    }
                }                
            }
            generalSql.Append(")");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();
            generalSql.Append("WHERE \"SRC\".\"");
            generalSql.Append(_component.GttActionColumn);
            generalSql.Append("\" = 'INSERT';");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();
            writer.Indentation(false);

            writer.WriteLine();
            
            // Counts INSERT, UPDATE and DELETE tags in the temp table into one summary string
            // stored in the per-table report variable, which is then printed.
            generalSql.Append("SELECT ' : Inserted ' || TO_CHAR(COUNT(DECODE(\"");
            generalSql.Append(_component.GttActionColumn);
            generalSql.Append("\", 'INSERT', 1, NULL))) || ' : Updated ' || TO_CHAR(COUNT(DECODE(\"");
            generalSql.Append(_component.GttActionColumn);
            generalSql.Append("\", 'UPDATE', 1, NULL))) || ' : Deleted ' || TO_CHAR(COUNT(DECODE(\"");
            generalSql.Append(_component.GttActionColumn);
            generalSql.Append("\", 'DELETE', 1, NULL)))");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();
            generalSql.Append("INTO ");
            generalSql.Append(VariableHelper.GetTableReportSummaryVariableName(tableDef));
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();
            generalSql.Append("FROM ");
            generalSql.Append(_component.GetTempTableName(tableDef));
            generalSql.Append(";");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            

            // Dump the table report summary
            writer.WriteLine();
            generalSql.Append("dbms_output.put_line('INFO: ");
            generalSql.Append(GetTableName(tableDef));
            generalSql.Append("' || ");
            generalSql.Append(VariableHelper.GetTableReportSummaryVariableName(tableDef));
            generalSql.Append(");");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            writer.WriteLine();
        }

        /// <summary>
        /// Writes one MERGE that fills a temp-table column from a lookup table. Temp rows are
        /// joined to the lookup table on each criteria column, which the temp table holds as
        /// alias_column. The DISTINCT lookup value, optionally with prefix, suffix or cast, is
        /// copied into the column wherever it is still NULL, and sql%rowcount is printed.
        /// </summary>
        private void WriteLookup(ISqlWriter writer, TableDefinition tableDef, EldeTia.Database.DataScripter.Builder.ColumnDefinition columnDefinition, Lookup lookup)
        {
            StringBuilder generalSql = new StringBuilder();

            generalSql.Append("-- Update the lookup field ");
            generalSql.Append(GetTableName(tableDef));
            generalSql.Append(":\"");
            generalSql.Append(columnDefinition.Name);
            generalSql.Append("\" via ");
            generalSql.Append(GetTableName(lookup.LookupTableDefinition));
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            generalSql.Append("MERGE INTO ");
            generalSql.Append(_component.GetTempTableName(tableDef));
            generalSql.Append(" \"TGT\"");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            generalSql.Append("USING ( ");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            generalSql.Append("SELECT DISTINCT ");
            // Prefix and Suffix are concatenated as quoted literals with ||. Their text goes
            // inside the quotes unescaped.
            if (!string.IsNullOrEmpty(lookup.Prefix))
            {
                generalSql.Append("'");
                generalSql.Append(lookup.Prefix);
                generalSql.Append("' || ");
            }
            // With a lookup Type, the lookup column is cast using the lookup's type, length,
            // precision and scale, which Initialize may have filled.
            if (!string.IsNullOrEmpty(lookup.Type))
            {
                generalSql.Append("CAST(");
            }
            generalSql.Append("\"");
            generalSql.Append(lookup.TableAlias);
            generalSql.Append("\"");
            generalSql.Append(".");
            generalSql.Append("\"");
            generalSql.Append(lookup.Column);
            generalSql.Append("\"");

            if (!string.IsNullOrEmpty(lookup.Type))
            {
                
                generalSql.Append(" AS ");
                generalSql.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                generalSql.Append(")");

            }

            if (!string.IsNullOrEmpty(lookup.Suffix))
            {
                generalSql.Append(" || '");
                generalSql.Append(lookup.Suffix);
                generalSql.Append("'");
            }

            generalSql.Append(" AS ");
            generalSql.Append(lookup.Column);
            // Criteria columns are carried through the DISTINCT select so the MERGE ON clause can
            // match them against the temp row.
            foreach (Criteria criteria in lookup.Criterias)
            {
                generalSql.Append(", ");
                generalSql.Append("\"");
                generalSql.Append(lookup.LookupTableDefinition.Alias);
                generalSql.Append("\"");
                generalSql.Append(".");
                generalSql.Append("\"");
                generalSql.Append(criteria.Column);
                generalSql.Append("\"");
            }
            writer.Indentation(true);
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            generalSql.Append("FROM ");
            generalSql.Append(_component.GetTempTableName(tableDef));
            generalSql.Append(" \"GTT\"");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            // An Inner lookup drops temp rows without a matching lookup row from the source. A
            // left join keeps them, with NULL lookup values.
            generalSql.Append(lookup.Inner ? "INNER JOIN " : "LEFT JOIN ");
            generalSql.Append(GetTableName(lookup.LookupTableDefinition));
            generalSql.Append(" ");
            generalSql.Append("\"");
            generalSql.Append(lookup.LookupTableDefinition.Alias);
            generalSql.Append("\"");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            generalSql.Append("ON ");

            int i = 0;
            foreach (Criteria criteria in lookup.Criterias)
            {
                if (i > 0)
                {
                    generalSql.Append(" AND ");
                }
                // Each criteria pair is wrapped in NVL with 'NULL', so a NULL criteria value on
                // both sides still matches. For example, lookup alias AB and criteria CODE give
                // NVL("AB"."CODE", 'NULL') = NVL("GTT"."AB_CODE", 'NULL').
                generalSql.Append("NVL(");
                generalSql.Append("\"");
                generalSql.Append(lookup.TableAlias);
                generalSql.Append("\"");
                generalSql.Append(".");
                generalSql.Append("\"");
                generalSql.Append(criteria.Column);
                generalSql.Append("\"");
                generalSql.Append(", 'NULL') = ");
                generalSql.Append("NVL(");
                generalSql.Append("\"GTT\".");
                generalSql.Append("\"");
                generalSql.Append(lookup.TableAlias);
                generalSql.Append("_");
                generalSql.Append(criteria.Column);
                generalSql.Append("\"");
                generalSql.Append(", 'NULL')");
                i++;
            }

            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            // Only filters marked DeployTime are written. The first becomes WHERE and the rest
            // AND.
            bool firstFilter = true;
            if (lookup.Filters.Any())
            {
                foreach (EldeTia.Database.Template.Filter filter in lookup.Filters)
                {
                    if (filter.Type.Equals(FilterType.Value))
                    {
                        FilterValue filterValue = filter as FilterValue;
                        if (!filterValue.DeployTime)
                        {
                            continue;
                        }
                        if (firstFilter)
                        {
                            generalSql.Append("WHERE ");
                            firstFilter = false;
                        }
                        else
                        {
                            generalSql.Append("AND ");
                        }
                        if (filterValue != null)
                        {
                            // The "numeric" operator writes ISNUMERIC(column) = 1 for a filter
                            // value of "true" and = 0 for anything else.
                            if ("numeric".Equals(filterValue.Operator))
                            {
                                generalSql.Append("ISNUMERIC(");
                            }
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                generalSql.Append("CAST(");
                            }
                            generalSql.Append("\"");
                            generalSql.Append(lookup.TableAlias);
                            generalSql.Append("\".\"");
                            generalSql.Append(filterValue.Column);
                            generalSql.Append("\"");
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                generalSql.Append("AS ");
                                generalSql.Append(GeneralScript.GetDataTypeSql(filterValue.DataType, filterValue.Length, filterValue.Precision, filterValue.Scale));
                                generalSql.Append(")");
                            }
                            if ("numeric".Equals(filterValue.Operator))
                            {
                                generalSql.Append(")");
                                generalSql.Append(" = ");
                                generalSql.Append("true".Equals(filterValue.Value) ? 1 : 0);
                            }
                            else
                            {
                                generalSql.Append(" ");
                                generalSql.Append(filterValue.EscapedOperator);
                                generalSql.Append(" ");
                                // Filter values are written unquoted for numeric types and quoted
                                // otherwise. The type comes from the filter's DataType, or else
                                // from the lookup table's column; an unknown column is quoted.
                                // Quotes inside the value are not doubled.
                                if (!string.IsNullOrEmpty(filterValue.DataType))
                                {
                                    if (OracleDataTypeHelper.IsNumericType(filterValue.DataType))
                                    {
                                        generalSql.Append(filterValue.Value);
                                    }
                                    else
                                    {
                                        generalSql.Append("'");
                                        generalSql.Append(filterValue.Value);
                                        generalSql.Append("'");
                                    }
                                }
                                else
                                {
                                    EldeTia.Database.DataScripter.Builder.ColumnDefinition referenceColumnDefinition = lookup.LookupTableDefinition.GetColumnDefinition(filterValue.Column);
                                    if (referenceColumnDefinition != null)
                                    {
                                        if (OracleDataTypeHelper.IsNumericType(referenceColumnDefinition.DataType))
                                        {
                                            generalSql.Append(filterValue.Value);
                                        }
                                        else
                                        {
                                            generalSql.Append("'");
                                            generalSql.Append(filterValue.Value);
                                            generalSql.Append("'");
                                        }
                                    }
                                    else
                                    {
                                        generalSql.Append("'");
                                        generalSql.Append(filterValue.Value);
                                        generalSql.Append("'");
                                    }
                                }
                            }
                        }

                    }
                    if (filter.Type.Equals(FilterType.SubQuery))
                    {
                        FilterSubQuery filterSubQuery = filter as FilterSubQuery;
                        if (!filterSubQuery.DeployTime)
                        {
                            continue;
                        }
                        if (firstFilter)
                        {
                            generalSql.Append("WHERE ");
                            firstFilter = false;
                        }
                        else
                        {
                            generalSql.Append("AND ");
                        }
                        if (filterSubQuery != null)
                        {
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                            {
                                generalSql.Append("CAST(");
                            }
                            generalSql.Append("\"");
                            generalSql.Append(lookup.TableAlias);
                            generalSql.Append("\".\"");
                            generalSql.Append(filterSubQuery.Column);
                            generalSql.Append("\"");
                            if (!string.IsNullOrEmpty(filterSubQuery.DataType))
                            {
                                generalSql.Append("AS ");
                                generalSql.Append(GeneralScript.GetDataTypeSql(filterSubQuery.DataType, filterSubQuery.Length, filterSubQuery.Precision, filterSubQuery.Scale));
                                generalSql.Append(")");
                            }
                            generalSql.Append(" ");
                            // A SubQuery filter with no operator defaults to IN. Other operators
                            // are upper-cased. The subquery text is inserted verbatim.
                            if (string.IsNullOrEmpty(filterSubQuery.EscapedOperator))
                            {
                                generalSql.Append("IN");
                            }
                            else
                            {
                                generalSql.Append(filterSubQuery.EscapedOperator.ToUpperInvariant());
                            }
                            generalSql.Append(" (");

                            generalSql.Append(filterSubQuery.SubQuery);
                            generalSql.Append(")");
                        }
                    }
                    if (filter.Type.Equals(FilterType.Exists))
                    {
                        FilterExists filterExists = filter as FilterExists;
                        if (!filterExists.DeployTime)
                        {
                            continue;
                        }
                        if (firstFilter)
                        {
                            generalSql.Append("WHERE ");
                            firstFilter = false;
                        }
                        else
                        {
                            generalSql.Append("AND ");
                        }
                        if (filterExists != null)
                        {
                            // NotExists turns the clause into NOT EXISTS. The subquery text is
                            // inserted verbatim.
                            if (filterExists.NotExists)
                            {
                                generalSql.Append("NOT ");
                            }
                            generalSql.Append("EXISTS (");
                            generalSql.Append(filterExists.SubQuery);
                            generalSql.Append(")");
                        }
                    }
                    // Once any filter has been written, each further filter is written on its own
                    // line.
                    if(!firstFilter)
                    {
                        writer.WriteLine(generalSql.ToString());
                        generalSql.Clear();
                    }
                }
            }
            writer.Indentation(false);

            // The merge pairs lookup results with temp rows on the same NVL-wrapped criteria, now
            // between SRC and the temp row's alias_column fields.
            generalSql.Append(") SRC ON (");

            i = 0;
            foreach (Criteria criteria in lookup.Criterias)
            {
                if (i > 0)
                {
                    generalSql.Append(" AND ");
                }
                generalSql.Append("NVL(");
                generalSql.Append("\"");
                generalSql.Append("SRC");
                generalSql.Append("\"");
                generalSql.Append(".");
                generalSql.Append("\"");
                generalSql.Append(criteria.Column);
                generalSql.Append("\"");
                generalSql.Append(", 'NULL') = ");                
                generalSql.Append("NVL(");
                generalSql.Append("\"TGT\".");
                generalSql.Append("\"");
                generalSql.Append(lookup.TableAlias);
                generalSql.Append("_");
                generalSql.Append(criteria.Column);
                generalSql.Append("\"");
                generalSql.Append(", 'NULL')");
                i++;
            }
            generalSql.Append(")");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();
            
            // Sets the column from the lookup only where it is still NULL. Values already present,
            // from the source data or an earlier lookup, are kept. This is why later lookups on
            // the same column act as fallbacks.
            writer.WriteLine("WHEN MATCHED THEN UPDATE");
            generalSql.Append("SET ");
            generalSql.Append("\"");
            generalSql.Append("TGT");
            generalSql.Append("\".\"");
            generalSql.Append(columnDefinition.Name);
            generalSql.Append("\" = \"");
            generalSql.Append("SRC");
            generalSql.Append("\".\"");
            generalSql.Append(lookup.Column);
            generalSql.Append("\"");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            generalSql.Append("WHERE \"TGT\".");
            generalSql.Append("\"");
            generalSql.Append(columnDefinition.Name);
            generalSql.Append("\"");
            generalSql.Append(" IS NULL;");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            // sql%rowcount after the MERGE reports how many temp rows this lookup filled.
            generalSql.Append("dbms_output.put_line('INFO: ");
            generalSql.Append(GetTableName(tableDef));
            generalSql.Append(" : ");
            generalSql.Append(columnDefinition.Name);
            generalSql.Append(" Lookup Via ");
            generalSql.Append(GetTableName(lookup.LookupTableDefinition));
            generalSql.Append(" Identifiers Matched : ' || sql%rowcount);");
            writer.WriteLine(generalSql.ToString());
            generalSql.Clear();

            writer.WriteLine();
        }

        /// <summary>
        /// Tags as INSERT every temp row whose key does not occur in the real table. The key
        /// columns of the temp row minus the key columns of real rows that join to temp rows leave
        /// a non-empty result only when the key is new. Only untagged rows are touched.
        /// </summary>
        private void WriteIdentifyInserts(ISqlWriter writer, TableDefinition tableDef)
        {
            StringBuilder identifySql = new StringBuilder();

            // INSERTS        
            identifySql.Append("-- IDENTIFY INSERTS : ");
            identifySql.Append(tableDef.Name);
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("UPDATE ");
            identifySql.Append(_component.GetTempTableName(tableDef));
            identifySql.Append(" GTT");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("SET \"GTT\".\"");
            identifySql.Append(_component.GttActionColumn);
            identifySql.Append("\" = 'INSERT' WHERE EXISTS");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            writer.WriteLine("(");
            writer.Indentation(true);

            // Fixed aliases IntToAA(1), IntToAA(2) and IntToAA(3) are used here, independent of
            // NextAlias, for the temp table, the data table and the join.
            int tempTable = 1;
            string aliasTempTable = TableAliasUtil.IntToAA(tempTable);

            identifySql.Append("SELECT ");
            identifySql.Append(GeneralScript.GetKeyColumns(tableDef, aliasTempTable));
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("FROM ");
            identifySql.Append(_component.GetTempTableName(tableDef));
            identifySql.Append(" \"");
            identifySql.Append(aliasTempTable);
            identifySql.Append("\"");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("WHERE ");
            // The first select is narrowed to the row being updated (GTT) by its key columns.
            identifySql.Append(GeneralScript.GetKeyColumnJoined(tableDef, aliasTempTable, "GTT"));
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            // MINUS removes the key when a real row with the same key exists, so EXISTS is true
            // only for keys missing from the target.
            writer.WriteLine("MINUS");

            int aliasData = tempTable + 1;
            string aliasDataTable = TableAliasUtil.IntToAA(aliasData);

            identifySql.Append("SELECT ");
            identifySql.Append(GeneralScript.GetKeyColumns(tableDef, aliasDataTable));
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("FROM ");
            identifySql.Append(GetTableName(tableDef));
            identifySql.Append(" \"");
            identifySql.Append(aliasDataTable);
            identifySql.Append("\"");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            int aliasJoin = aliasData + 1;
            string aliasJoinTable = TableAliasUtil.IntToAA(aliasJoin);

            identifySql.Append("INNER JOIN ");
            identifySql.Append(_component.GetTempTableName(tableDef));
            identifySql.Append(" \"");
            identifySql.Append(aliasJoinTable);
            identifySql.Append("\" ON");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append(GeneralScript.GetKeyColumnJoined(tableDef, aliasDataTable, aliasJoinTable));
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            writer.Indentation(false);
            // The action IS NULL guard makes tagging happen once per row, so later identify steps
            // never overwrite INSERT.
            writer.WriteLine(") AND \"GTT\".\"" + _component.GttActionColumn + "\" IS NULL;");
        }

        /// <summary>
        /// Tags as UPDATE every untagged temp row whose UpdateTrigger columns differ from the real
        /// row with the same key. Returns false without writing anything when no non-computed
        /// column has UpdateTrigger.
        /// </summary>
        private bool WriteIdentifyUpdates(ISqlWriter writer, TableDefinition tableDef)
        {
            // Only identify updates where at least one of the non key, non computed columns has UpdateTrigger == true
            EldeTia.Database.DataScripter.Builder.ColumnDefinition[] columnDefinitions = tableDef.GetUpdateColumnDefinitions().ToArray();
            if (columnDefinitions.Length == 0 || !columnDefinitions.Any(u => !u.IsComputed && u.UpdateTrigger))
            {
                return false;
            }

            StringBuilder identifySql = new StringBuilder();

            // UPDATES
            identifySql.Append("-- IDENTIFY UPDATES : ");
            identifySql.Append(tableDef.Name);
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("UPDATE ");
            identifySql.Append(_component.GetTempTableName(tableDef));
            identifySql.Append(" GTT");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("SET \"GTT\".\"");
            identifySql.Append(_component.GttActionColumn);
            identifySql.Append("\" = 'UPDATE' WHERE EXISTS");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            writer.WriteLine("(");
            writer.Indentation(true);

            int tempTable = 1;
            string aliasTempTable = TableAliasUtil.IntToAA(tempTable);

            identifySql.Append("SELECT ");
            bool firstColumn = true;
            // Only non-computed UpdateTrigger columns are compared. Other column differences never
            // cause an update.
            for (int i = 0; i < columnDefinitions.Length; i++)
            {
                if (!columnDefinitions[i].IsComputed && columnDefinitions[i].UpdateTrigger)
                {
                    if (!firstColumn)
                    {
                        identifySql.Append(", ");
                    }
                    firstColumn = false;
                    // CLOB, NCLOB and XMLTYPE values are compared as SHA-256 hashes because Oracle
                    // does not allow LOB columns in MINUS. XMLTYPE is first turned into a CLOB
                    // with getClobVal. A NULL stays NULL, so NULL against NULL still compares
                    // equal.
                    if ("CLOB".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase) || "NCLOB".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        identifySql.Append("CASE WHEN \"");
                        identifySql.Append(aliasTempTable);
                        identifySql.Append("\".\"");
                        identifySql.Append(columnDefinitions[i].Name);
                        identifySql.Append("\" IS NULL THEN NULL ELSE ");
                        identifySql.Append("dbms_crypto.HASH(");
                    }
                    if ("XMLTYPE".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        identifySql.Append("CASE WHEN \"");
                        identifySql.Append(aliasTempTable);
                        identifySql.Append("\".\"");
                        identifySql.Append(columnDefinitions[i].Name);
                        identifySql.Append("\" IS NULL THEN NULL ELSE ");
                        identifySql.Append("dbms_crypto.HASH(");
                    }
                    identifySql.Append("\"");
                    identifySql.Append(aliasTempTable);
                    identifySql.Append("\".\"");
                    identifySql.Append(columnDefinitions[i].Name);
                    identifySql.Append("\"");
                    if ("XMLTYPE".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        identifySql.Append(".getClobVal(), dbms_crypto.hash_sh256) END");
                    }
                    if ("CLOB".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase) || "NCLOB".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        identifySql.Append(", dbms_crypto.hash_sh256) END");
                    }
                }
            }
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("FROM ");
            identifySql.Append(_component.GetTempTableName(tableDef));
            identifySql.Append(" \"");
            identifySql.Append(aliasTempTable);
            identifySql.Append("\"");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("WHERE ");
            identifySql.Append(GeneralScript.GetKeyColumnJoined(tableDef, aliasTempTable, "GTT"));
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            // MINUS leaves a row only when the temp values differ from the real row's values for
            // the same key.
            writer.WriteLine("MINUS");

            int aliasData = tempTable + 1;
            string aliasDataTable = TableAliasUtil.IntToAA(aliasData);

            identifySql.Append("SELECT ");
            firstColumn = true;
            for (int i = 0; i < columnDefinitions.Length; i++)
            {
                if (!columnDefinitions[i].IsComputed && columnDefinitions[i].UpdateTrigger)
                {
                    if (!firstColumn)
                    {
                        identifySql.Append(", ");
                    }
                    firstColumn = false;
                    if ("CLOB".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase) || "NCLOB".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        identifySql.Append("CASE WHEN \"");
                        identifySql.Append(aliasDataTable);
                        identifySql.Append("\".\"");
                        identifySql.Append(columnDefinitions[i].Name);
                        identifySql.Append("\" IS NULL THEN NULL ELSE ");
                        identifySql.Append("dbms_crypto.HASH(");
                    }
                    if ("XMLTYPE".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        identifySql.Append("CASE WHEN \"");
                        identifySql.Append(aliasDataTable);
                        identifySql.Append("\".\"");
                        identifySql.Append(columnDefinitions[i].Name);
                        identifySql.Append("\" IS NULL THEN NULL ELSE ");
                        identifySql.Append("dbms_crypto.HASH(");
                    }
                    identifySql.Append("\"");
                    identifySql.Append(aliasDataTable);
                    identifySql.Append("\".\"");
                    identifySql.Append(columnDefinitions[i].Name);
                    identifySql.Append("\"");
                    if ("XMLTYPE".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        identifySql.Append(".getClobVal(), dbms_crypto.hash_sh256) END");
                    }
                    if ("CLOB".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase) || "NCLOB".Equals(columnDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        identifySql.Append(", dbms_crypto.hash_sh256) END");
                    }
                }
            }
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("FROM ");
            identifySql.Append(GetTableName(tableDef));
            identifySql.Append(" \"");
            identifySql.Append(aliasDataTable);
            identifySql.Append("\"");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            int aliasJoin = aliasData + 1;
            string aliasJoinTable = TableAliasUtil.IntToAA(aliasJoin);

            identifySql.Append("INNER JOIN ");
            identifySql.Append(_component.GetTempTableName(tableDef));
            identifySql.Append(" \"");
            identifySql.Append(aliasJoinTable);
            identifySql.Append("\" ON");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append(GeneralScript.GetKeyColumnJoined(tableDef, aliasDataTable, aliasJoinTable));
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            // Ties the real row's values to the key of the temp row being tagged.
            identifySql.Append("WHERE ");
            identifySql.Append(GeneralScript.GetKeyColumnJoined(tableDef, aliasJoinTable, "GTT"));
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            writer.Indentation(false);
            // Rows already tagged INSERT are skipped. Without that guard, a new key would also
            // match, because its MINUS against no real row is never empty.
            writer.WriteLine(") AND \"GTT\".\"" + _component.GttActionColumn + "\" IS NULL;");

            return true;
        }

        /// <summary>
        /// Adds DELETE rows to the temp table for real rows within the table's scope (its joins and
        /// filters) whose keys are not among the temp rows. Only key columns and the action column
        /// are filled. ProcessDelete later deletes the real rows these keys identify.
        /// </summary>
        private void WriteIdentifyDeletes(ISqlWriter writer, TableDefinition tableDef, Component itemComponent)
        {
            StringBuilder identifySql = new StringBuilder();

            // DELETES
            identifySql.Append("-- IDENTIFY DELETES : ");
            identifySql.Append(tableDef.Name);
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            // The key column set is the primary key columns plus the alternative key columns,
            // without duplicates and sorted case-insensitively, so the INSERT list and both SELECT
            // lists line up.
            List<string> columnNames = new List<string>();
            identifySql.Append("INSERT INTO ");
            identifySql.Append(_component.GetTempTableName(tableDef));
            identifySql.Append(" (");
            foreach (EldeTia.Database.DataScripter.Builder.ColumnDefinition columnDefinition in tableDef.GetPrimaryKeyDefinitions())
            {
                if (!columnNames.Contains(columnDefinition.Name))
                {
                    columnNames.Add(columnDefinition.Name);
                }
            }
            foreach (EldeTia.Database.DataScripter.Builder.ColumnDefinition columnDefinition in tableDef.GetAlternativeKeyDefinitions())
            {
                if (!columnNames.Contains(columnDefinition.Name))
                {
                    columnNames.Add(columnDefinition.Name);
                }
            }

            bool first = true;
            columnNames.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string columnName in columnNames)
            {
                if (!first)
                {
                    identifySql.Append(", ");
                }
                identifySql.Append("\"");
                identifySql.Append(columnName);
                identifySql.Append("\"");
                first = false;
            }
            if (!first)
            {
                identifySql.Append(", ");
            }
            identifySql.Append("\"");
            identifySql.Append(_component.GttActionColumn);
            identifySql.Append("\"");

            identifySql.Append(")");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("SELECT ");
            first = true;
            foreach (string columnName in columnNames)
            {
                if (!first)
                {
                    identifySql.Append(", ");
                }
                identifySql.Append("\"");
                identifySql.Append(tableDef.Alias);
                identifySql.Append("\".\"");
                identifySql.Append(columnName);
                identifySql.Append("\"");
                first = false;
            }
            if (!first)
            {
                identifySql.Append(", ");
            }
            identifySql.Append("'DELETE'");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("FROM ");
            identifySql.Append(GetTableName(tableDef));
            identifySql.Append(" \"");
            identifySql.Append(tableDef.Alias);
            identifySql.Append("\"");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            // Joins from the table template limit which real rows count as in scope. Exists
            // relationships are skipped here.
            foreach (JoinTable joinTable in tableDef.Table.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.Exists))
                {
                    identifySql.Append(QueryHelper.ProcessJoinTable(tableDef, joinTable).Trim());
                    writer.WriteLine(identifySql.ToString());
                    identifySql.Clear();
                }
            }

            bool filtered = false;
            Table table = tableDef.Table;

            // After all the joins have been processed then process any filters that might have been defined on the target table
            if (tableDef.Table != null)
            {                
                // The first condition becomes WHERE: the trimmed condition loses its first four
                // characters. For a condition such as AND "A"."X" = 1, that gives WHERE "A"."X" =
                // 1. Later conditions are appended with a separating space.
                foreach (EldeTia.Database.Template.Filter filter in tableDef.Table.Filters)
                {
                    if (!filtered)
                    {
                        string filterCondition = QueryHelper.GetFilterCriterion(tableDef, filter).Trim();
                        identifySql.Append("WHERE ");
                        identifySql.Append(filterCondition.Substring(4));
                        filtered = true;
                    }
                    else
                    {
                        string filterCondition = QueryHelper.GetFilterCriterion(tableDef, filter);
                        if (!filterCondition.StartsWith(" "))
                        {
                            identifySql.Append(" ");
                        }
                        identifySql.Append(filterCondition);
                    }
                }


                // Join filters from non-Exists joins are added after the table filters, with the
                // same WHERE and AND rule.
                foreach (JoinTable joinTable in table.JoinTables)
                {
                    if (!joinTable.Relationship.Equals(Relationship.Exists))
                    {
                        if (!filtered)
                        {
                            string joinFilter = QueryHelper.ProcessJoinFilter(joinTable).Trim();
                            identifySql.Append("WHERE ");
                            identifySql.Append(joinFilter.Substring(4));
                            filtered = true;
                        }
                        else
                        {
                            string joinFilter = QueryHelper.ProcessJoinFilter(joinTable);
                            if (!joinFilter.StartsWith(" "))
                            {
                                identifySql.Append(" ");
                            }
                            identifySql.Append(joinFilter);
                        }
                    }
                }

            }

            // At this point the builder holds only the WHERE text; earlier lines were written and
            // cleared. So variable tokens are replaced only in filter conditions. Values have
            // their single quotes doubled, and variables with null values are left unreplaced.
            if (itemComponent.Variables != null)
            {
                foreach (KeyValuePair<string, string> pair in itemComponent.Variables)
                {
                    if (pair.Value != null) 
                    {
                        string escapedValue = pair.Value?.Replace("'", "''");
                        identifySql.Replace(pair.Key, escapedValue);
                    }
                }
            }

            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            // MINUS removes real keys that also exist in the temp table, leaving only keys the
            // source no longer has.
            writer.WriteLine("MINUS");

            identifySql.Append("SELECT ");
            first = true;
            foreach (string columnName in columnNames)
            {
                if (!first)
                {
                    identifySql.Append(", ");
                }
                identifySql.Append("\"");
                identifySql.Append("GTT");
                identifySql.Append("\".\"");
                identifySql.Append(columnName);
                identifySql.Append("\"");
                first = false;
            }
            if (!first)
            {
                identifySql.Append(", ");
            }
            identifySql.Append("'DELETE'");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();

            identifySql.Append("FROM ");
            identifySql.Append(_component.GetTempTableName(tableDef));
            identifySql.Append(" \"GTT\";");
            writer.WriteLine(identifySql.ToString());
            identifySql.Clear();
        }

        /// <summary>
        /// Overload for plain string maps: each hash key maps to a text such as col='v', col2=NULL.
        /// Nested xpaths are handled first: every node the parent xpath selects is parsed as an
        /// embedded XML document, processed with the child xpath and written back serialized. Then
        /// each lookup of this xpath replaces matching node values with hash keys.
        /// </summary>
        private void ProcessXmlColumnXpath(IDbConnection conn, string schema, Dictionary<string, Dictionary<string, string>> xmlSubstitutions, XDocument xmldoc, XmlColumnXpath xpath)
        {
            if (xpath.Xpaths.Count > 0)
            {
                foreach (XmlColumnXpath xpath1 in xpath.Xpaths)
                {
                    // The parent xpath is re-evaluated for each child, so with several children
                    // every embedded document is parsed, processed and written back once per
                    // child.
                    IEnumerable subDocumentNodes = xmldoc.XPathEvaluate(xpath.Select) as IEnumerable;
                    // Attribute values are written back with the xpath's Declaration, if any,
                    // prepended to the serialized document.
                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach (XAttribute context in subDocumentNodes.Cast<XAttribute>())
                        {
                            if (context != null)
                            {
                                try
                                {
                                    XDocument subDocument = XDocument.Parse(context.Value);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, subDocument, xpath1);
                                    StringBuilder line = new StringBuilder();
                                    if (!string.IsNullOrEmpty(xpath.Declaration))
                                    {
                                        line.Append(xpath.Declaration);
                                    }
                                    line.Append(subDocument.ToString(SaveOptions.DisableFormatting));
                                    context.Value = line.ToString();                                    
                                }
                                catch (Exception exception)
                                {
                                    // An attribute that does not hold valid XML is logged and left
                                    // unchanged.
                                    Log.Warning(exception, "Nested Xpath Attribute Select {0} contains invalid Xml: {1}", xpath.Select, context.Value);
                                }
                            }
                            else
                            {
                                Log.Warning("Xpath Attribute Select {0} selected null attribute at: {1}", xpath.Select, subDocumentNodes.ToString());
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        // Element xpaths may select elements or loose text nodes. Text directly
                        // inside a selected element, and text nodes selected themselves, are each
                        // treated as an embedded document.
                        IList<object> subDocumentElements = subDocumentNodes as IList<object> ?? subDocumentNodes.Cast<object>().ToList();
                        foreach (XElement element in subDocumentElements.OfType<XElement>())
                        {
                            if (element != null)
                            {
                                foreach (XText context in element.Nodes().OfType<XText>()) 
                                {
                                    if (context != null)
                                    {
                                        string xmlvalue = context.Value;
                                        try
                                        {
                                            XDocument subDocument = XDocument.Parse(xmlvalue);
                                            ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, subDocument, xpath1);
                                            context.Value = subDocument.ToString(SaveOptions.DisableFormatting);                                            
                                        }
                                        catch (Exception exception)
                                        {
                                            Log.Warning(exception, "Nested Element Xpath Select {0} contains invalid Xml: {1}", xpath.Select, xmlvalue);
                                        }
                                    }
                                }
                            }
                        }
                        foreach (XText context in subDocumentElements.OfType<XText>())
                        {
                            if (!string.IsNullOrWhiteSpace(context.Value))
                            {
                                string xmlvalue = context.Value;
                                try
                                {
                                    XDocument subDocument = XDocument.Parse(xmlvalue);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, subDocument, xpath1);
                                    context.Value = subDocument.ToString(SaveOptions.DisableFormatting);
                                }
                                catch (Exception exception)
                                {
                                    Log.Warning(exception, "Nested Element Xpath Select {0} contains invalid Xml: {1}", xpath.Select, xmlvalue);
                                }
                            }
                        }
                    }
                }
            }

            // One substitution map per xpath Select, shared by all lookups of that xpath.
            if (xpath.Lookups.Count > 0)
            {
                Dictionary<string, string> tempSubsitutions;
                if (!xmlSubstitutions.TryGetValue(xpath.Select, out tempSubsitutions))
                {
                    tempSubsitutions = new Dictionary<string, string>();
                    xmlSubstitutions.Add(xpath.Select, tempSubsitutions);
                }                    

                foreach (Lookup lookup in xpath.Lookups) 
                {
                    // Values already replaced by an earlier lookup are hash keys in the map, so
                    // XpathLookupResults leaves them out of the next query.
                    DataTable tempLookupTable = XpathLookupResults(conn, xpath.Select, xpath.Type, schema, lookup, xmldoc, tempSubsitutions);                    
                    IEnumerable subDocumentNodes = xmldoc.XPathEvaluate(xpath.Select) as IEnumerable;

                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach(XAttribute attribute in subDocumentNodes)
                        {
                            // A node is matched to the first result row whose lookup column, as a
                            // string, equals the node value. Nodes with no match keep their value.
                            DataRow tempLookupRow = tempLookupTable.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == attribute.Value).FirstOrDefault();
                            if(tempLookupRow != null) 
                            {
                                StringBuilder hashcriteria = new StringBuilder();
                                foreach (Criteria criteria in lookup.Criterias)
                                {
                                    object criteriaValue = tempLookupRow[criteria.Column];
                                    if (criteriaValue == null)
                                    {
                                        criteriaValue = string.Empty;
                                    }
                                    hashcriteria.Append(criteriaValue);
                                }
                                // The key is the HASHBYTES column the lookup query computed from
                                // the concatenated criteria columns. Rows with equal criteria
                                // share one key.
                                string hashKey = Convert.ToString(tempLookupRow["HASHBYTES"]);
                                if (!tempSubsitutions.ContainsKey(hashKey))
                                {
                                    StringBuilder cacheValue = null;
                                    foreach (Criteria criteria in lookup.Criterias)                                                                       
                                    {
                                        if (cacheValue == null)
                                        {
                                            cacheValue = new StringBuilder();
                                        }
                                        else
                                        {
                                            cacheValue.Append(", ");
                                        }
                                        object value = tempLookupRow.Field<object>(criteria.Column);
                                        cacheValue.Append(criteria.Column);
                                        cacheValue.Append("=");
                                        // Field<object> returns null for DBNull, so NULL criteria
                                        // appear as NULL. Other values are quoted without
                                        // escaping.
                                        if (value == null)
                                        {
                                            cacheValue.Append("NULL");
                                        }
                                        else
                                        {
                                            cacheValue.Append("'");
                                            cacheValue.Append(value);
                                            cacheValue.Append("'");
                                        }
                                    }

                                    if(cacheValue != null) 
                                    {
                                        tempSubsitutions.Add(hashKey, cacheValue.ToString());
                                    }
                                }
                                // The attribute gets the hash key even when the key was already
                                // cached by another node.
                                attribute.SetValue(hashKey);
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        IList<object> subDocumentElements = subDocumentNodes as IList<object> ?? subDocumentNodes.Cast<object>().ToList();
                        foreach (XElement element in subDocumentElements.OfType<XElement>())
                        {
                            if (element != null)
                            {
                                foreach (XText context in element.Nodes().OfType<XText>()) 
                                {
                                    DataRow tempLookupRow = tempLookupTable.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == context.Value).FirstOrDefault();
                                    if (tempLookupRow != null)
                                    {
                                        string hashKey = Convert.ToString(tempLookupRow["HASHBYTES"]);
                                        if (!tempSubsitutions.ContainsKey(hashKey))
                                        {
                                            StringBuilder cacheValue = null;
                                            foreach (Criteria criteria in lookup.Criterias)
                                            {
                                                if (cacheValue == null)
                                                {
                                                    cacheValue = new StringBuilder();
                                                }
                                                else
                                                {
                                                    cacheValue.Append(", ");
                                                }
                                                // Element substitutions append the criteria value
                                                // unquoted. A NULL criteria value adds nothing after
                                                // the equals sign.
                                                cacheValue.Append(criteria.Column);
                                                cacheValue.Append("=");
                                                cacheValue.Append(tempLookupRow.Field<object>(criteria.Column));
                                            }

                                            if (cacheValue != null)
                                            {
                                                tempSubsitutions.Add(hashKey, cacheValue.ToString());
                                            }
                                        }
                                        context.Value = hashKey;
                                    }
                                }
                            }
                        }
                        foreach (XText context in subDocumentElements.OfType<XText>())
                        {
                            if (context != null)
                            {
                                DataRow tempLookupRow = tempLookupTable.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == context.Value).FirstOrDefault();
                                if (tempLookupRow != null)
                                {
                                    string hashKey = Convert.ToString(tempLookupRow["HASHBYTES"]);
                                    if (!tempSubsitutions.ContainsKey(hashKey))
                                    {
                                        StringBuilder cacheValue = null;
                                        foreach (Criteria criteria in lookup.Criterias)
                                        {
                                            if (cacheValue == null)
                                            {
                                                cacheValue = new StringBuilder();
                                            }
                                            else 
                                            {
                                                cacheValue.Append(", ");
                                            }
                                            cacheValue.Append(criteria.Column);
                                            cacheValue.Append("=");
                                            cacheValue.Append(tempLookupRow.Field<object>(criteria.Column));
                                        }

                                        if (cacheValue != null)
                                        {
                                            tempSubsitutions.Add(hashKey, cacheValue.ToString());
                                        }
                                    }
                                    context.Value = hashKey;

                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds and runs one query against the lookup table, returning HASHBYTES, the lookup
        /// column and each criteria column. Rows are limited by IN to the values the xpath selects
        /// in this document. Values that are empty, already keys in the map, or not parseable as
        /// numbers for a numeric column are left out. With no values left, it returns an empty
        /// table without querying.
        /// </summary>
        private DataTable XpathLookupResults(IDbConnection conn, string xpathSelect, string xpathType, string schema, Lookup lookup, XDocument xmldoc, Dictionary<string, string> xmlsubs)
        {
            bool hasValues = false;
            StringBuilder lookupdata = new StringBuilder();
            // The hash is taken over the criteria columns concatenated with ||, so the same
            // criteria values always give the same key. The result is cast to a VARCHAR2(32)
            // string.
            lookupdata.Append("SELECT CAST(DBMS_CRYPTO.HASH(UTL_I18N.STRING_TO_RAW(");
            int i = 0;
            foreach (Criteria criteria in lookup.Criterias)
            {
                if (i > 0)
                {
                    lookupdata.Append(" || ");
                }
                lookupdata.Append("\"");
                lookupdata.Append(criteria.Column);
                lookupdata.Append("\"");
                i++;
            }
            lookupdata.Append("),2) AS VARCHAR2(32)) AS HASHBYTES, ");
            lookupdata.Append("\"");
            lookupdata.Append(lookup.Column);
            lookupdata.Append("\"");
            foreach (Criteria criteria in lookup.Criterias)
            {
                lookupdata.Append(", ");
                lookupdata.Append("\"");
                lookupdata.Append(criteria.Column);
                lookupdata.Append("\"");
            }
            lookupdata.Append(" FROM ");

            // The owning table's schema takes priority; the lookup's own schema is used only when
            // that is empty. With neither, the table name is unqualified.
            string dbSchema = schema;
            if (string.IsNullOrEmpty(dbSchema))
            {
                dbSchema = lookup.Schema;
            }
            if (!string.IsNullOrEmpty(dbSchema))
            {
                lookupdata.Append("\"");
                lookupdata.Append(dbSchema);
                lookupdata.Append("\".");
            }
            lookupdata.Append("\"");
            lookupdata.Append(lookup.Table);
            lookupdata.Append("\"");

            lookupdata.Append(" WHERE ");
            lookupdata.Append("\"");
            lookupdata.Append(lookup.Column);
            lookupdata.Append("\"");
            lookupdata.Append(" IN (");

            DatabaseTable databaseTable;
            // Names starting with # or @ come from the temp-table definitions, and only to learn
            // the lookup column's type.
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            {
                databaseTable = LoadTempDatabaseTable(lookup.Table);
            }
            else 
            {
                databaseTable = _databaseModelService.LoadDatabaseTable(conn, dbSchema, lookup.Table, false);
            }

            // If the lookup column is not found, the values are treated as text and quoted.
            DatabaseColumn databaseColumn = databaseTable?.Columns.Where(cc => cc.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
            bool isNumeric = false;
            if (databaseColumn != null)
            {
                isNumeric = OracleDataTypeHelper.IsNumericType(databaseColumn.DataType);
            }

            int whereClauseCount = 0;
            IEnumerable subDocumentNodes = xmldoc.XPathEvaluate(xpathSelect) as IEnumerable;
            if ("Attribute".Equals(xpathType))
            {
                foreach (XAttribute context in subDocumentNodes)
                {
                    if (!string.IsNullOrEmpty(context.Value) && !xmlsubs.ContainsKey(context.Value))
                    {
                        double tempLookupValue;
                        // For a numeric column, values that double.TryParse rejects are dropped
                        // rather than sent. For example, "12" and "x" give IN (12).
                        if (!isNumeric || double.TryParse(context.Value, out tempLookupValue))
                        {
                            if (whereClauseCount > 0)
                            {
                                lookupdata.Append(", ");
                            }
                            // For text columns, values are quoted with single quotes doubled. For
                            // example, A and O'B give IN ('A', 'O''B').
                            if (!isNumeric)
                            {
                                lookupdata.Append("'");
                            }
                            lookupdata.Append(context.Value.Replace("'", "''"));
                            if (!isNumeric)
                            {
                                lookupdata.Append("'");
                            }
                            hasValues = true;
                            whereClauseCount++;
                        }
                    }
                }
            }
            else if ("Element".Equals(xpathType))
            {
                // Nodes are materialized once, so elements and loose text nodes can each be
                // filtered from the same result.
                IEnumerable<object> nodes = subDocumentNodes as object[] ?? subDocumentNodes.Cast<object>().ToArray();
                foreach (XElement element in nodes.OfType<XElement>())
                {
                    if (element != null)
                    {
                        foreach (XText context in element.Nodes().OfType<XText>()) 
                        {
                            if (!string.IsNullOrEmpty(context.Value) && !xmlsubs.ContainsKey(element.Value))
                            {
                                double tempLookupValue;
                                if (!isNumeric || double.TryParse(context.Value, out tempLookupValue))
                                {
                                    if (whereClauseCount > 0)
                                    {
                                        lookupdata.Append(", ");
                                    }
                                    if (!isNumeric)
                                    {
                                        lookupdata.Append("'");
                                    }
                                    lookupdata.Append(context.Value.Replace("'", "''"));
                                    if (!isNumeric)
                                    {
                                        lookupdata.Append("'");
                                    }
                                    hasValues = true;
                                    whereClauseCount++;
                                }
                            }
                        }
                    }
                }
                foreach (XText context in nodes.OfType<XText>()) 
                {
                    if (context != null && !string.IsNullOrEmpty(context.Value) && !xmlsubs.ContainsKey(context.Value))
                    {
                        double tempLookupValue;
                        if (!isNumeric || double.TryParse(context.Value, out tempLookupValue))
                        {
                            if (whereClauseCount > 0)
                            {
                                lookupdata.Append(", ");
                            }
                            if (!isNumeric)
                            {
                                lookupdata.Append("'");
                            }
                            lookupdata.Append(context.Value.Replace("'", "''"));
                            if (!isNumeric)
                            {
                                lookupdata.Append("'");
                            }
                            hasValues = true;
                            whereClauseCount++;
                        }
                    }
                }
            }

            lookupdata.Append(")");

            DataTable tempLookupTable = new DataTable();
            // Skipping the query when nothing was collected avoids running an empty IN ().
            if (hasValues)
            {
                using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(lookupdata.ToString(), (OracleConnection)conn)))
                {
                    adapter.Fill(tempLookupTable);
                }
            }
            return tempLookupTable;
        }

        /// <summary>
        /// Writes temp-table DDL for every component table in component order. Initialize must have
        /// run and loaded every table, or indexing the dictionary throws.
        /// </summary>
        public void GetGlobalTempTableScript(ISqlWriter writer)
        {
            foreach (Table table in _component.Tables)
            {
                TableDefinition tableDefinition = _tableDictionary[table.Id];
                GeneralScript.WriteTempTable(writer, _component, tableDefinition);
            }
        }

        /// <summary>
        /// Quotes each part, giving "SCHEMA"."NAME", or just "NAME" when the definition has no
        /// schema, as when IncludeSchema is off.
        /// </summary>
        private string GetTableName(TableDefinition tableDef)
        {
            StringBuilder sql = new StringBuilder();

            if (!string.IsNullOrEmpty(tableDef.Schema))
            {
                sql.Append("\"");
                sql.Append(tableDef.Schema);
                sql.Append("\"");
                sql.Append(".");
            }
            sql.Append("\"");
            sql.Append(tableDef.Name);
            sql.Append("\"");

            return sql.ToString();
        }

        /// <summary>
        /// Parses the row's XML column value and applies every top-level xpath of the column in
        /// order, filling the substitution map. When a StringBuilder is given, the rewritten
        /// document is appended unformatted and escaped for the column. Invalid XML at the top
        /// level throws from XDocument.Parse; nothing here catches it.
        /// </summary>
        private void ProcessXmlColumn(IDbConnection conn, string schema, EldeTia.Database.DataScripter.Builder.ColumnDefinition columnDefinition, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, DataRow row, StringBuilder line = null)
        {
            XDocument xmldoc = XDocument.Parse(row[columnDefinition.Name].ToString());

            foreach (XmlColumnXpath xpath in columnDefinition.XmlColumn.Xpaths)
            {
                ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xmldoc, xpath);
            }

            if (line != null)
            {
                line.Append(GeneralScript.ToEscapedString(xmldoc.ToString(SaveOptions.DisableFormatting), columnDefinition));
            }
        }

        /// <summary>
        /// Same traversal as the string-map overload, but records results in an
        /// XmlSubstitutionResult. For each hash key it stores the lookup column value through
        /// AddKey and each criteria value through AddCriteria. Lookups with a ReferenceId are
        /// registered against the key, so GetReferences can resolve them later.
        /// </summary>
        private void ProcessXmlColumnXpath(IDbConnection conn, string schema, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, XDocument xmldoc, XmlColumnXpath xpath)
        {
            if (xpath.Xpaths.Count > 0)
            {
                foreach (XmlColumnXpath xpath1 in xpath.Xpaths)
                {
                    IEnumerable subDocumentNodes = xmldoc.XPathEvaluate(xpath.Select) as IEnumerable;
                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach (XAttribute context in subDocumentNodes.Cast<XAttribute>())
                        {
                            if (context != null)
                            {
                                try
                                {
                                    // An embedded document is processed recursively with the child
                                    // xpath and serialized back into the attribute, keeping the
                                    // xpath's Declaration in front.
                                    XDocument subDocument = XDocument.Parse(context.Value);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, subDocument, xpath1);
                                    StringBuilder line = new StringBuilder();
                                    if (!string.IsNullOrEmpty(xpath.Declaration))
                                    {
                                        line.Append(xpath.Declaration);
                                    }
                                    line.Append(subDocument.ToString(SaveOptions.DisableFormatting));
                                    context.Value = line.ToString();
                                }
                                catch (Exception exception)
                                {
                                    Log.Warning(exception, "Nested Xpath Attribute Select {0} contains invalid Xml: {1}", xpath.Select, context.Value);
                                }
                            }
                            else
                            {
                                Log.Warning("Xpath Attribute Select {0} selected null attribute at: {1}", xpath.Select, subDocumentNodes.ToString());
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        IList<object> subDocumentElements = subDocumentNodes as IList<object> ?? subDocumentNodes.Cast<object>().ToList();
                        foreach (XElement element in subDocumentElements.OfType<XElement>())
                        {
                            if (element != null)
                            {
                                foreach (XText context in element.Nodes().OfType<XText>())
                                {
                                    if (context != null)
                                    {
                                        string xmlvalue = context.Value;
                                        try
                                        {
                                            XDocument subDocument = XDocument.Parse(xmlvalue);
                                            ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, subDocument, xpath1);
                                            context.Value = subDocument.ToString(SaveOptions.DisableFormatting);
                                        }
                                        catch (Exception exception)
                                        {
                                            Log.Warning(exception, "Nested Element Xpath Select {0} contains invalid Xml: {1}", xpath.Select, xmlvalue);
                                        }
                                    }
                                }
                            }
                        }
                        // Loose text nodes are parsed even when blank. Parse failures, including
                        // empty text, are logged as invalid XML and the text is left unchanged.
                        foreach (XText context in subDocumentElements.OfType<XText>())
                        {
                            if (context != null)
                            {
                                string xmlvalue = context.Value;
                                try
                                {
                                    XDocument subDocument = XDocument.Parse(xmlvalue);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, subDocument, xpath1);
                                    context.Value = subDocument.ToString(SaveOptions.DisableFormatting);
                                }
                                catch (Exception exception)
                                {
                                    Log.Warning(exception, "Nested Element Xpath Select {0} contains invalid Xml: {1}", xpath.Select, xmlvalue);
                                }
                            }
                        }
                    }
                }
            }

            // The XmlSubstitutionResult for an xpath is keyed by its Select text and shared by
            // every lookup and row using that xpath within one substitution map.
            if (xpath.Lookups.Count > 0)
            {
                XmlSubstitutionResult tempSubsitutions;
                if (!xmlSubstitutions.TryGetValue(xpath.Select, out tempSubsitutions))
                {
                    tempSubsitutions = new XmlSubstitutionResult();
                    xmlSubstitutions.Add(xpath.Select, tempSubsitutions);
                }

                foreach (Lookup lookup in xpath.Lookups)
                {
                    DataTable tempLookupTable = XpathLookupResults(conn, xpath.Select, xpath.Type, schema, lookup, xmldoc, tempSubsitutions);
                    IEnumerable subDocumentNodes = xmldoc.XPathEvaluate(xpath.Select) as IEnumerable;

                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach (XAttribute attribute in subDocumentNodes)
                        {
                            DataRow tempLookupRow = tempLookupTable.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == attribute.Value).FirstOrDefault();
                            if (tempLookupRow != null)
                            {
                                StringBuilder hashcriteria = new StringBuilder();
                                foreach (Criteria criteria in lookup.Criterias)
                                {
                                    object criteriaValue = tempLookupRow[criteria.Column];
                                    if (criteriaValue == null)
                                    {
                                        criteriaValue = string.Empty;
                                    }
                                    hashcriteria.Append(criteriaValue);
                                }
                                string hashKey = Convert.ToString(tempLookupRow["HASHBYTES"]);
                                // The reference is registered on every match, even when the hash
                                // key is already known. A key shared by several lookups can
                                // therefore carry more than one registration.
                                if (lookup.ReferenceId != null)
                                {
                                    tempSubsitutions.AddLookupReference(hashKey, lookup);
                                }
                                // Key and criteria values are stored only the first time a hash
                                // key is seen. Later nodes with the same criteria reuse them.
                                if (!tempSubsitutions.ContainsKey(hashKey))
                                {
                                    tempSubsitutions.AddKey(hashKey, lookup.Column, tempLookupRow[lookup.Column]);
                                    foreach (Criteria criteria in lookup.Criterias)
                                    {
                                        tempSubsitutions.AddCriteria(hashKey, criteria.Column, tempLookupRow.Field<object>(criteria.Column));
                                    }
                                }
                                // The attribute value becomes the hash key. The SQL written later
                                // by XPathColumnScript is expected to work from these keys, not
                                // the original values.
                                attribute.SetValue(hashKey);
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        IList<object> subDocumentElements = subDocumentNodes as IList<object> ?? subDocumentNodes.Cast<object>().ToList();
                        foreach (XElement element in subDocumentElements.OfType<XElement>())
                        {
                            if (element != null)
                            {
                                foreach (XText context in element.Nodes().OfType<XText>())
                                {
                                    DataRow tempLookupRow = tempLookupTable.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == context.Value).FirstOrDefault();
                                    if (tempLookupRow != null)
                                    {
                                        string hashKey = Convert.ToString(tempLookupRow["HASHBYTES"]);
                                        if (lookup.ReferenceId != null)
                                        {
                                            tempSubsitutions.AddLookupReference(hashKey, lookup);
                                        }
                                        if (!tempSubsitutions.ContainsKey(hashKey))
                                        {
                                            tempSubsitutions.AddKey(hashKey, lookup.Column, tempLookupRow[lookup.Column]);
                                            foreach (Criteria criteria in lookup.Criterias)
                                            {
                                                tempSubsitutions.AddCriteria(hashKey, criteria.Column, tempLookupRow.Field<object>(criteria.Column));
                                            }
                                        }
                                        // The element text is replaced by the hash key in the same
                                        // way as attributes.
                                        context.Value = hashKey;
                                    }
                                }
                            }
                        }
                        foreach (XText context in subDocumentElements.OfType<XText>())
                        {
                            if (context != null)
                            {
                                DataRow tempLookupRow = tempLookupTable.AsEnumerable().Where(lu => Convert.ToString(lu.Field<object>(lookup.Column)) == context.Value).FirstOrDefault();
                                if (tempLookupRow != null)
                                {
                                    string hashKey = Convert.ToString(tempLookupRow["HASHBYTES"]);
                                    if (lookup.ReferenceId != null)
                                    {
                                        tempSubsitutions.AddLookupReference(hashKey, lookup);
                                    }
                                    if (!tempSubsitutions.ContainsKey(hashKey))
                                    {
                                        tempSubsitutions.AddKey(hashKey, lookup.Column, tempLookupRow[lookup.Column]);
                                        foreach (Criteria criteria in lookup.Criterias)
                                        {
                                            tempSubsitutions.AddCriteria(hashKey, criteria.Column, tempLookupRow.Field<object>(criteria.Column));
                                        }
                                    }
                                    context.Value = hashKey;

                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same query building as the string-map overload. The already-substituted check uses the
        /// XmlSubstitutionResult, so values replaced earlier in this table's processing are not
        /// queried again.
        /// </summary>
        private DataTable XpathLookupResults(IDbConnection conn, string xpathSelect, string xpathType, string schema, Lookup lookup, XDocument xmldoc, XmlSubstitutionResult xmlsubs)
        {
            bool hasValues = false;
            StringBuilder lookupdata = new StringBuilder();
            lookupdata.Append("SELECT CAST(DBMS_CRYPTO.HASH(UTL_I18N.STRING_TO_RAW(");
            int i = 0;
            foreach (Criteria criteria in lookup.Criterias)
            {
                if (i > 0)
                {
                    lookupdata.Append(" || ");
                }
                lookupdata.Append("\"");
                lookupdata.Append(criteria.Column);
                lookupdata.Append("\"");
                i++;
            }
            lookupdata.Append("),2) AS VARCHAR2(32)) AS HASHBYTES, ");
            lookupdata.Append("\"");
            lookupdata.Append(lookup.Column);
            lookupdata.Append("\"");
            foreach (Criteria criteria in lookup.Criterias)
            {
                lookupdata.Append(", ");
                lookupdata.Append("\"");
                lookupdata.Append(criteria.Column);
                lookupdata.Append("\"");
            }
            lookupdata.Append(" FROM ");

            string dbSchema = schema;
            if (string.IsNullOrEmpty(dbSchema))
            {
                dbSchema = lookup.Schema;
            }
            if (!string.IsNullOrEmpty(dbSchema))
            {
                lookupdata.Append("\"");
                lookupdata.Append(dbSchema);
                lookupdata.Append("\".");
            }
            lookupdata.Append("\"");
            lookupdata.Append(lookup.Table);
            lookupdata.Append("\"");

            lookupdata.Append(" WHERE ");
            lookupdata.Append("\"");
            lookupdata.Append(lookup.Column);
            lookupdata.Append("\"");
            lookupdata.Append(" IN (");


            DatabaseTable databaseTable;
            // Only # and @ names route to temp-table definitions here. GTT_ names are looked up as
            // real tables under their full name.
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            {
                databaseTable = LoadTempDatabaseTable(lookup.Table);
            }
            else
            {
                databaseTable = _databaseModelService.LoadDatabaseTable(conn, dbSchema, lookup.Table, false);
            }

            // With an unresolved table or column, isNumeric stays false and every value is quoted.
            DatabaseColumn databaseColumn = databaseTable?.Columns.Where(cc => cc.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
            bool isNumeric = false;
            if (databaseColumn != null)
            {
                isNumeric = OracleDataTypeHelper.IsNumericType(databaseColumn.DataType);
            }

            int whereClauseCount = 0;
            IEnumerable subDocumentNodes = xmldoc.XPathEvaluate(xpathSelect) as IEnumerable;
            if ("Attribute".Equals(xpathType))
            {
                foreach (XAttribute context in subDocumentNodes)
                {
                    if (!string.IsNullOrEmpty(context.Value) && !xmlsubs.ContainsKey(context.Value))
                    {
                        double tempLookupValue;
                        if (!isNumeric || double.TryParse(context.Value, out tempLookupValue))
                        {
                            if (whereClauseCount > 0)
                            {
                                lookupdata.Append(", ");
                            }
                            if (!isNumeric)
                            {
                                lookupdata.Append("'");
                            }
                            lookupdata.Append(context.Value.Replace("'", "''"));
                            if (!isNumeric)
                            {
                                lookupdata.Append("'");
                            }
                            hasValues = true;
                            whereClauseCount++;
                        }
                    }
                }
            }
            else if ("Element".Equals(xpathType))
            {
                IEnumerable<object> nodes = subDocumentNodes as object[] ?? subDocumentNodes.Cast<object>().ToArray();
                foreach (XElement element in nodes.OfType<XElement>())
                {
                    if (element != null)
                    {
                        foreach (XText context in element.Nodes().OfType<XText>())
                        {
                            if (!string.IsNullOrEmpty(context.Value) && !xmlsubs.ContainsKey(element.Value))
                            {
                                double tempLookupValue;
                                if (!isNumeric || double.TryParse(context.Value, out tempLookupValue))
                                {
                                    if (whereClauseCount > 0)
                                    {
                                        lookupdata.Append(", ");
                                    }
                                    if (!isNumeric)
                                    {
                                        lookupdata.Append("'");
                                    }
                                    lookupdata.Append(context.Value.Replace("'", "''"));
                                    if (!isNumeric)
                                    {
                                        lookupdata.Append("'");
                                    }
                                    hasValues = true;
                                    whereClauseCount++;
                                }
                            }
                        }
                    }
                }
                foreach (XText context in nodes.OfType<XText>())
                {
                    if (context != null && !string.IsNullOrEmpty(context.Value) && !xmlsubs.ContainsKey(context.Value))
                    {
                        double tempLookupValue;
                        if (!isNumeric || double.TryParse(context.Value, out tempLookupValue))
                        {
                            if (whereClauseCount > 0)
                            {
                                lookupdata.Append(", ");
                            }
                            if (!isNumeric)
                            {
                                lookupdata.Append("'");
                            }
                            lookupdata.Append(context.Value.Replace("'", "''"));
                            if (!isNumeric)
                            {
                                lookupdata.Append("'");
                            }
                            hasValues = true;
                            whereClauseCount++;
                        }
                    }
                }
            }

            lookupdata.Append(")");

            DataTable tempLookupTable = new DataTable();
            // No query runs when every node was empty, already substituted or rejected as
            // non-numeric.
            if (hasValues)
            {
                using (OracleDataAdapter adapter = new OracleDataAdapter(new OracleCommand(lookupdata.ToString(), (OracleConnection)conn)))
                {
                    adapter.Fill(tempLookupTable);
                }
            }
            return tempLookupTable;
        }
    }
}
