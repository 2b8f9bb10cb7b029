/*
 * Shows the merge conflicts of the current TFS version control session as a document and offers
 * three commands on the selected conflict: open an external merge, keep ours, or keep theirs. The
 * conflict list is filled once during initialization. It is refilled whenever a
 * VersionControlEvent arrives through the event aggregator. The instance subscribes to the
 * aggregator in its constructor and unsubscribes in CloseAsync. The actual merge work goes to a
 * TfsViewHelper built from the same injected services, while the can-execute checks read the
 * current selection and session whenever they are evaluated.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;
using Catel;
using Catel.Collections;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Core.EventAggregator;
using EldeTia.Core.Services.Interfaces;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.TeamFoundation;
using EldeTia.UI.Helpers;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;
using EldeTia.UI.ViewModels.Interfaces;

namespace EldeTia.UI.ViewModels
{
    public sealed class VersionControlTfsMergeConflictsViewModel
        : DocumentViewModel,
            IVersionControlMergeConflictsViewModel,
            IHandle<VersionControlEvent>
    {
        /// <summary>
        /// Used only by InitializeAsync, to record failures while loading conflicts.
        /// </summary>
        private static readonly ILog Log =
            LogManager.GetLogger(typeof(VersionControlTfsMergeConflictsViewModel));

        /// <summary>
        /// Created once and shared by every instance; the constructor assigns it to IconSource.
        /// </summary>
        private static readonly ImageSource ImageSource = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/Resources/Images/32/VcsMerge.png")
        );

        private readonly IVersionControlSessionService _versionControlSessionService;

        private readonly ISettingsService _settingsService;

        private readonly IMessageService _messageService;

        private readonly IProcessService _processService;

        private readonly IEventAggregatorService _eventAggregatorService;

        private readonly IPleaseWaitService _pleaseWaitService;

        /// <summary>
        /// Performs the three merge actions on a conflict, using the same session, settings,
        /// process and wait services this view model receives.
        /// </summary>
        private readonly TfsViewHelper _tfsViewHelper;

        public System.Windows.Input.ICommand MergeConflictCommand { get; }
        public System.Windows.Input.ICommand KeepOursCommand { get; }
        public System.Windows.Input.ICommand KeepTheirsCommand { get; }

        #region Properties
        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public FastObservableCollection<VersionControlConflict> ConflictEntries
        {
            // The constructor assigns one collection instance, and UpdateItems changes that
            // instance in place, so views bound to it see refreshes without the property being
            // replaced.
            get { return GetValue<FastObservableCollection<VersionControlConflict>>(ConflictEntriesProperty); }
            set { SetValue(ConflictEntriesProperty, value); }
        }

        /// <summary>
        /// Register the ConflictEntries property so it is known in the class.
        /// </summary>
        public static readonly PropertyData ConflictEntriesProperty = RegisterProperty(
            "ConflictEntries",
            typeof(FastObservableCollection<VersionControlConflict>)
        );


        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public VersionControlConflict SelectedConflictEntry
        {
            get { return GetValue<VersionControlConflict>(SelectedConflictEntryProperty); }
            set { SetValue(SelectedConflictEntryProperty, value); }
        }

        /// <summary>
        /// SelectedConflictEntry changed.
        /// </summary>
        public static readonly PropertyData SelectedConflictEntryProperty = RegisterProperty(
            "SelectedConflictEntry",
            typeof(VersionControlConflict)
        );
        #endregion

        public VersionControlTfsMergeConflictsViewModel(
            WorkspaceViewModel workspaceViewModel,
            ICommandManager commandManager,
            IMessageService messageService,
            IUIVisualizerService uiVisualizerService,
            ISettingsService settingsService,
            IProcessService processService,
            IVersionControlSessionService versionControlSessionService,
            IEventAggregatorService eventAggregatorService,
            IPleaseWaitService pleaseWaitService
        )
            : base(commandManager, messageService)
        {
            // messageService is not checked here; it goes unchecked to the base constructor and to
            // the helper.
            Argument.IsNotNull(nameof(workspaceViewModel), workspaceViewModel);
            Argument.IsNotNull(nameof(versionControlSessionService), versionControlSessionService);
            Argument.IsNotNull(nameof(uiVisualizerService), uiVisualizerService);
            Argument.IsNotNull(nameof(settingsService), settingsService);
            Argument.IsNotNull(nameof(processService), processService);
            Argument.IsNotNull(nameof(eventAggregatorService), eventAggregatorService);
            Argument.IsNotNull(nameof(pleaseWaitService), pleaseWaitService);

            _versionControlSessionService = versionControlSessionService;
            _settingsService = settingsService;
            _messageService = messageService;
            _processService = processService;
            _pleaseWaitService = pleaseWaitService;
            _eventAggregatorService = eventAggregatorService;

            IconSource = ImageSource;

            _tfsViewHelper = new TfsViewHelper(
                messageService: messageService,
                versionControlSessionService: versionControlSessionService,
                settingsService: settingsService,
                processService: processService,
                pleaseWaitService: pleaseWaitService
            );

            // Must exist before InitializeAsync or Handle call UpdateItems, which only clears and
            // adds to this collection.
            ConflictEntries = new FastObservableCollection<VersionControlConflict>();

            // Each lambda reads SelectedConflictEntry when the command runs, not when it is
            // created, so the command acts on whatever is selected at that moment.
            MergeConflictCommand = new TaskCommand(
                () => _tfsViewHelper.MergeConflictAsync(SelectedConflictEntry),
                CanMergeConflict
            );
            KeepOursCommand = new TaskCommand(
                () => _tfsViewHelper.MergeKeepOursAsync(SelectedConflictEntry),
                CanMergeKeepOurs
            );
            KeepTheirsCommand = new TaskCommand(
                () => _tfsViewHelper.MergeKeepTheirsAsync(SelectedConflictEntry),
                CanMergeKeepTheirs
            );

            // From here until CloseAsync, every published VersionControlEvent reaches Handle and
            // reloads the list.
            _eventAggregatorService.Subscribe(this);

            Title = "Merge Conflicts";
        }

        protected override Task InitializeAsync()
        {
            // A failure while loading conflicts is logged and shown, but it does not stop
            // initialization. The error dialog is not awaited, so base initialization continues at
            // once.
            try
            {
                UpdateItems();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageService.ShowErrorAsync(ex.Flatten(), "Error");
            }

            return base.InitializeAsync();
        }

        #region Command Methods
        /// <summary>
        /// The external merge needs more than the other two actions: a non-blank
        /// ExternalMergeToolPath. For example, a path made only of spaces keeps this command
        /// disabled even with a conflict selected.
        /// </summary>
        private bool CanMergeConflict()
        {
            if (
                // one entry selected
                SelectedConflictEntry != null
                && _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession != null
                && !string.IsNullOrWhiteSpace(_settingsService.ApplicationSettings.ExternalMergeToolPath)
            )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeping our side needs only a selected conflict and an active session; no external tool
        /// is involved.
        /// </summary>
        private bool CanMergeKeepOurs()
        {
            if (
                // one entry selected
                SelectedConflictEntry != null
                && _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession != null
            )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same conditions as keeping our side.
        /// </summary>
        private bool CanMergeKeepTheirs()
        {
            if (
                // one entry selected
                SelectedConflictEntry != null
                && _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession != null
            )
            {
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Returning false for every property means a change of selection or of the conflict list
        /// never marks this document as dirty.
        /// </summary>
        protected override bool ShouldPropertyChangeUpdateIsDirty(string propertyName)
        {
            return false;
        }

        #region Supporting methods
        private void UpdateItems()
        {
            // The pattern match is false both when there is no current session and when the
            // session is not a TFS session. In those cases the list is left as it was, including
            // any earlier entries.
            if (
                _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession
                is TfsVersionControlSession tfsVersionControlSession
            )
            {
                var conflicts = tfsVersionControlSession.GetConflicts();

                // Notifications are suspended during the clear and re-add, so bound views are
                // updated after the refill instead of once per removed or added item.
                using (ConflictEntries.SuspendChangeNotifications())
                {
                    ConflictEntries.Clear();
                    foreach (var conflict in conflicts)
                    {
                        ConflictEntries.Add(conflict);
                    }
                }
            }
        }
        #endregion

        #region IHandle<VersionControlEvent> Members
        /// <summary>
        /// The event's contents are ignored; any version control event causes a full reload of the
        /// conflicts from the session.
        /// </summary>
        public void Handle(VersionControlEvent message)
        {
            UpdateItems();
        }
        #endregion

        #region IViewModel Members
        protected override Task CloseAsync()
        {
            // Unsubscribing first stops later events from refilling the list of a document that is
            // closing.
            _eventAggregatorService.Unsubscribe(this);

            return base.CloseAsync();
        }
        #endregion
    }
}
