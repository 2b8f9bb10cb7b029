using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Templates.Database;

namespace EldeTia.SqlServer.Scripting;

public partial class MicrosoftDataScript : IScript
{
    /// <summary>
    /// SQL Server scripts declare each table's staging table variable inline (WriteTempTable), so there
    /// is no global temporary table to write.
    /// </summary>
    public void GetGlobalTempTableScript(ISqlWriter writer)
    {
    }

    /// <summary>
    /// What the changeset check methods (cn, co, cp) share, passed by ref.
    /// </summary>
    private struct BagOfVariables
    {
        public string target;
        public TableDefinition tableDef;
        public bool hasCompared;
        public ColumnDefinition[] compared;
        public bool byAlternateKey;
        public ColumnDefinition[] alternateKeys;
        public ISqlWriter writer;
        public string check;
    }
}
