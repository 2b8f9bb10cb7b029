/*
 * Groups four public boolean flags, each false unless a caller sets it.
 */
namespace EldeTia.SqlServer.Scripting
{
    public class DataScriptOptions
    {
        public bool MergeDelete;
        public bool DeleteMode;
        public bool ExcludeData;
        public bool IsRollbackScript;
    }
}
