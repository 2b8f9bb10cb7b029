/*
 * Lists the merge conflicts of the current Git session in a document and offers commands to
 * resolve them. ConflictEntries is reloaded from the session's conflict list on initialization and
 * on every VersionControlEvent received through the event aggregator. The subscription made in the
 * constructor is removed on close. The merge, keep-ours and keep-theirs commands hand
 * SelectedConflictEntry to a GitViewHelper built from the injected services, and abort-merge runs
 * inside the please-wait indicator. Each command is enabled only under its own conditions: a
 * selection and an active session, plus an existing external merge tool file for merging, or a
 * pending merge for aborting.
 */
#nullable enable
namespace EldeTia.UI.ViewModels;

#region Using Directives

using System;
using System.IO;
using System.Threading.Tasks;
using Catel;
using Catel.Collections;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using Base;
using Core.EventAggregator;
using Core.Services.Interfaces;
using Foundation.VersionControl;
using Foundation.VersionControl.Interfaces;
using Git;
using Helpers;
using Interfaces;
using Services.Interfaces;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

#endregion

public sealed class VersionControlGitMergeConflictsViewModel : DocumentViewModel, IVersionControlMergeConflictsViewModel, IHandle<VersionControlEvent>
{
    #region Fields

    private static readonly ILog Log = LogManager.GetLogger(typeof(VersionControlGitMergeConflictsViewModel));

    /// <summary>
    /// A single static icon shared by every instance and assigned to IconSource in the constructor.
    /// </summary>
    private static readonly ImageSource ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/32/VcsMerge.png"));

    private readonly IVersionControlSessionService _versionControlSessionService;

    private readonly ISettingsService _settingsService;

    private readonly IEventAggregatorService _eventAggregatorService;

    private readonly IPleaseWaitService _pleaseWaitService;

    /// <summary>
    /// Carries out the Git operations behind all four commands and also answers whether a merge is
    /// pending.
    /// </summary>
    private readonly GitViewHelper _gitViewHelper;

    #endregion

    #region Constructor & Destructor

    public VersionControlGitMergeConflictsViewModel(ICommandManager commandManager, IMessageService messageService, ISettingsService settingsService, IPleaseWaitService pleaseWaitService, IProcessService processService, IVersionControlSessionService versionControlSessionService, IEventAggregatorService eventAggregatorService) : base(commandManager, messageService)
    {
        Argument.IsNotNull("versionControlSessionService", versionControlSessionService);
        Argument.IsNotNull("settingsService", settingsService);
        Argument.IsNotNull("processService", processService);
        Argument.IsNotNull("eventAggregatorService", eventAggregatorService);

        _versionControlSessionService = versionControlSessionService;
        _settingsService = settingsService;
        _eventAggregatorService = eventAggregatorService;
        _pleaseWaitService = pleaseWaitService;

        IconSource = ImageSource;

        _gitViewHelper = new GitViewHelper(messageService, versionControlSessionService, settingsService, processService);

        // Initialize collections
        ConflictEntries = new FastObservableCollection<VersionControlConflict>();

        // The lambdas read SelectedConflictEntry when a command executes, so each command acts on
        // the entry selected at that moment, not at construction.
        MergeConflictCommand = new TaskCommand(() => _gitViewHelper.MergeConflictAsync(SelectedConflictEntry), CanMergeConflict);
        KeepOursCommand = new TaskCommand(() => _gitViewHelper.MergeKeepOursAsync(SelectedConflictEntry), CanMergeKeepOurs);
        KeepTheirsCommand = new TaskCommand(() => _gitViewHelper.MergeKeepTheirsAsync(SelectedConflictEntry), CanMergeKeepTheirs);
        AbortMergeCommand = new TaskCommand(AbortMerge, CanAbortMerge);

        // Makes Handle receive version control events; CloseAsync undoes this subscription.
        _eventAggregatorService.Subscribe(this);

        Title = "Merge Conflicts";
    }

    #endregion

    #region Properties

    public ICommand MergeConflictCommand { get; }

    public ICommand KeepOursCommand { get; }

    public ICommand KeepTheirsCommand { get; }

    public ICommand AbortMergeCommand { get; }
    #endregion

    #region IVersionControlMergeConflictsViewModel Members
    public FastObservableCollection<VersionControlConflict> ConflictEntries
    {
        get { return GetValue<FastObservableCollection<VersionControlConflict>>(ConflictEntriesProperty); }
        set { SetValue(ConflictEntriesProperty, value); }
    }

    public static readonly PropertyData ConflictEntriesProperty = RegisterProperty(nameof(ConflictEntries), typeof(FastObservableCollection<VersionControlConflict>));

    public VersionControlConflict SelectedConflictEntry
    {
        get { return GetValue<VersionControlConflict>(SelectedConflictEntryProperty); }
        set { SetValue(SelectedConflictEntryProperty, value); }
    }

    public static readonly PropertyData SelectedConflictEntryProperty = RegisterProperty(nameof(SelectedConflictEntry), typeof(VersionControlConflict));

    #endregion

    #region Methods

    protected override async Task InitializeAsync()
    {
        try
        {
            // A failed load is logged and shown as an error message, but base initialization still
            // runs afterwards.
            await UpdateItems();
        }
        catch (Exception e)
        {
            Log.Error(e);
            await MessageService.ShowErrorAsync(e.Flatten(), "Error");
        }

        await base.InitializeAsync();
    }

    private async Task AbortMerge()
    {
        // The finally block pops and hides the wait indicator even when the abort throws; such
        // errors are only logged and not shown to the user.
        _pleaseWaitService.Push();
        try
        {
            await _gitViewHelper.AbortMergeAsync();
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
        finally
        {
            _pleaseWaitService.Pop();
            _pleaseWaitService.Hide();
        }
    }

    private bool CanMergeConflict()
    {
        if (SelectedConflictEntry != null)
        {
            // Merging needs a session and a non-blank tool path, and the file must also exist when
            // this check is evaluated, so a configured path to a file that has since been deleted
            // disables the command.
            if (_versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession != null && !string.IsNullOrWhiteSpace(_settingsService.ApplicationSettings.ExternalMergeToolPath))
            {
                return File.Exists(_settingsService.ApplicationSettings.ExternalMergeToolPath);
            }
        }

        return false;
    }

    private bool CanMergeKeepOurs()
    {
        if (SelectedConflictEntry != null)
        {
            return _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession != null;
        }

        return false;
    }

    private bool CanMergeKeepTheirs()
    {
        if (SelectedConflictEntry != null)
        {
            return _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession != null;
        }

        return false;
    }

    private bool CanAbortMerge()
    {
        var canAbort = false;

        // Can-execute must return a bool, so the asynchronous pending-merge check is run and
        // waited for before the result is returned.
        TaskHelper.RunAndWait(async () =>
        {
            canAbort = await _gitViewHelper.HasMergePending();
        });

        return canAbort;
    }

    protected override bool ShouldPropertyChangeUpdateIsDirty(string propertyName)
    {
        // Selecting entries or reloading conflicts never marks this document as dirty.
        return false;
    }

    public async Task UpdateItems()
    {
        // When the current session is not a GitVersionControlSession, the existing list is left
        // unchanged.
        if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is GitVersionControlSession gitVersionControlSession)
        {
            var versionControlConflicts = await gitVersionControlSession.GetConflicts();
            // Suspending notifications keeps the view from being notified for each clear and add
            // one at a time while the list is rebuilt.
            using (ConflictEntries.SuspendChangeNotifications())
            {
                ConflictEntries.Clear();
                foreach (var changesOutput in versionControlConflicts)
                {
                    ConflictEntries.Add(changesOutput);
                }
            }
        }
    }
    #endregion

    public void Handle(VersionControlEvent message)
    {
        try
        {
            // The reload is waited for synchronously so the list is current when Handle returns;
            // failures are only logged.
            TaskHelper.RunAndWait(async () =>
            {
                await UpdateItems();
            });
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }

    protected override Task CloseAsync()
    {
        // Unsubscribing stops events from triggering reloads once the document is closed.
        _eventAggregatorService.Unsubscribe(this);
        return base.CloseAsync();
    }
}
