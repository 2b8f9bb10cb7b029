/*
 * A dialog view model that collects a task id, checks it against the current task tracking session
 * and closes with a result the caller reads from MessageResult. On initialization it may prefill
 * the id from the last segment of the current Git branch name when that segment matches the
 * session's id pattern. Setting the id loads any cached description from the recently used tasks.
 * FindTask asks the session for the description and marks the id as validated. Export looks up a
 * missing description, validates, records the result and saves, and SaveAsync confirms before
 * overwriting an existing deployment.xml attachment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Catel;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Models;
using EldeTia.Git;
using System.Text.RegularExpressions;

namespace EldeTia.UI.ViewModels
{
    public sealed class TaskTrackingExportViewModel : ViewModelBase
    {
        private static readonly ILog Log = LogManager.GetLogger( typeof( TaskTrackingExportViewModel ) );

        private readonly ITaskTrackingSessionService _taskTrackingSessionService;
	    private readonly IVersionControlSessionService _versionControlSessionService;
        private readonly IMessageService _messageService;
        private readonly IPleaseWaitService _pleaseWaitService;
        private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;
        private readonly IWorkspaceService _workspaceService;
        /// <summary>
        /// Holds the outcome exposed through MessageResult: Cancel from the cancel command, OK or
        /// Yes from export, and the enum default until one of them runs.
        /// </summary>
        private MessageResult _result;

        /// <summary>
        /// Set only when the session exists and its pattern is not blank; otherwise null, and
        /// InitializeAsync then skips the branch lookup.
        /// </summary>
        public string TaskIdRegex { get; }
        public string TaskTrackingLabel { get; }
        public bool CanSearchTasks { get; }
        public MessageResult MessageResult => _result;
        public ICatelCommand FindTaskCommand { get; }
        public ICatelCommand CancelCommand { get; }
        public ICatelCommand ExportCommand { get; }

        public static readonly PropertyData TaskIdProperty = RegisterProperty( nameof( TaskId ), typeof( string ) );

        public string TaskId
        {
            get { return GetValue<string>( TaskIdProperty ); }
            set
            {
                // The id is upper-cased before it is stored, so every later lookup in recent
                // items, RecentTasks and _validatedTasks uses the upper-case form; for example
                // "abc-12" is stored as "ABC-12".
                value = value?.ToUpperInvariant();
                SetValue( TaskIdProperty, value );
                // Clearing the id leaves TaskDescription as it was; otherwise the description is
                // replaced by the cached one or emptied, and an empty description makes
                // ExportAsync call FindTask.
                if ( !string.IsNullOrEmpty( TaskId ) )
                {
                    RecentlyUsedItem taskRef = _recentlyUsedTasksService.Items.FirstOrDefault( i => i.Key.Equals( value ) );
                    if ( taskRef != null && taskRef.Value != null )
                    {
                        TaskDescription = taskRef.Value;
                    }
                    else
                    {
                        TaskDescription = string.Empty;
                    }
                }
            }
        }

        public static readonly PropertyData TaskDescriptionProperty = RegisterProperty( nameof( TaskDescription ), typeof( string ) );

        public string TaskDescription
        {
            get { return GetValue<string>( TaskDescriptionProperty ); }
            set { SetValue( TaskDescriptionProperty, value ); }
        }

        public static readonly PropertyData RecentTasksProperty = RegisterProperty( nameof( RecentTasks ), typeof( ObservableCollection<string> ) );

        public ObservableCollection<string> RecentTasks
        {
            get => GetValue<ObservableCollection<string>>( RecentTasksProperty );
            set => SetValue( RecentTasksProperty, value );
        }

        /// <summary>
        /// Ids whose description lookup finished without an exception while this view model lives;
        /// ValidateFields accepts an id found here or in RecentTasks.
        /// </summary>
        private readonly List<string> _validatedTasks = new List<string>();

        public TaskTrackingExportViewModel( ITaskTrackingSessionService taskTrackingSessionService,
                                            IVersionControlSessionService versionControlSessionService,
                                            IMessageService messageService,
                                            IPleaseWaitService pleaseWaitService,
                                            IRecentlyUsedTasksService recentlyUsedTasksService,
                                            IWorkspaceService workspaceService )
        {
            Argument.IsNotNull( nameof(taskTrackingSessionService), taskTrackingSessionService );
	        Argument.IsNotNull( nameof(versionControlSessionService), versionControlSessionService );
            Argument.IsNotNull( nameof(messageService), messageService );
            Argument.IsNotNull( nameof(pleaseWaitService), pleaseWaitService );
            Argument.IsNotNull( nameof(recentlyUsedTasksService), recentlyUsedTasksService );
            Argument.IsNotNull( nameof(workspaceService), workspaceService );

            _taskTrackingSessionService = taskTrackingSessionService;
	        _versionControlSessionService = versionControlSessionService;
            _messageService = messageService;
            _pleaseWaitService = pleaseWaitService;
            _recentlyUsedTasksService = recentlyUsedTasksService;
            _workspaceService = workspaceService;

            if (_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null && !string.IsNullOrWhiteSpace(_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx))
            {
                TaskIdRegex = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx;
            }

            // The command is enabled only while TaskId is not blank, and it calls ExportAsync with
            // no argument, so push is false and the result becomes OK.
            ExportCommand = new TaskCommand( async () => await ExportAsync() , CanExport );
            CancelCommand = new Command( OnCancelExecuteAsync );
            RecentTasks = new ObservableCollection<string>();
            Title = "Export";
            // Seeding RecentTasks with the stored keys lets previously used ids pass validation
            // without a new lookup.
            foreach ( var task in _recentlyUsedTasksService.Items )
            {
                RecentTasks.Add( task.Key );
            }

            FindTaskCommand = new TaskCommand( FindTask  );

            // Without a session CanSearchTasks stays false and the label stays null, so the label
            // falls back to "Task Id" below.
            if ( _taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null )
            {
                CanSearchTasks = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.CanSearchTasks;
                TaskTrackingLabel = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskTrackingLabel;
            }

            if ( string.IsNullOrWhiteSpace( TaskTrackingLabel ) )
            {
                TaskTrackingLabel = "Task Id";
            }
        }

        protected override async Task InitializeAsync()
        {
            if ( string.IsNullOrWhiteSpace(TaskIdRegex) )
            {
                await base.InitializeAsync();
                return;
            }
            // Only Git sessions are asked for the current branch; any other session leaves TaskId
            // unset.
            if ( _versionControlSessionService.CurrentVersionControlSession is GitVersionControlSession gitController )
            {
                 IVersionControlBranch branch = await gitController.GetCurrentBranch( System.Threading.CancellationToken.None );
                 if ( branch != null )
                {
                    // Only the text after the last '/' is kept, so "feature/ABC-12" gives
                    // "ABC-12"; the pattern is matched case-insensitively, and on success the
                    // setter upper-cases the id and loads any cached description.
                    string vcBranch = branch.BranchName.Split( '/' ).Last();
                    if ( !string.IsNullOrWhiteSpace( vcBranch ) )
                    {
                        Match matchResult = Regex.Match( vcBranch, TaskIdRegex, RegexOptions.IgnoreCase );
                        if ( matchResult.Success)
                        {
                            TaskId = vcBranch.Trim();
                        }
                    }
                }
            }
            await base.InitializeAsync();
        }

        private bool CanExport()
        {
            return !string.IsNullOrWhiteSpace( TaskId );
        }

        private async Task ExportAsync( bool push = false )
        {
            // Looking up a missing description also adds the id to _validatedTasks, so validation
            // can pass for an id not yet in RecentTasks.
            if ( !string.IsNullOrWhiteSpace( TaskId ) && string.IsNullOrWhiteSpace( TaskDescription ) )
            {
                await FindTask();
            }
            // Forcing validation runs ValidateFields; on errors the method returns before setting
            // a result, and the dialog stays open.
            Validate( true );
            if ( HasErrors )
            {
                return;
            }
            _result = push ? MessageResult.Yes : MessageResult.OK;
            await this.SaveAndCloseViewModelAsync();
        }

        /// <summary>
        /// The result is set before closing so the caller sees Cancel.
        /// </summary>
        private async void OnCancelExecuteAsync()
        {
            _result = MessageResult.Cancel;
            await CloseViewModelAsync( true );
        }

        protected override async Task OnClosedAsync( bool? result )
        {
            await base.OnClosedAsync( result );
        }

        /// <summary>
        /// Returning false makes the save fail, so SaveAndCloseViewModelAsync does not close the
        /// dialog.
        /// </summary>
        protected override async Task<bool> SaveAsync()
        {
            var taskTrackingSession = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession;

            var workspaceViewModel = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
            if ( taskTrackingSession != null && workspaceViewModel != null )
            {
                // The recent list is updated here only when searching is off; any failure is only
                // logged and does not stop the save.
                if ( !CanSearchTasks )
                {
                    try
                    {
                        // A null description is replaced by an empty string before the item is
                        // created.
                        TaskDescription ??= string.Empty;
                        _recentlyUsedTasksService.AddItem( new RecentlyUsedItem( TaskId, TaskDescription, DateTime.Now ) );
                        if ( !RecentTasks.Contains( TaskId ) )
                        {
                            RecentTasks.Add( TaskId );
                        }

                        // A copy is enumerated because removing from the collection while
                        // iterating it would throw; ids whose keys the service no longer holds
                        // after AddItem are dropped.
                        foreach ( var task in RecentTasks.ToList() )
                        {
                            if ( !_recentlyUsedTasksService.Items.Any( i => i.Key.Equals( task ) ) )
                            {
                                RecentTasks.Remove( task );
                            }
                        }
                    }
                    catch ( Exception exception )
                    {
                        Log.Warning( exception , $"Failed to update recently used {TaskTrackingLabel}s." );
                    }
                }

                string error = string.Empty;
                var currentSession = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession;
                if ( currentSession != null )
                {
                    try
                    {
                        // The wait indicator covers the attachment fetch; any non-empty content
                        // counts as an existing deployment.xml, and only a Yes answer lets the
                        // save continue.
                        _pleaseWaitService.Push();
                        string content = await currentSession.GetWorkItemAttachmentContent( TaskId , "deployment.xml" );
                        if ( !string.IsNullOrEmpty( content ) )
                        {
                            var response = await _messageService.ShowAsync( $"A deployment.xml file has already been attached to {TaskTrackingLabel} {TaskId}, would you like to overwrite?" , $"Overwrite Deployment File" , MessageButton.YesNo , MessageImage.Question );
                            if ( response != MessageResult.Yes )
                            {
                                // On this early return Pop is skipped, and the finally block hides
                                // the indicator because its counter is still above zero.
                                return false;
                            }
                        }

                        _pleaseWaitService.Pop();
                    }
                    catch ( Exception exception )
                    {
                        _pleaseWaitService.Pop();
                        // The flattened error is shown only after the finally block has hidden the
                        // indicator, and the save then returns false.
                        error = exception.Flatten();
                    }
                    finally
                    {
                        if ( _pleaseWaitService.ShowCounter > 0 )
                        {
                            _pleaseWaitService.Hide();
                        }
                    }
                }

                if ( !string.IsNullOrWhiteSpace( error ) )
                {
                    await _messageService.ShowErrorAsync( error , "Error" );
                    return false;
                }
                _pleaseWaitService.Hide();
            }

            return true;
        }

        /// <summary>
        /// A blank id is reported as required; a non-blank id must be in _validatedTasks or
        /// RecentTasks, otherwise it is reported as invalid. Nothing is reported while
        /// HideValidationResults is set.
        /// </summary>
        protected override void ValidateFields( List<IFieldValidationResult> validationResults )
        {
            if ( HideValidationResults )
            {
                return;
            }

            if ( string.IsNullOrWhiteSpace( TaskId ) )
            {
                validationResults.Add( FieldValidationResult.CreateError( TaskIdProperty , $"{TaskTrackingLabel} is required" ) );
            }
            else if ( !_validatedTasks.Contains( TaskId ) && !RecentTasks.Contains( TaskId ) )
            {
                validationResults.Add( FieldValidationResult.CreateError( TaskIdProperty , $"Invalid {TaskTrackingLabel}" ) );
            }
        }

        /// <summary>
        /// Does nothing for a blank id; with no session it returns right after Push, and finally
        /// hides the indicator. On an exception the id is not marked validated, so a later
        /// validation reports it as invalid.
        /// </summary>
        private async Task FindTask()
        {
            if ( string.IsNullOrWhiteSpace( TaskId ) )
            {
                return;
            }

            try
            {
                _pleaseWaitService.Push();
                var session = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession;
                if ( session == null )
                {
                    return;
                }

                // The session's description replaces any cached one, even when the cached one
                // differs.
                TaskDescription = await session.GetTaskDescription( TaskId );

                if ( !_validatedTasks.Contains( TaskId ) )
                {
                    _validatedTasks.Add( TaskId );
                }
                // The id is recorded in the recently used service and in RecentTasks, then
                // RecentTasks is trimmed to the service's keys, as in SaveAsync.
                _recentlyUsedTasksService.AddItem( new RecentlyUsedItem( TaskId , TaskDescription , DateTime.Now ) );
                if ( !RecentTasks.Contains( TaskId ) )
                {
                    RecentTasks.Add( TaskId );
                }
                foreach ( var task in RecentTasks.ToList() )
                {
                    if ( !_recentlyUsedTasksService.Items.Any( i => i.Key.Equals( task ) ) )
                    {
                        RecentTasks.Remove( task );
                    }
                }
            }
            catch ( Exception exception )
            {
                // Pop removes the indicator before the error message is shown.
                _pleaseWaitService.Pop();
                await _messageService.ShowErrorAsync( exception.Flatten() , $"Find {TaskTrackingLabel}" );
            }
            finally
            {
                _pleaseWaitService.Hide();
            }
        }
    }
}
