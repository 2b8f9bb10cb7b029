/*
 * Backs a dialog that creates or edits a source-control repository entry in the current Rally
 * session and keeps the list of Rally projects linked to it. The constructor resolves the session
 * and sets the title, and InitializeAsync then fills ProjectCollection with the projects already
 * linked to an existing repository. The user looks up a project by ProjectId, which sets
 * FoundRallyProject, then adds it to the collection or removes the selected one. SaveAsync sends
 * the entry and the whole collection to the session's create or update call and reports any errors
 * through the message service. The _projectsLoadFailed flag is the state shared between loading
 * and saving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Catel.Collections;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using Catel.Windows.Threading;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Rally.Models;
using EldeTia.Wpf.Core.Helpers;
using Rally.RestApi.Json;

namespace EldeTia.Rally.ViewModels
{
    /// <summary>
    /// The four registered properties are read and written through Catel's GetValue and SetValue,
    /// so bindings get change notifications. The command can-execute methods read ProjectId,
    /// FoundRallyProject and SelectedRallyProject.
    /// </summary>
    public sealed class RallyScmEditViewModel : ViewModelBase
    {
        /// <summary>
        /// LoadScmRepositoryProjects is the only code here that writes to this logger.
        /// </summary>
        private static ILog _logger = LogManager.GetCurrentClassLogger();

        private readonly RallyTaskTrackingSession  _rallyTaskTrackingSession;
        private readonly IPleaseWaitService  _pleaseWaitService;
        private readonly IMessageService  _messageService;
        /// <summary>
        /// Set only when loading the projects throws, and never cleared afterwards. SaveAsync reads
        /// it only when updating an existing repository.
        /// </summary>
        private bool  _projectsLoadFailed;

        public static readonly PropertyData ProjectIdProperty = RegisterProperty(nameof(ProjectId), typeof(string));
        public static readonly PropertyData FoundRallyProjectProperty = RegisterProperty(nameof(FoundRallyProject), typeof(RallyProject));
        public static readonly PropertyData SelectedRallyProjectProperty = RegisterProperty(nameof(SelectedRallyProject), typeof(RallyProject));
        public static readonly PropertyData ProjectCollectionProperty = RegisterProperty(nameof(ProjectCollection), typeof(FastObservableCollection<RallyProject>));

        public ScmRepositoryEntry  ScmRepositoryEntry { get; private set; }

        public ICatelCommand FindProjectCommand { get; }
        public ICatelCommand AddProjectCommand { get; }
        public ICatelCommand RemoveProjectCommand { get; }

        public string  ProjectId
        {
            get => GetValue<string>(ProjectIdProperty);
            set => SetValue(ProjectIdProperty, value);
        }

        public RallyProject  FoundRallyProject
        {
            get => GetValue<RallyProject>(FoundRallyProjectProperty);
            set => SetValue(FoundRallyProjectProperty, value);
        }

        public RallyProject  SelectedRallyProject
        {
            get => GetValue<RallyProject>(SelectedRallyProjectProperty);
            set => SetValue(SelectedRallyProjectProperty, value);
        }

        public FastObservableCollection<RallyProject>  ProjectCollection
        {
            get => GetValue<FastObservableCollection<RallyProject>>(ProjectCollectionProperty);
            set => SetValue(ProjectCollectionProperty, value);
        }

        /// <summary>
        /// Defaults to true, and only the constructor that takes no entry sets it to false. The
        /// title and the create-or-update choice in SaveAsync do not use this flag; they test
        /// Reference instead.
        /// </summary>
        public bool  IsExistingRepository { get; } = true;

        // Dependency injection
        public RallyScmEditViewModel(ScmRepositoryEntry scmRepositoryEntry, ITaskTrackingSessionService taskTrackingSessionSessionService, IPleaseWaitService pleaseWaitService, IMessageService messageService)
        {
            // The entry is not checked here because a null entry is replaced below.
            Argument.IsNotNull(() => taskTrackingSessionSessionService);
            Argument.IsNotNull(() => pleaseWaitService);
            Argument.IsNotNull(() => messageService);
            
            ScmRepositoryEntry = scmRepositoryEntry;

            if (scmRepositoryEntry == null)
            {
                // With this replacement, the rest of the class can read ScmRepositoryEntry without
                // null checks.
                ScmRepositoryEntry = new ScmRepositoryEntry(null);
            }

            _pleaseWaitService = pleaseWaitService;
            _messageService = messageService;

            // Finding a project is asynchronous, so it uses a TaskCommand. Adding and removing
            // only change the local collection, so they use plain commands.
            FindProjectCommand = new TaskCommand(FindProjectExecuteAsync, FindProjectCanExecute);
            AddProjectCommand = new Command(AddProject, AddProjectCanExecute);
            RemoveProjectCommand = new Command(RemoveProject, RemoveProjectCanExecute);

            // Stays null when there is no current session or it is not a Rally session.
            // FindProjectCanExecute, LoadScmRepositoryProjects and SaveAsync check for that.
            _rallyTaskTrackingSession = taskTrackingSessionSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession as RallyTaskTrackingSession;

            // Created empty here so that InitializeAsync and the add and remove commands always
            // have a collection to work on.
            ProjectCollection = new FastObservableCollection<RallyProject>();

            // This is the same test SaveAsync uses: a null Reference means the repository will be
            // created, and any other value means it will be updated.
            if (ScmRepositoryEntry.Reference == null)
            {
                Title = "Create Repository";
            }
            else
            {
                Title = "Edit Repository";
            }
        }

        public RallyScmEditViewModel(ITaskTrackingSessionService taskTrackingSessionSessionService, IPleaseWaitService pleaseWaitService, IMessageService messageService) : this(null, taskTrackingSessionSessionService, pleaseWaitService, messageService)
        {
            // This runs after the chained constructor has finished. A get-only auto property can
            // still be assigned here because this is a constructor.
            IsExistingRepository = false;
        }

        protected override async Task InitializeAsync()
        {
            // Runs before base initialization, so the linked projects are already in the
            // collection when that step continues.
            LoadScmRepositoryProjects();

            await base.InitializeAsync();
        }

        private void LoadScmRepositoryProjects()
        {
            // For a new repository, or when there is no Rally session, nothing is loaded and the
            // collection stays empty.
            if (ScmRepositoryEntry.Reference != null && _rallyTaskTrackingSession != null)
            {
                var projects = _rallyTaskTrackingSession.GetScmProjectsForRepository(ScmRepositoryEntry.Reference);

                // A null result leaves the collection empty without setting _projectsLoadFailed,
                // so saving stays allowed in that case.
                if (projects != null)
                {
                    try
                    {
                        // Only DynamicJsonObject items become projects and other items are
                        // skipped. Any exception, such as a missing "Results" key, is logged and
                        // stops the load, so items added before the failure stay in the list and
                        // SaveAsync refuses to update the repository with that partial list.
                        foreach (var item in projects["Results"])
                        {
                            if (item is DynamicJsonObject djo)
                            {
                                RallyProject rp = new RallyProject(djo);

                                // Duplicates are judged by RallyProject's own equality, so two
                                // equal entries in Results produce one item.
                                if (!ProjectCollection.Contains(rp))
                                {
                                    ProjectCollection.Add(rp);
                                }
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        _logger.Error(error, "RallyScmEditViewModel::LoadScmRepositoryProjects");
                        _projectsLoadFailed = true;
                    }
                }
            }
        }

        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            // While validation results are hidden, no errors are reported at all.
            if (HideValidationResults)
            {
                return;
            }

            // Each of the four text fields is required, and a value made only of whitespace counts
            // as missing. Each error is attached to the matching property of the entry, so the
            // view can mark that field.
            if (string.IsNullOrWhiteSpace(ScmRepositoryEntry.ScmName))
            {
                validationResults.Add(FieldValidationResult.CreateError(ScmRepositoryEntry.ScmNameProperty, "Repository Name is required"));
            }

            if (string.IsNullOrWhiteSpace(ScmRepositoryEntry.ScmDescription))
            {
                validationResults.Add(FieldValidationResult.CreateError(ScmRepositoryEntry.ScmDescriptionProperty, "Repository Description is required"));
            }

            if (string.IsNullOrWhiteSpace(ScmRepositoryEntry.ScmType))
            {
                validationResults.Add(FieldValidationResult.CreateError(ScmRepositoryEntry.ScmTypeProperty, "Repository Type is required"));
            }

            if (string.IsNullOrWhiteSpace(ScmRepositoryEntry.ScmUri))
            {
                validationResults.Add(FieldValidationResult.CreateError(ScmRepositoryEntry.ScmUriProperty, "Repository URI is required"));
            }
        }

        private async Task FindProjectExecuteAsync()
        {
            // Clearing first disables AddProjectCommand during the lookup. If the lookup throws,
            // the value stays null.
            FoundRallyProject = null;

            await TaskHelper.RunAndWaitAsync(() =>
                                             {
                                                 try
                                                 {
                                                     // The busy indicator is pushed with an empty status
                                                     // and popped only when the lookup succeeds. The
                                                     // finally block hides it either way, and an
                                                     // exception still reaches the caller.
                                                     _pleaseWaitService.Push("");

                                                     // The session is not null here as long as the
                                                     // command is only run when FindProjectCanExecute
                                                     // returns true.
                                                     FoundRallyProject =  _rallyTaskTrackingSession.GetRallyProject(ProjectId);

                                                     _pleaseWaitService.Pop();
                                                 }
                                                 finally
                                                 {
                                                     _pleaseWaitService.Hide();
                                                 }
                                             });
        }

        private bool FindProjectCanExecute()
        {
            // For example, a ProjectId of "  " returns false, as does any ProjectId when the
            // current session is not a Rally session.
            return (!string.IsNullOrWhiteSpace(ProjectId)) && (_rallyTaskTrackingSession != null);
        }

        private void AddProject()
        {
            // This repeats AddProjectCanExecute, so running the action directly still cannot add
            // null or a project that is already listed.
            if ((FoundRallyProject != null) && !ProjectCollection.Contains(FoundRallyProject))
            {
                ProjectCollection.Add(FoundRallyProject);
            }
        }

        private bool RemoveProjectCanExecute()
        {
            return SelectedRallyProject != null;
        }

        private void RemoveProject()
        {
            // This repeats RemoveProjectCanExecute and also checks membership, so removing a
            // project that is no longer in the list does nothing.
            if ((SelectedRallyProject != null) && ProjectCollection.Contains(SelectedRallyProject))
            {
                ProjectCollection.Remove(SelectedRallyProject);
            }
        }

        private bool AddProjectCanExecute()
        {
            // The add button is disabled once the found project is already in the list, under
            // RallyProject's equality.
            return FoundRallyProject != null && !ProjectCollection.Contains(FoundRallyProject);
        }


        /// <summary>
        /// Chooses create or update by Reference, using the same rule as the title. Returning false
        /// keeps the dialog open after the service reports errors, or when the projects of an
        /// existing repository could not all be loaded.
        /// </summary>
        protected override async Task<bool> SaveAsync()
        {
            // The session calls run on a thread-pool task. Every error dialog is therefore posted
            // to the UI dispatcher rather than shown directly.
            return await Task.Run(async () =>
                                  {
                                      if (_rallyTaskTrackingSession == null)
                                      {
                                          await DispatcherHelper.CurrentDispatcher.BeginInvokeAsync(async () =>
                                                                                                    {
                                                                                                        await _messageService.ShowErrorAsync("No Rally session is available.", "Error")
                                                                                                                             .ConfigureAwait(false);
                                                                                                    })
                                                                .ConfigureAwait(false);
                                          return false;
                                      }

                                      if (ScmRepositoryEntry.Reference == null)
                                      {
                                          // The entry is sent together with a snapshot of the
                                          // collection. An empty error list means the repository
                                          // was created.
                                          List<string> errors = _rallyTaskTrackingSession.CreateScmRepository(ScmRepositoryEntry, ProjectCollection.ToArray());

                                          if (errors.Any())
                                          {
                                              await DispatcherHelper.CurrentDispatcher.BeginInvokeAsync(async () =>
                                                                                                        {
                                                                                                            // Errors are shown one per line. For example, two
                                                                                                            // errors from the service appear as two lines in a
                                                                                                            // single dialog.
                                                                                                            await _messageService.ShowErrorAsync(string.Join(Environment.NewLine, errors), "Error")
                                                                                                                                 .ConfigureAwait(false);
                                                                                                        })
                                                                    .ConfigureAwait(false);
                                              return false;
                                          }
                                      }
                                      else
                                      {
                                          if (_projectsLoadFailed)
                                          {
                                              await DispatcherHelper.CurrentDispatcher.BeginInvokeAsync(async () =>
                                                                                                        {
                                                                                                            await _messageService.ShowErrorAsync("The repository's projects could not be loaded, so it was not updated.", "Error")
                                                                                                                                 .ConfigureAwait(false);
                                                                                                        })
                                                                    .ConfigureAwait(false);
                                              return false;
                                          }

                                          // The full current collection is sent, so projects added
                                          // or removed in the dialog are included in the update.
                                          List<string> errors = _rallyTaskTrackingSession.UpdateScmRepository(ScmRepositoryEntry, ProjectCollection.ToArray());

                                          if (errors.Any())
                                          {
                                              await DispatcherHelper.CurrentDispatcher.BeginInvokeAsync(async () =>
                                                                                                        {
                                                                                                            await _messageService.ShowErrorAsync(string.Join(Environment.NewLine, errors), "Error")
                                                                                                                                 .ConfigureAwait(false);
                                                                                                        })
                                                                    .ConfigureAwait(false);
                                              return false;
                                          }
                                      }

                                      // Returning true tells the base view model that saving
                                      // succeeded.
                                      return true;
                                  });
        }
    }
}
