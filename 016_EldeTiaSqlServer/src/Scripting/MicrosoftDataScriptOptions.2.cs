using System;
using EldeTia.Database.DataScripter;

namespace EldeTia.SqlServer.Scripting
{
    /// <summary>
    /// Provides information when a script was requested to run (generate).
    /// </summary>
    public class MicrosoftDataScriptOptions
    {
        public Boolean MergeDelete;

        /// <summary>
        /// Gets/sets flag to generate script which can delete all data based on the destinaion database tables.
        /// </summary>
        public bool DeleteMode;

        public bool ExcludeData;

        /// <summary>
        /// Gets/sets a way to generate rollback script.
        /// </summary>
        public bool IsRollbackScript;

        /// <summary>
        /// Null means no changeset staging is configured.
        /// </summary>
        public ChangesetStaging? Changeset;
    }
}
