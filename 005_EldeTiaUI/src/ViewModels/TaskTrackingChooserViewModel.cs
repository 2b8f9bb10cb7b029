/*
 * Drives a dialog in which the user picks a task id from the current task tracking session. The
 * constructor reads the session's regex, search flag and label, and fills RecentTasks from the
 * recently used service. Setting TaskId upper-cases it and copies a stored description from a
 * matching recent item. SelectCommand calls FindTask when no description is known, then validates:
 * only an id that FindTask looked up or that is already in RecentTasks passes. On success it
 * records Yes and saves, and SaveAsync writes the id back to the recent list; Cancel records
 * Cancel and closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Catel;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Foundation.TaskTracking;
using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Models;

namespace EldeTia.UI.ViewModels;

/// <summary>
/// TaskTrackingChooser view model.
/// </summary>
public sealed class TaskTrackingChooserViewModel : ViewModelBase
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(TaskTrackingChooserViewModel));
    
    private readonly ITaskTrackingSessionService _taskTrackingSessionService;
    private readonly IMessageService _messageService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;
    private readonly IPleaseWaitService _pleaseWaitService;

    /// <summary>
    /// Holds the outcome read through MessageResult; it keeps its default value until Select
    /// succeeds (Yes) or Cancel runs (Cancel).
    /// </summary>
    private MessageResult _result;

    public string? TaskIdRegex { get; }


    public TaskTrackingChooserViewModel(ITaskTrackingSessionService taskTrackingSessionService, IMessageService messageService, IPleaseWaitService pleaseWaitService,
        IRecentlyUsedTasksService recentlyUsedTasksService, IWorkspaceService workspaceService)
    {
            
        Argument.IsNotNull(() => taskTrackingSessionService);
        Argument.IsNotNull(() => messageService);
        Argument.IsNotNull(() => pleaseWaitService);
        Argument.IsNotNull(() => recentlyUsedTasksService);
        Argument.IsNotNull(() => workspaceService);

        _taskTrackingSessionService = taskTrackingSessionService;
        _messageService = messageService;
        _pleaseWaitService = pleaseWaitService;
        _recentlyUsedTasksService = recentlyUsedTasksService;
        _workspaceService = workspaceService;
        

        // TaskIdRegex stays null when there is no current session or the session's regex is blank.
        if (_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null)
            if (!string.IsNullOrWhiteSpace(_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx))
            {
                TaskIdRegex = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx;
            }

        SelectCommand = new TaskCommand(SelectAsync, CanSelect);
        CancelCommand = new Command(OnCancelExecuteAsync);
            
        RecentTasks = new ObservableCollection<string>();

        // RecentTasks holds only the keys of the recently used items; descriptions are looked up
        // again from the service whenever TaskId changes.
        foreach (var recentItems in _recentlyUsedTasksService.Items)
        {
            RecentTasks.Add(recentItems.Key);
        }

        FindTaskCommand = new TaskCommand(FindTask);

        if (_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null)
        {
            CanSearchTasks = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.CanSearchTasks;
            TaskTrackingLabel =
                _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskTrackingLabel;
        }

        // Falls back to "Task Id" when there is no session or its label is blank, so the title and
        // validation messages always have a label, for example "Select Task Id".
        if (string.IsNullOrWhiteSpace(TaskTrackingLabel))
        {
            TaskTrackingLabel = "Task Id";
        }

        Title = $"Select {TaskTrackingLabel}";
    }

    /// <summary>
    /// Task Id requested by the user
    /// </summary>
    public static readonly PropertyData TaskIdProperty = RegisterProperty(nameof(TaskId), typeof(string));
    public static readonly PropertyData TaskDescriptionProperty = RegisterProperty(nameof(TaskDescription), typeof(string));
    public static readonly PropertyData RecentTasksProperty = RegisterProperty(nameof(RecentTasks), typeof(ObservableCollection<string>));

    public string TaskTrackingLabel { get; }

    public string TaskId
    {
        get { return GetValue<string>(TaskIdProperty); }
        set
        {
            // Ids are stored upper-cased, so "abc-1" becomes "ABC-1"; the recent lookup below
            // compares keys with case-sensitive string Equals against this upper-cased value.
            value = value?.ToUpperInvariant();
            SetValue(TaskIdProperty, value);
            // A null or empty id leaves TaskDescription untouched; any other id clears it unless a
            // recent item with exactly that key has a non-null description.
            if (!string.IsNullOrEmpty(TaskId))
            {
                var recentItem = _recentlyUsedTasksService.Items.FirstOrDefault(i => i.Key.Equals(value));

                if (recentItem != null && recentItem.Value != null)
                {
                    TaskDescription = recentItem.Value;
                    return;
                }

                TaskDescription = string.Empty;
            }
        }
    }

    public string TaskDescription
    {
        get => GetValue<string>(TaskDescriptionProperty); 
        set => SetValue(TaskDescriptionProperty, value);
    }

    public bool CanSearchTasks { get; }

    public ObservableCollection<string> RecentTasks
    {
        get{ return GetValue<ObservableCollection<string>>(RecentTasksProperty);}
        set { SetValue(RecentTasksProperty, value);}
    }

    /// <summary>
    /// Ids whose description lookup in FindTask completed without throwing; ValidateFields accepts
    /// these as well as anything in RecentTasks, and the list only grows while the dialog lives.
    /// </summary>
    private readonly List<string> _validatedTasks = new();

    public MessageResult MessageResult => _result;

    public ICatelCommand FindTaskCommand { get; }
    public ICatelCommand CancelCommand { get; }
    public ICatelCommand SelectCommand { get; }

    protected override async Task InitializeAsync()
    {
        await base.InitializeAsync();
    }

    /// <summary>
    /// Method to check whether the SelectCommand can be executed.
    /// <para />
    /// This is a default command auto-generated by Catel
    /// </summary>
    /// <returns><c>true</c> if the command can be executed; otherwise <c>false</c></returns>
    private bool CanSelect()
    {
        return !string.IsNullOrWhiteSpace(TaskId);
    }

    /// <summary>
    /// Method to invoke when the SelectCommand command is executed.
    /// </summary>
    private async Task SelectAsync()
    {
        // Looks the task up only when no description is known, so an id chosen from the recent
        // list with a stored description skips the remote call.
        if (!string.IsNullOrWhiteSpace(TaskId) && string.IsNullOrWhiteSpace(TaskDescription))
        {
            await FindTask();
        }
        // Validate(true) forces a fresh pass, so HasErrors reflects ValidateFields; an id whose
        // lookup threw and that is not in RecentTasks keeps the dialog open.
        Validate(true);
        if (HasErrors)
        {
            return;
        }
        // Set before saving, so MessageResult already reads Yes while SaveAsync runs.
        _result = MessageResult.Yes;
        await this.SaveAndCloseViewModelAsync();
    }

    /// <summary>
    /// Method to invoke when the CancelCommand command is executed.
    /// </summary>
    private async void OnCancelExecuteAsync()
    {
        // Cancel closes without going through SaveAsync, so nothing is written to the recent list;
        // callers tell the two outcomes apart through MessageResult.
        _result = MessageResult.Cancel;
        await CloseViewModelAsync(true);
    }

    protected override async Task OnClosedAsync(bool? result)
    {
        await base.OnClosedAsync(result);
    }

    protected override async Task<bool> SaveAsync()
    {
        // The recent list is updated only when both a session and a current workspace view model
        // exist; otherwise saving still goes ahead.
        var sessionModel = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession;
        var workspaceViewModel = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
        if (sessionModel != null && workspaceViewModel != null)
        {

            try
            {

                // A null description is stored as empty so the recent item always carries a
                // string.
                if (TaskDescription == null)
                {
                    TaskDescription = string.Empty;
                }

                _recentlyUsedTasksService.AddItem(new RecentlyUsedItem(TaskId, TaskDescription, System.DateTime.Now));
                if (!RecentTasks.Contains(TaskId))
                {
                    RecentTasks.Add(TaskId);
                }

                // Iterates a copy because items are removed from RecentTasks inside the loop; any
                // id the service no longer lists after AddItem is dropped, so the dropdown matches
                // the service.
                foreach (var recentItem in RecentTasks.ToList())
                {
                    if (!_recentlyUsedTasksService.Items.Any(i => i.Key.Equals(recentItem)))
                    {
                        RecentTasks.Remove(recentItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a failure here does not stop the
                // save below.
                Log.Warning(ex, $"Failed to update recently used {TaskTrackingLabel}s.");
                // Buried exception.  Don't mask original work to save
                // the user from having to redo it.
            }
        }

        // Always returns true, so the dialog closes even when updating the recent list failed.
        await base.SaveAsync();
        return true;
    }

    /// <summary>
    /// Method to invoke when validating fields and/or business rules.
    /// </summary>
    /// <param name="validationResults">The validation result list where the <see cref="T:Catel.Data.IFieldValidationResult" />
    /// or <see cref="T:Catel.Data.IBusinessRuleValidationResult" /> can be added to (when validating custom fields or
    /// business rules).</param>
    protected override void ValidateFields(List<IFieldValidationResult> validationResults)
    {
        // While HideValidationResults is set, no errors are added, so HasErrors in SelectAsync is
        // not raised by these checks.
        if (HideValidationResults)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(TaskId))
        {
            validationResults.Add(FieldValidationResult.CreateError(TaskIdProperty, $"{TaskTrackingLabel} is required"));
            return;
        }

        // An id passes only if FindTask looked it up in this dialog or it is already in
        // RecentTasks; for example, "ABC-1" found in neither yields "Invalid Task Id" with the
        // default label.
        if (!_validatedTasks.Contains(TaskId) && !RecentTasks.Contains(TaskId))
        {
            validationResults.Add(FieldValidationResult.CreateError(TaskIdProperty, $"Invalid {TaskTrackingLabel}"));
        }
    }

    private async Task FindTask()
    {
        if (string.IsNullOrWhiteSpace(TaskId))
        {
            return;
        }

        try
        {
            // Shows the busy indicator with empty status text for the duration of the lookup.
            _pleaseWaitService.Push("");

            var taskTrackingSession = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession;
            if (taskTrackingSession == null)
            {
                // This return still runs the finally block, so Hide is called even without a
                // session.
                return;
            }

            // If this throws, the id is neither added to _validatedTasks nor recorded as recent,
            // and the error is shown instead.
            TaskDescription = await taskTrackingSession.GetTaskDescription(TaskId);

            if (!_validatedTasks.Contains(TaskId))
            {
                _validatedTasks.Add(TaskId);
            }

            _recentlyUsedTasksService.AddItem(new RecentlyUsedItem(TaskId, TaskDescription, System.DateTime.Now));
            if (!RecentTasks.Contains(TaskId))
            {
                RecentTasks.Add(TaskId);
            }

            foreach (var recentItem in RecentTasks.ToList())
            {
                if (!_recentlyUsedTasksService.Items.Any(i => i.Key.Equals(recentItem)))
                {
                    RecentTasks.Remove(recentItem);
                }
            }
                
        }
        catch (Exception exception)
        {
            // The busy indicator is popped before the error message is shown; the finally block
            // still calls Hide afterwards.
            _pleaseWaitService.Pop();
            await _messageService.ShowErrorAsync(exception.Flatten(), $"Find {TaskTrackingLabel}");
        }
        finally
        {
            _pleaseWaitService.Hide();
        }
    }
}
