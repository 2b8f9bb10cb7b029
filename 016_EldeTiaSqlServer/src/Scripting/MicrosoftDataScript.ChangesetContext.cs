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
    /// What the changeset check methods (ExistsInTarget, SameKeysCountGreaterThanOne, WriteChangeset) share, passed by ref.
    /// </summary>
    private struct ChangesetContext
    {
        public string Target;
        public TableDefinition TableDef;
        public bool HasCompared;
        public ColumnDefinition[] Compared;
        public bool ByAlternateKey;
        public ColumnDefinition[] AlternateKeys;
        public ISqlWriter Writer;
        public string Check;
    }
}
