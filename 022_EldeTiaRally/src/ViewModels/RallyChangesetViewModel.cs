/*
 * A view model that looks up Rally changesets for a commit id and deletes a selected one through
 * the injected RallyTaskTrackingSession. FindChangeSetCommand is enabled only when CommitId is
 * non-blank. It runs the lookup through TaskHelper.RunAndWaitAsync and rebuilds
 * ChangesetCollection from each result's "_ref", "ObjectID" and "Name" entries, showing the
 * please-wait indicator while it works. DeleteEntryCommand asks for confirmation and removes the
 * selected changeset by its reference. It then shows any returned errors and empties the list.
 * Exceptions in either path are logged, not rethrown.
 */
using Catel;
using Catel.Data;
using Catel.Logging;
using Catel.Services;
using Catel.Threading;
using EldeTia.Rally.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace EldeTia.Rally.ViewModels
{
    public sealed class RallyChangesetViewModel : Catel.MVVM.ViewModelBase
    {
        #region Models

        public static readonly PropertyData ChangesetCollectionProperty =
           RegisterProperty(nameof(ChangesetCollection),
                            typeof(ObservableCollection<RallyChangeSet>),
                            null, null, true, true);

        public static readonly PropertyData CommitIdProperty =
           RegisterProperty(nameof(CommitId),
                            typeof(string),
                            null, null, true, true);


        public ObservableCollection<RallyChangeSet> ChangesetCollection
        {
            get { return GetValue<ObservableCollection<RallyChangeSet>>(ChangesetCollectionProperty); }
            set { SetValue(ChangesetCollectionProperty, value); }
        }

        public string CommitId
        {
            get { return GetValue<string>(CommitIdProperty); }
            set { SetValue(CommitIdProperty, value); }
        }
        #endregion
        #region Fields

        private readonly RallyTaskTrackingSession _rallyTaskTrackingSession;
        private readonly IPleaseWaitService _pleaseWaitService;
        private readonly IMessageService _messageService;
        /// <summary>
        /// A plain auto-property that raises no change notification; DeleteEntryCommand's
        /// can-execute check reads it each time it is evaluated.
        /// </summary>
        public RallyChangeSet SelectedChangeSet { get; set; }

        #endregion
        #region Commands

        public Catel.MVVM.ICatelCommand FindChangeSetCommand { get; }

        public Catel.MVVM.ICatelCommand DeleteEntryCommand { get; }
        #endregion // Commands

        #region Constructors

        public RallyChangesetViewModel(RallyTaskTrackingSession taskTrackingSession, IMessageService messageService, IPleaseWaitService pleaseWaitService)
        {
            Argument.IsNotNull(() => taskTrackingSession);
            Argument.IsNotNull(() => messageService);
            Argument.IsNotNull(() => pleaseWaitService);
            _rallyTaskTrackingSession = taskTrackingSession;
            _messageService = messageService;
            _pleaseWaitService = pleaseWaitService;
            // Created here so the find and delete paths can call Clear and Add without null
            // checks.
            ChangesetCollection = new Catel.Collections.FastObservableCollection<RallyChangeSet>();
            FindChangeSetCommand = new Catel.MVVM.TaskCommand(FindChangeSetExecuteAsync, FindChangeSetCanExecute);
            // Enabled only while an item is selected; DeleteEntryAsync checks the selection again
            // before acting.
            DeleteEntryCommand = new Catel.MVVM.TaskCommand(DeleteEntryAsync, () => SelectedChangeSet != null);
            Title = "Rally ChangeSets";
        }

        #endregion
        #region Methods
        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();
        }

        private async Task FindChangeSetExecuteAsync()
        {
            await TaskHelper.RunAndWaitAsync(new Action[] { () =>
            {
                try
                {
                    _pleaseWaitService.Push();

                    var result = _rallyTaskTrackingSession.GetChangeSets(CommitId);
                    // Cleared before the null check, so a null result leaves an empty list rather
                    // than the previous commit's changesets.
                    ChangesetCollection.Clear();

                    if (result != null)
                    {
                        // Each item is indexed through dynamic binding, so a missing key or
                        // mismatched type throws at runtime. The catch below then logs it, leaving
                        // the list holding only the items added before the failure.
                        foreach (dynamic item in result)
                        {
                            RallyChangeSet changeSet = new RallyChangeSet(item["_ref"])
                            {
                                ObjectId = item["ObjectID"],
                                Name = item["Name"]
                            };
                            ChangesetCollection.Add(changeSet);
                        }
                    }
                    // Pop runs only on success; when an exception occurs, the Hide in finally
                    // still removes the indicator.
                    _pleaseWaitService.Pop();
                }
                catch (Exception exc)
                {
                    _logger.Error(exc, nameof(RallyChangesetViewModel) + "::" + nameof(FindChangeSetExecuteAsync), Array.Empty<object>());
                }
                finally
                {
                    _pleaseWaitService.Hide();
                }
            }
            });
        }

        private async Task DeleteEntryAsync()
        {
            try
            {
                // Captured locally so the entry confirmed in the dialog is the one removed, even
                // if the selection changes while awaiting.
                var entry = SelectedChangeSet;
                if (entry == null)
                {
                    return;
                }

                var question = await _messageService.ShowAsync($"Are you sure you want to delete ChangeSet '" + entry.Name + "''", "Confirm Delete", MessageButton.YesNo, MessageImage.Question).ConfigureAwait(false);
                if (question != MessageResult.Yes)
                {
                    return;
                }

                // The returned list holds error messages; an empty list is treated as success and
                // shows no dialog.
                List<string> errors = _rallyTaskTrackingSession.RemoveChangeSet(entry.Reference);
                if (errors.Any())
                {
                    await _messageService.ShowErrorAsync(string.Join(Environment.NewLine, errors), "Error").ConfigureAwait(continueOnCapturedContext: false);
                }
                // Runs whether or not errors were reported, so the user must search again to see
                // the remaining changesets.
                ChangesetCollection.Clear();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, nameof(RallyChangesetViewModel) + "::" + nameof(DeleteEntryAsync), Array.Empty<object>());
            }
        }
        #endregion // Methods

        #region Commands Methods
        private bool FindChangeSetCanExecute()
        {
            // The session is also checked here, though the constructor already rejects a null
            // session.
            return !string.IsNullOrWhiteSpace(CommitId) && _rallyTaskTrackingSession != null;
        }
        #endregion Commands Methods
        /// <summary>
        /// A single class-wide logger, shared by both catch blocks, which tag entries with the
        /// class and method name.
        /// </summary>
        static ILog _logger = LogManager.GetCurrentClassLogger();
    }
}
