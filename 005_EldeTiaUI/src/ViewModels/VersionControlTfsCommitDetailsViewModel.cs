/*
 * Shows the details of one TFS commit. Its id, author, message, task and time come straight from
 * the commit entry, while InitializeAsync loads the entries for the files the commit touched. The
 * version control session is read once, in the constructor, so a session that changes later is not
 * seen.
 */
using EldeTia.Foundation.VersionControl.Interfaces;
using Catel;
using Catel.Data;
using Catel.MVVM;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EldeTia.Foundation.VersionControl;
using EldeTia.TeamFoundation;

namespace EldeTia.UI.ViewModels
{
    /// <summary>
    /// View model for commit details.
    /// </summary>
    public class VersionControlTfsCommitDetailsViewModel
        : ViewModelBase
    {
        #region Fields
        private readonly VersionControlCommitEntry _commitEntry;
        private readonly IVersionControlSession _versionControlSession;

        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="VersionControlTfsCommitDetailsViewModel" /> class.
        /// </summary>
        public VersionControlTfsCommitDetailsViewModel(VersionControlCommitEntry commitEntry, IVersionControlSessionService versionControlSessionService)
        {
            Argument.IsNotNull("commitEntry", commitEntry);
            Argument.IsNotNull("versionControlSessionService", versionControlSessionService);

            _commitEntry = commitEntry;
            // This session, read at construction time, is the one InitializeAsync queries.
            _versionControlSession = versionControlSessionService.CurrentVersionControlSession;

            VersionControlStatusEntries = new List<VersionControlStatusEntry>();
        }

        /// <summary>
        /// Initializes the view model and loads the entries of the commit.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            if (_versionControlSession != null)
            {
                // For no session, or any session that is not TFS, the entry list stays empty.
                if (_versionControlSession is TfsVersionControlSession tfsSession)
                {
                    var itemDictionary = new Dictionary<string, VersionControlStatusEntry>();

                    // An entry whose file path was already seen is dropped, keeping the first one
                    // returned for each path.
                    await foreach (var item in tfsSession.GetAsyncEntriesForCommit(_commitEntry.CommitId).ConfigureAwait(false))
                    {
                        if (!itemDictionary.ContainsKey(item.FilePath))
                        {
                            itemDictionary.Add(item.FilePath, item);
                        }
                    }

                    // Assigned once after the loop, so the property changes a single time with the
                    // full list.
                    VersionControlStatusEntries = new List<VersionControlStatusEntry>(itemDictionary.Values);
                }
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Register the VersionControlStatusEntries property so it is known in the class.
        /// </summary>
        public static readonly PropertyData VersionControlStatusEntriesProperty = RegisterProperty(nameof(VersionControlStatusEntries), typeof(List<VersionControlStatusEntry>), null, null, true, true);

        /// <summary>
        /// Gets or sets the version control status entries.
        /// </summary>
        /// <value>The version control status entries.</value>
        public List<VersionControlStatusEntry> VersionControlStatusEntries
        {
            get { return GetValue<List<VersionControlStatusEntry>>(VersionControlStatusEntriesProperty); }
            set { SetValue(VersionControlStatusEntriesProperty, value, true); }
        }
        
        public string CommitId => _commitEntry.CommitId;

        public string Author => _commitEntry.Author;

        public string Message => _commitEntry.Message;

        public string TaskId => _commitEntry.TaskId;

        public DateTime? CommitTime => _commitEntry.CommitTime;

        /// <summary>
        /// True when the entry carries a non-blank task id.
        /// </summary>
        public bool HasTaskAssociation => !string.IsNullOrWhiteSpace(_commitEntry.TaskId);

        /// <summary>
        /// The short id shown in the title comes from the commit entry.
        /// </summary>
        public override string Title => "Commit Details: " + _commitEntry.ShortCommitId;
        #endregion
    }


}
