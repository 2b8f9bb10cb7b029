/*
 * Turns a DataTable's columns into column definitions and swaps in any definition the writer's
 * JSON table definition holds under the same column name. It then makes sure the output directory
 * exists and walks "Block" elements directly under a "Script" element. A ForEach block builds an
 * insert query from the table's "insert" template and gives the writer a new OutputWriter built
 * from the block's lookups. A Select block passes its text to the source engine as a select. A
 * second namespace holds a settable record of an XML column's table, column, cursor, variable name
 * and data type.
 */
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Microsoft.Helpers;
using EldeTia.Database.Model;
using EldeTia.Database.Template;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EldeTia.Database.DataScripter.Microsoft
{
    public partial class MicrosoftDataScript : IScript
    {
        #region IScript members

        /// <summary>
        /// Column definitions keep the DataTable's column order, so index i in columnTypes matches
        /// column i of msData in every later step.
        /// </summary>
        public void CreateDataScript(DataTable msData, string tableName, DataWriter sw, DataOperationEngine dmlEngine)
        {
            //This gets the column casting from the database. Purpose to generate an insert statement.
            var columnTypes = msData.Columns.Cast<DataColumn>().Select((dataColumn, dbc) => new ColumnDefinition
            {
                Name = dataColumn.ColumnName,
                SqlDataType = dataColumn.DataType,
                Nullable = dataColumn.AllowDBNull
            }).ToList();

            //The column type for the xml has to be cast as xml in the insert statement.
            for(var cDefCount = 0; cDefCount < columnTypes.Count; cDefCount++)
            {
                var colDef = columnTypes[cDefCount];
                var colName = colDef.Name;
                // The JSONPath filter picks the entry in the "data" array whose Name equals the
                // column name; Newtonsoft's SelectToken throws if two entries share that name.
                var jObject = sw.TableDefinition.SelectToken("data[?(@.Name =='" + colName + "')]");
                // An entry that matches but is an empty object has no children, so the definition
                // taken from the DataTable is kept.
                if(jObject != null && jObject.Children().Any())
                {
                    var cDefinition = sw.TableDefinition.SelectToken("data[?(@.Name =='" + colName + "')]").ToObject<ColumnDefinition>();
                    // Replacing in place keeps the position: a "Notes" column at index 2 with a
                    // matching JSON entry becomes that entry's definition, still at index 2.
                    columnTypes[cDefCount] = cDefinition;
                }
            }

            var xmlDoc = new XDocument();
            var xDescendantsTableScript = new XElement("Script");

            var jsonPath = Path.Combine(sw.SourceEngine.OutputDirectory);
            if(!File.Exists(jsonPath))
            {
                // Directory.CreateDirectory does nothing if the directory already exists.
                Directory.CreateDirectory(sw.SourceEngine.OutputDirectory);
            }

            try
            {
                //The blocks of scripts in the template are the ForEach and Selects.
                foreach(var row in xDescendantsTableScript.Descendants("Block"))
                {
                    //We only want to look at the rows that the table and not descending into tables already written in another descending table script.
                    if(row.Parent.Name != "Script")
                    {
                        // Nested blocks are skipped here, so only top-level blocks under Script
                        // are handled.
                        continue;
                    }

                    #region ForEach Template

                    //ForEach query execution
                    if(row.FirstAttribute != null && row.FirstAttribute.Name == "ForEach")
                    {
                        #region Lookup

                        //Create the insert query best run off the column definition.
                        var executeLookupInnerSql = sw.TableDefinition.SelectToken(@"data[?(@.Name=='" + tableName + "')].insert");
                        // The insert template is the "insert" property of the data entry named
                        // after the table; if no entry matches, the token is null and the ToObject
                        // call throws.
                        var executeInnerSql = sw.SourceEngine.BuildInsertQuery(executeLookupInnerSql.ToObject<string>(), columnTypes, tableName);

                        #endregion

                        //Get the lookups and column joins
                        var lookups = Templates.GetLookups(row);
                        // Each ForEach block replaces the writer's IdWriter, so after the loop it
                        // holds the one built from the last ForEach block.
                        sw.IdWriter = new OutputWriter(lookups, sw.TableDefinition.Name, sw.SourceEngine.OutputDirectory);
                    }

                    #endregion

                    #region Select Template

                    //Process the Select query
                    if(row.FirstAttribute != null && row.FirstAttribute.Name == "Select")
                    {
                        bool completedWrite;
                        // row.Value is the block's combined inner text, passed as the select
                        // statement along with the same column definitions.
                        sw.SourceEngine.ExecuteSelect(sw.TableDefinition.Name, row.Value, columnTypes, out completedWrite);
                    }

                    #endregion
                }
            }
            catch(Exception)
            {
                throw;
            }
        }
    }

    #endregion
}

namespace EldeTia.Database.DataScripter.Microsoft.Helpers
{
    /// <summary>
    /// Tracking the details of an XML column of a table
    /// </summary>
    public class XmlColumnBean
    {        
        /// <summary>
        /// Stores the five values as given, with no checks, and each one can be changed later
        /// through its property.
        /// </summary>
        public XmlColumnBean(string xmlTableName, string xmlColumnName, string xmlTableCursor, string xmlVarName, string xmlDataType)
        {
            _xmlTableName = xmlTableName;
            _xmlColumnName = xmlColumnName;
            _xmlTableCursor = xmlTableCursor;
            _xmlVarName = xmlVarName;
            _xmlDataType = xmlDataType;
        }
        string _xmlTableName; string _xmlColumnName; string _xmlTableCursor;

        string _xmlVarName; string _xmlDataType;
        public string XmlTableName
        {
            get
            {
                return _xmlTableName;
            }

            set
            {
                _xmlTableName = value;
            }
        }

        public string XmlColumnName
        {
            get
            {
                return _xmlColumnName;
            }

            set
            {
                _xmlColumnName = value;
            }
        }

        public string XmlTableCursor
        {
            get
            {
                return _xmlTableCursor;
            }

            set
            {
                _xmlTableCursor = value;
            }
        }

        public string XmlVarName
        {
            get
            {
                return _xmlVarName;
            }

            set
            {
                _xmlVarName = value;
            }
        }

        public string XmlDataType
        {
            get
            {
                return _xmlDataType;
            }

            set
            {
                _xmlDataType = value;
            }
        }
    }
}
