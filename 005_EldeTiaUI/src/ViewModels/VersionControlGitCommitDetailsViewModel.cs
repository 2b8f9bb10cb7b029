/*
 * A view model for one commit: it shows the commit's id, author, message and time, plus a title
 * built from the short id. The constructor keeps the commit entry, reads the current session once
 * from the session service, and starts with an empty file list. When initialized, if that session
 * is a Git session, it streams the commit's file entries, keeps one entry per file path, and
 * replaces the list with them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Catel;
using Catel.MVVM;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;

namespace EldeTia.UI.ViewModels
{
    public class VersionControlGitCommitDetailsViewModel : ViewModelBase
    {
        public static readonly Catel.Data.PropertyData VersionControlStatusEntriesProperty = RegisterProperty<List<VersionControlStatusEntry>>(nameof(VersionControlStatusEntries));

        private readonly VersionControlCommitEntry _commitEntry;

        private readonly IVersionControlSession _versionControlSession;

        /// <summary>
        ///     Gets or sets the property value.
        /// </summary>
        public List<VersionControlStatusEntry> VersionControlStatusEntries
        {
            get => GetValue<List<VersionControlStatusEntry>>(VersionControlStatusEntriesProperty);
            set => SetValue(VersionControlStatusEntriesProperty, value);
        }

        public string CommitId => _commitEntry.CommitId;

        public string Author => _commitEntry.Author;

        /// <summary>
        /// Falls back to the full message when the short message is null, empty or only whitespace.
        /// </summary>
        public string Message => !string.IsNullOrWhiteSpace(_commitEntry.ShortMessage) ? _commitEntry.ShortMessage : _commitEntry.Message;

        public DateTime? CommitTime => _commitEntry.CommitTime;

        public override string Title => "Commit Details: " + _commitEntry.ShortCommitId;

        public VersionControlGitCommitDetailsViewModel(VersionControlCommitEntry commitEntry, IVersionControlSessionService versionControlSessionService)
        {
            Argument.IsNotNull(() => commitEntry);
            Argument.IsNotNull(() => versionControlSessionService);
            _commitEntry = commitEntry;
            // The session is read here only, so a later change of the service's current session is
            // not seen by this instance.
            _versionControlSession = versionControlSessionService.CurrentVersionControlSession;

            // Starts empty, so bindings have a list before InitializeAsync fills it.
            VersionControlStatusEntries = new List<VersionControlStatusEntry>();
        }

        protected override async Task InitializeAsync()
        {
            var gitVersionControlSession = _versionControlSession as GitVersionControlSession;

            // Other session types leave the list empty.
            if (gitVersionControlSession != null)
            {
                var itemDictionary = new Dictionary<string, VersionControlStatusEntry>();

                // Keeps the first entry seen for each path; for example, two entries for "a.cs"
                // yield one item. After ConfigureAwait(false), the code below may run on a
                // different context than the caller's.
                await foreach (var statusEntry in gitVersionControlSession.GetEntriesForCommit(_commitEntry.CommitId).ConfigureAwait(false))
                    if (!itemDictionary.ContainsKey(statusEntry.FilePath))
                        itemDictionary.Add(statusEntry.FilePath, statusEntry);

                // A new list is assigned only after the stream ends, so the view gets one update
                // with the whole set.
                VersionControlStatusEntries = new List<VersionControlStatusEntry>(itemDictionary.Values);
            }
        }
    }
}
