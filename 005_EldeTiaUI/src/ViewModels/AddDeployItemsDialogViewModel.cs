/*
 * Runs the dialog where the user picks how to query version control for components and fills in
 * only the inputs that this choice needs. The constructor stores the services, copies the recent
 * task ids, creates the two commands and subscribes to its own PropertyChanged. InitializeAsync
 * then fills the option list for a TFS or Git session and sets a default option. Each change of
 * VersionOption hides validation and recomputes the visibility flags through SetVisibility. Search
 * turns validation on and closes with OK only when ValidateFields, which checks just the visible
 * inputs, reports no errors; Cancel closes at once, and the caller reads MessageResult and the
 * inputs afterwards.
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
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Git.Extensions;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.UI.Services.Interfaces;
using EldeTia.Foundation.TaskTracking;

// ReSharper disable InconsistentNaming
namespace EldeTia.UI.ViewModels
{
  sealed public class AddDeployItemsDialogViewModel : ViewModelBase
  {
    static readonly Catel.Logging.ILog Log = Catel.Logging.LogManager.GetLogger(typeof(AddDeployItemsDialogViewModel));

    /// <summary>
    /// Backs MessageResult and is set only by the two command handlers, each time just before the
    /// dialog closes; until then it holds the enum's default value.
    /// </summary>
    private MessageResult _result;

    /// <summary>
    /// Each public property below reads and writes through one of these registered entries. The
    /// registered names must match the property names, because OnPropertyChanged and
    /// RaisePropertyChanged refer to them by string.
    /// </summary>
    public static readonly Catel.Data.PropertyData VersionOptionValuesProperty = ModelBase.RegisterProperty("VersionOptionValues", typeof(List<VersionOption>));
    public static readonly Catel.Data.PropertyData VersionOptionProperty = ModelBase.RegisterProperty("VersionOption", typeof(VersionOption));
    public static readonly Catel.Data.PropertyData WorkItemProperty = ModelBase.RegisterProperty("WorkItem", typeof(string));
    public static readonly PropertyData IsWorkItemVisibleProperty = ModelBase.RegisterProperty("IsWorkItemVisible", typeof(bool));
    public static readonly Catel.Data.PropertyData LabelProperty = ModelBase.RegisterProperty("Label", typeof(string));
    public static readonly PropertyData IsLabelVisibleProperty = ModelBase.RegisterProperty("IsLabelVisible", typeof(bool));

    public static readonly PropertyData StartDateTimeProperty = ModelBase.RegisterProperty("StartDateTime", typeof(DateTime?));
    public static readonly PropertyData EndDateTimeProperty = ModelBase.RegisterProperty("EndDateTime", typeof(DateTime?));
    public static readonly PropertyData IsDateTimeVisibleProperty = ModelBase.RegisterProperty("IsDateTimeVisible", typeof(bool));
    public static readonly Catel.Data.PropertyData TagFromValueProperty = ModelBase.RegisterProperty("TagFromValue", typeof(string));
    public static readonly Catel.Data.PropertyData TagToValueProperty = ModelBase.RegisterProperty("TagToValue", typeof(string));
    public static readonly PropertyData IsTagVisibleProperty = ModelBase.RegisterProperty("IsTagVisible", typeof(bool));

    public static readonly Catel.Data.PropertyData CommitFromValueProperty = ModelBase.RegisterProperty("CommitFromValue", typeof(string));
    public static readonly Catel.Data.PropertyData CommitToValueProperty = ModelBase.RegisterProperty("CommitToValue", typeof(string));
    public static readonly PropertyData IsCommitVisibleProperty = ModelBase.RegisterProperty("IsCommitVisible", typeof(bool));

    public static readonly Catel.Data.PropertyData ChangeSetFromValueProperty = ModelBase.RegisterProperty("ChangeSetFromValue", typeof(string));
    public static readonly PropertyData IsTaskIdVisibleProperty = ModelBase.RegisterProperty("IsTaskIdVisible", typeof(bool));
    public static readonly PropertyData TaskIdProperty = ModelBase.RegisterProperty("TaskId", typeof(string));
    public static readonly Catel.Data.PropertyData ChangeSetToValueProperty = ModelBase.RegisterProperty("ChangeSetToValue", typeof(string));
    public static readonly PropertyData IsChangeSetVisibleProperty = ModelBase.RegisterProperty("IsChangeSetVisible", typeof(bool));
    public static readonly Catel.Data.PropertyData RecentWorkItemsProperty = ModelBase.RegisterProperty("RecentWorkItems", typeof(ObservableCollection<string>));
    public static readonly PropertyData IsBasketFilterVisibleProperty = ModelBase.RegisterProperty("IsBasketFilterVisible", typeof(bool));
    /// <summary>
    /// Only UseBasketFilter and Recursive get an explicit default of false; the other entries start
    /// at their type's default, which is null for strings and dates and false for flags.
    /// </summary>
    public static readonly Catel.Data.PropertyData UseBasketFilterProperty = ModelBase.RegisterProperty("UseBasketFilter", typeof(bool), false);
    public static readonly Catel.Data.PropertyData RecursiveProperty = ModelBase.RegisterProperty("Recursive", typeof(bool), false);

    private readonly IVersionControlSessionService _versionControlSessionService;

    private readonly ITaskTrackingSessionService _taskTrackingSessionService;

    private readonly IBasketService _basketService;

    /// <summary>
    /// The list of version options supported by the UI.
    /// </summary>
    public List<VersionOption> VersionOptionValues
    {
      // The initialize methods change this list in place, and a List raises no change notification
      // of its own, so each of them follows up with RaisePropertyChanged("VersionOptionValues").
      get { return GetValue<List<VersionOption>>(VersionOptionValuesProperty); }
      set { SetValue(VersionOptionValuesProperty, value); }
    }

    /// <summary>
    /// The selected way to query version control for items.
    /// </summary>
    public VersionOption VersionOption
    {
      get { return GetValue<VersionOption>(VersionOptionProperty); }
      set { SetValue(VersionOptionProperty, value); }
    }

    /// <summary>
    /// The dialog's action. (Ok or Cancel)
    /// </summary>
    public MessageResult MessageResult
    {
      // OK only after Search passed validation, Cancel after the cancel command; read it once the
      // view model is closed.
      get { return _result; }
    }

    /// <summary>
    /// Work item id input.
    /// </summary>
    public string WorkItem
    {
      get { return GetValue<string>(WorkItemProperty); }
      set { SetValue(WorkItemProperty, value); }
    }

    /// <summary>
    /// Is input for the work id visible in the dialog.
    /// </summary>
    public bool IsWorkItemVisible
    {
      get { return GetValue<bool>(IsWorkItemVisibleProperty); }
      set { SetValue(IsWorkItemVisibleProperty, value); }
    }

    /// <summary>
    /// Assigned only in the constructor, as a get-only auto property; it stays null when there is
    /// no current task tracking session or when that session's regex is blank or whitespace.
    /// </summary>
    public string TaskIdRegex { get; }

    /// <summary>
    /// Label input.
    /// </summary>
    public string Label
    {
      get { return GetValue<string>(LabelProperty); }
      set { SetValue(LabelProperty, value); }
    }

    /// <summary>
    /// Is input for the label visible in the dialog.
    /// </summary>
    public bool IsLabelVisible
    {
      get { return GetValue<bool>(IsLabelVisibleProperty); }
      set { SetValue(IsLabelVisibleProperty, value); }
    }

    /// <summary>
    /// start datetime range value.
    /// </summary>
    public DateTime? StartDateTime
    {
      get { return GetValue<DateTime?>(StartDateTimeProperty); }
      set { SetValue(StartDateTimeProperty, value); }
    }

    /// <summary>
    /// End datetime range value.
    /// </summary>
    public DateTime? EndDateTime
    {
      get { return GetValue<DateTime?>(EndDateTimeProperty); }
      set { SetValue(EndDateTimeProperty, value); }
    }

    /// <summary>
    /// Is input for the datetime range visible in the dialog.
    /// </summary>
    public bool IsDateTimeVisible
    {
      get { return GetValue<bool>(IsDateTimeVisibleProperty); }
      set { SetValue(IsDateTimeVisibleProperty, value); }
    }

    /// <summary>
    /// Tag from input.
    /// </summary>
    public string TagFromValue
    {
      get { return GetValue<string>(TagFromValueProperty); }
      set { SetValue(TagFromValueProperty, value); }
    }

    /// <summary>
    /// tag input.
    /// </summary>
    public string TagToValue
    {
      get { return GetValue<string>(TagToValueProperty); }
      set { SetValue(TagToValueProperty, value); }
    }

    /// <summary>
    /// Is input for the tag visible in the dialog.
    /// </summary>
    public bool IsTagVisible
    {
      get { return GetValue<bool>(IsTagVisibleProperty); }
      set { SetValue(IsTagVisibleProperty, value); }
    }

    /// <summary>
    /// Commit input.
    /// </summary>
    public string CommitFromValue
    {
      get { return GetValue<string>(CommitFromValueProperty); }
      set { SetValue(CommitFromValueProperty, value); }
    }

    /// <summary>
    /// Commit input.
    /// </summary>
    public string CommitToValue
    {
      get { return GetValue<string>(CommitToValueProperty); }
      set { SetValue(CommitToValueProperty, value); }
    }

    /// <summary>
    /// Is input for the commit label/text input visible in the dialog.
    /// </summary>
    public bool IsCommitVisible
    {
      get { return GetValue<bool>(IsCommitVisibleProperty); }
      set { SetValue(IsCommitVisibleProperty, value); }
    }


    /// <summary>
    /// changeset from input.
    /// </summary>
    public string ChangeSetFromValue
    {
      get { return GetValue<string>(ChangeSetFromValueProperty); }
      set { SetValue(ChangeSetFromValueProperty, value); }
    }

    /// <summary>
    /// Is input for the task id visible in the dialog.
    /// </summary>
    public bool IsTaskIdVisible
    {
      get { return GetValue<bool>(IsTaskIdVisibleProperty); }
      set { SetValue(IsTaskIdVisibleProperty, value); }
    }
    /// <summary>
    /// TaskId input.
    /// </summary>
    public string TaskId
    {
      get { return GetValue<string>(TaskIdProperty); }
      set { SetValue(TaskIdProperty, value); }
    }

    /// <summary>
    /// Recently used task ids for quick access.
    /// </summary>
    public ObservableCollection<string> RecentWorkItems
    {
      // Filled once in the constructor from the keys of the recently used tasks service, so later
      // changes to that service don't show up here.
      get { return GetValue<ObservableCollection<string>>(RecentWorkItemsProperty); }
      set { SetValue(RecentWorkItemsProperty, value); }
    }

    /// <summary>
    /// changeset to input.
    /// </summary>
    public string ChangeSetToValue
    {
      get { return GetValue<string>(ChangeSetToValueProperty); }
      set { SetValue(ChangeSetToValueProperty, value); }
    }

    /// <summary>
    /// Is input for the changeset from/to label/text input visible in the dialog.
    /// </summary>
    public bool IsChangeSetVisible
    {
      get { return GetValue<bool>(IsChangeSetVisibleProperty); }
      set { SetValue(IsChangeSetVisibleProperty, value); }
    }

    /// <summary>
    /// SetVisibility sets this to true when the basket holds at least one entry, but always sets it
    /// to false for the All option.
    /// </summary>
    public bool IsBasketFilterVisible
    {
      get { return GetValue<bool>(IsBasketFilterVisibleProperty); }
      set { SetValue(IsBasketFilterVisibleProperty, value); }
    }

    public bool UseBasketFilter
    {
      get { return GetValue<bool>(UseBasketFilterProperty); }
      set { SetValue(UseBasketFilterProperty, value); }
    }

    public bool Recursive
    {
      get { return GetValue<bool>(RecursiveProperty); }
      set { SetValue(RecursiveProperty, value); }
    }

    public Command SearchCommand { get; set; }
    public Command CancelCommand { get; set; }

    public AddDeployItemsDialogViewModel(IVersionControlSessionService versionControlSessionService,
                                         IRecentlyUsedTasksService recentlyUsedTasksService,
                                         IBasketService basketService,
                                         ITaskTrackingSessionService taskTrackingSessionService)
    {
      // With HideValidationResults true, ValidateFields returns an empty result, so nothing is
      // flagged until the user presses Search.
      HideValidationResults = true;
      ValidateModelsOnInitialization = false;
      Argument.IsNotNull("versionControlSessionService", versionControlSessionService);
      Argument.IsNotNull("recentlyUsedTasksService", recentlyUsedTasksService);
      Argument.IsNotNull("basketService", basketService);
      Argument.IsNotNull("taskTrackingSessionService", taskTrackingSessionService);
      _versionControlSessionService = versionControlSessionService;
      _taskTrackingSessionService = taskTrackingSessionService;
      _basketService = basketService;

      // The null-conditional covers a missing session model; a blank regex is treated the same as
      // no session and leaves TaskIdRegex null.
      if(_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null && !string.IsNullOrWhiteSpace(_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx))
      {
        TaskIdRegex = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx;
      }

      RecentWorkItems = new ObservableCollection<string>();
      // Only each entry's Key is copied, as a snapshot of the service's current items.
      foreach(var taskId in recentlyUsedTasksService.Items)
      {
        RecentWorkItems.Add(taskId.Key);
      }

      // Created empty here so InitializeTfs and InitializeGit can Clear and Add without a null
      // check; it stays empty when there is no version control session or its system is neither
      // TFS nor Git.
      VersionOptionValues = new List<VersionOption>();

      Title = "Add Components";

      CancelCommand = new Command(OnCancelExecuteAsync);
      SearchCommand = new Command(OnSearchExecuteAsync);

      // The handler is removed again in both close paths, so no visibility or validation work runs
      // on a view model that is closing.
      PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
    }

    private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
    {
      // Matches the property by string, so renaming VersionOption without updating this literal
      // would stop the inputs from switching. Hiding validation again clears errors from the
      // previous option, so a fresh choice starts clean until the next Search.
      if (propertyChangedEventArgs.PropertyName.Equals("VersionOption"))
      {
        HideValidationResults = true;
        SetVisibility();
      }
    }

    /// <summary>
    /// The base initialization runs first, so the option list is filled and a default option is
    /// chosen only after Catel has set up the view model.
    /// </summary>
    protected override async Task InitializeAsync()
    {
      //call base first.
      await base.InitializeAsync();

      // With no current session, no branch runs, so the option list stays empty and no option is
      // selected here.
      var versionControlSession = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
      if (versionControlSession != null)
      {
        // TFS is tested before the Git check, so a session only reaches InitializeGit when its
        // system is not TFS.
        if (versionControlSession.VersionControlSystem.Equals(VersionControlSystem.Tfs))
        {
          InitializeTfs();
        }
        else if (versionControlSession.VersionControlSystem.IsGitRepository())//git or github
        {
          InitializeGit();
        }
      }
    }

    /// <summary>
    /// All input flags are reset first and then at most one is turned back on, so only one group of
    /// inputs is visible at a time. For example, with Commit selected and two basket entries, only
    /// IsCommitVisible and IsBasketFilterVisible end up true; with All selected, every flag is
    /// false.
    /// </summary>
    private void SetVisibility()
    {
      IsDateTimeVisible = false;
      IsLabelVisible = false;
      IsCommitVisible = false;
      IsWorkItemVisible = false;
      IsChangeSetVisible = false;
      IsTaskIdVisible = false;
      IsTagVisible = false;
      // This is worked out from the basket count before the switch, so the All case below can
      // still override it.
      IsBasketFilterVisible = _basketService.BasketModel.BasketCollection.Count > 0;

      switch (VersionOption)
      {
        case VersionOption.WorkItem:
          IsWorkItemVisible = true;
          break;
        case VersionOption.TaskId:
          IsTaskIdVisible = true;
          break;
        case VersionOption.Date:
          IsDateTimeVisible = true;
          break;
        case VersionOption.Label:
          IsLabelVisible = true;
          break;
        case VersionOption.Changeset:
          IsChangeSetVisible = true;
          break;
        case VersionOption.Commit:
          IsCommitVisible = true;
          break;
        case VersionOption.All:
          IsBasketFilterVisible = false;
          break;

      }
    }

    /// <summary>
    /// Command takes a plain action, hence async void. The result is set before closing so that it
    /// is already in place when the caller resumes.
    /// </summary>
    private async void OnCancelExecuteAsync()
    {
      _result = MessageResult.Cancel;
      PropertyChanged -= OnPropertyChanged;
      await CloseViewModelAsync(true);
    }

    /// <summary>
    /// Validation must be switched on before Validate(true) forces a pass; otherwise ValidateFields
    /// would return early and any input would pass. While errors remain, the dialog stays open with
    /// them shown, and the handler stays subscribed, so changing the option hides them again.
    /// </summary>
    private async void OnSearchExecuteAsync()
    {
      HideValidationResults = false;
      Validate(true);

      if (!HasErrors)
      {
        // Unsubscribing before the close stops SetVisibility from running on a closing view model.
        PropertyChanged -= OnPropertyChanged;

        _result = MessageResult.OK;
        await CloseViewModelAsync(true);
      }
    }

    /// <summary>
    /// Offers the TFS options in display order: Changeset, Date, Label, WorkItem, All. Setting
    /// VersionOption to WorkItem afterwards selects the default and, through the property-change
    /// handler, shows only the work item input.
    /// </summary>
    private void InitializeTfs()
    {
      VersionOptionValues.Clear();
      VersionOptionValues.Add(VersionOption.Changeset);
      VersionOptionValues.Add(VersionOption.Date);
      VersionOptionValues.Add(VersionOption.Label);
      VersionOptionValues.Add(VersionOption.WorkItem);
      VersionOptionValues.Add(VersionOption.All);

      // Needed because the list instance is unchanged, so the binding would otherwise not see the
      // new entries.
      RaisePropertyChanged("VersionOptionValues");

      VersionOption = VersionOption.WorkItem;
    }

    /// <summary>
    /// Offers All, Commit and Date for Git. TaskId is added and made the default only when the
    /// current task tracking session can associate commits; otherwise the dialog opens on All.
    /// </summary>
    private void InitializeGit()
    {
      var session = _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession;
      VersionOptionValues.Clear();
      VersionOptionValues.Add(VersionOption.All);
      VersionOptionValues.Add(VersionOption.Commit);
      VersionOptionValues.Add(VersionOption.Date);

      if (session != null && session.CanAssociateCommit)
      {
        VersionOptionValues.Add(VersionOption.TaskId);
        VersionOption = VersionOption.TaskId;
      }
      else
        VersionOption = VersionOption.All;

      RaisePropertyChanged("VersionOptionValues");
    }

    /// <summary>
    /// Errors are rebuilt from scratch on each pass, and only the inputs of the visible group are
    /// checked, so values left over in hidden fields never block Search.
    /// </summary>
    protected override void ValidateFields(System.Collections.Generic.List<IFieldValidationResult> validationResults)
    {
      validationResults.Clear();
      if (HideValidationResults)
      {
        return;
      }

      if (IsWorkItemVisible)
      {
        if (string.IsNullOrWhiteSpace(WorkItem))
        {
          validationResults.Add(FieldValidationResult.CreateError(WorkItemProperty, "Work Item is required"));
        }
        else
        {
          try
          {
            // Convert.ToInt64 throws on text that is not a number or lies outside the range of
            // long, and the exception message becomes the field error. The accepted range is 1 to
            // Int32.MaxValue. For example, "0" gives the negative error, "3000000000" gives the
            // too-large error, and "abc" gives the conversion message.
            var id = Convert.ToInt64(WorkItem);
            if (id < 1)
            {
              validationResults.Add(FieldValidationResult.CreateError(WorkItemProperty, "Work Item cannot be negative"));
            }

            if (id > Int32.MaxValue)
            {
              validationResults.Add(FieldValidationResult.CreateError(WorkItemProperty, "Work Item value too large"));
            }
          }
          catch (Exception ex)
          {
            validationResults.Add(FieldValidationResult.CreateError(WorkItemProperty, ex.Message));
          }
        }
      }

      if (IsChangeSetVisible)
      {
        // The from changeset is required and must lie in the same 1 to Int32.MaxValue range as a
        // work item.
        if (string.IsNullOrWhiteSpace(ChangeSetFromValue))
        {
          validationResults.Add(FieldValidationResult.CreateError(ChangeSetFromValueProperty, "From ChangeSet is required"));
        }
        else
        {
          try
          {
            var changesetFrom = Convert.ToInt64(ChangeSetFromValue);
            if (changesetFrom < 1)
            {
              validationResults.Add(FieldValidationResult.CreateError(ChangeSetFromValueProperty, "ChangeSet cannot be negative"));
            }

            if (changesetFrom > Int32.MaxValue)
            {
              validationResults.Add(FieldValidationResult.CreateError(ChangeSetFromValueProperty, "ChangeSet value too large"));
            }
          }
          catch (Exception ex)
          {
            validationResults.Add(FieldValidationResult.CreateError(ChangeSetFromValueProperty, ex.Message));
          }

          try
          {
            // The to changeset is optional and is checked only when it is not blank. It has its
            // own try block, so it is validated even when the from value failed to parse, and no
            // check is made that it is at least as large as the from value.
            if (!string.IsNullOrWhiteSpace(ChangeSetToValue))
            {
              var changesetTo = Convert.ToInt64(ChangeSetToValue);
              if (changesetTo < 1)
              {
                validationResults.Add(FieldValidationResult.CreateError(ChangeSetToValueProperty, "ChangeSet cannot be negative"));
              }

              if (changesetTo > Int32.MaxValue)
              {
                validationResults.Add(FieldValidationResult.CreateError(ChangeSetToValueProperty, "ChangeSet value too large"));
              }
            }
          }
          catch (Exception ex)
          {
            validationResults.Add(FieldValidationResult.CreateError(ChangeSetToValueProperty, ex.Message));
          }
        }
      }

      if (IsCommitVisible)
      {
        if (string.IsNullOrWhiteSpace(CommitFromValue))
        {
          validationResults.Add(FieldValidationResult.CreateError(CommitFromValueProperty, "From Commit is required"));
        }
        else
        {
          try
          {
            // Only the trimmed length is tested: " abc " trims to three characters and is
            // rejected, while "abcd" passes. The text is not checked to be a hash.
            if (CommitFromValue.Trim().Length < 4)
            {
              validationResults.Add(FieldValidationResult.CreateError(CommitFromValueProperty, "Commit hash must be longer than 4 characters"));
            }
          }
          catch (Exception ex)
          {
            validationResults.Add(FieldValidationResult.CreateError(CommitFromValueProperty, ex.Message));
          }

          try
          {
            // The to commit is optional and gets the same minimum length check only when it is not
            // blank.
            if (!string.IsNullOrWhiteSpace(CommitToValue))
            {
              if (CommitToValue.Trim().Length < 4)
              {
                validationResults.Add(FieldValidationResult.CreateError(CommitToValueProperty, "Commit hash must be longer than 4 characters"));
              }
            }
          }
          catch (Exception ex)
          {
            validationResults.Add(FieldValidationResult.CreateError(CommitFromValueProperty, ex.Message));
          }
        }
      }

      // Only the from tag is required; the to tag is never checked.
      if (IsTagVisible && string.IsNullOrWhiteSpace(TagFromValue))
      {
        validationResults.Add(FieldValidationResult.CreateError(CommitFromValueProperty, "From Tag is required"));
      }

      // A label counts as missing when it is null, empty or whitespace only.
      if (IsLabelVisible && string.IsNullOrWhiteSpace(Label))
      {
        validationResults.Add(FieldValidationResult.CreateError(LabelProperty, "Label is required"));
      }

      if (IsDateTimeVisible)
      {
        // A date counts as missing when it is null or equals DateTime.MinValue. Start and end are
        // checked on their own, so no error is raised when the end comes before the start.
        if (StartDateTime == null || StartDateTime.Equals(DateTime.MinValue))
        {
          validationResults.Add(FieldValidationResult.CreateError(StartDateTimeProperty, "From date is required"));
        }

        if (EndDateTime == null || EndDateTime.Equals(DateTime.MinValue))
        {
          validationResults.Add(FieldValidationResult.CreateError(EndDateTimeProperty, "To date is required"));
        }
      }
    }
  }
}
