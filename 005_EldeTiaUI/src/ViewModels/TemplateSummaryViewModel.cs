/*
 * Loads the workspace's templates into a grid collection sorted by deployment weight and offers
 * three Oracle-only commands that act on the selected data templates. The first asks for a
 * connection in a dialog, then runs each template's global temporary table script against that
 * session in parallel, one task per template, while a progress dialog is shown. The other two join
 * the same scripts into one text and either copy it to the clipboard or write it to a chosen .sql
 * file, using the current session. All three first clear old errors on the template proxies and
 * report new failures back onto them. They also share a locked cache of script objects per
 * template component.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Catel;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using Catel.Windows;
using EldeTia.Core;
using EldeTia.Core.Models;
using EldeTia.Core.Models.Interfaces;
using EldeTia.Core.Threading;
using EldeTia.Core.Utility;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.Reporting;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using EldeTia.Foundation;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.Models;
using EldeTia.UI.Models;
using EldeTia.UI.Models.ExportSettings;
using EldeTia.UI.Services;
using EldeTia.UI.Services.Interfaces;
using Microsoft.Extensions.Logging;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using TaskFactory = System.Threading.Tasks.TaskFactory;

namespace EldeTia.UI.ViewModels;

/// <summary>
/// Template summary view model.
/// </summary>
public sealed class TemplateSummaryViewModel : ViewModelBase
{
    /// <summary>
    /// Class Log
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof(TemplateSummaryViewModel));

    /// <summary>
    /// The <see cref="TemplateCollection" /> property data.
    /// </summary>
    public static readonly PropertyData TemplateCollectionProperty = RegisterProperty(nameof(TemplateCollection),
        typeof(DynamicProxyList<DynamicProxy<ITemplateComponent>>));

    /// <summary>
    /// The <see cref="SelectedItem" /> property data.
    /// </summary>
    public static readonly PropertyData SeletectItemProperty =
        RegisterProperty(nameof(SelectedItem), typeof(DynamicProxy<ITemplateComponent>));

    /// <summary>
    /// Source of the templates loaded in InitializeAsync and of the working directory handed to the
    /// script service.
    /// </summary>
    private readonly WorkspaceViewModel _workspaceViewModel;

    private readonly IMessageService _messageService;
    private readonly IPleaseWaitService _pleaseWaitService;
    private readonly ISaveFileService _saveFileService;
    private readonly IDbSessionService _dbSessionService;
    private readonly IUIVisualizerService _uiVisualizerService;
    private readonly IScriptService _scriptService;

    /// <summary>
    /// Initializes a new instance of the <see cref="TemplateSummaryViewModel" /> class.
    /// </summary>
    public TemplateSummaryViewModel(WorkspaceViewModel workspaceViewModel, IMessageService messageService,
        IPleaseWaitService pleaseWaitService, ISaveFileService saveFileService,
        IDbSessionService dbSessionService, IScriptService scriptService, IUIVisualizerService uiVisualizerService)
    {
        // Each dependency is checked before any field is assigned, so a null argument stops
        // construction before the view model holds any state.
        Argument.IsNotNull(nameof(workspaceViewModel), workspaceViewModel);
        Argument.IsNotNull(nameof(messageService), messageService);
        Argument.IsNotNull(nameof(pleaseWaitService), pleaseWaitService);
        Argument.IsNotNull(nameof(saveFileService), saveFileService);
        Argument.IsNotNull(nameof(dbSessionService), dbSessionService);
        Argument.IsNotNull(nameof(scriptService), scriptService);
        Argument.IsNotNull(nameof(uiVisualizerService), uiVisualizerService);

        _messageService = messageService;
        _workspaceViewModel = workspaceViewModel;
        _pleaseWaitService = pleaseWaitService;
        _saveFileService = saveFileService;
        _dbSessionService = dbSessionService;
        _scriptService = scriptService;
        _uiVisualizerService = uiVisualizerService;

        // Created empty here so InitializeAsync only has to add items to it.
        TemplateCollection = new DynamicProxyList<DynamicProxy<ITemplateComponent>>();

        Title = "Templates";

        // Each command pairs its async body with a can-execute check; the bodies repeat their own
        // checks because they read SelectedItems and, for the table command, a different session.
        OracleGttExportCommand = new TaskCommand(OracleGttExportAsync, OracleGttExportCanExecute);
        OracleGttCopyCommand = new TaskCommand(OracleGttCopyAsync, OracleGttCopyCanExecute);
        CreateGlobalTemporaryTableCommand = new TaskCommand(CreateGlobalTemporaryTableAsync, CreateGlobalTemporaryTableCanExecute);
    }

    /// <summary>
    /// collection that backs the Template grid
    /// </summary>
    public DynamicProxyList<DynamicProxy<ITemplateComponent>> TemplateCollection
    {
        get => GetValue<DynamicProxyList<DynamicProxy<ITemplateComponent>>>(TemplateCollectionProperty);
        set => SetValue(TemplateCollectionProperty, value);
    }

    /// <summary>
    /// The selected Template
    /// </summary>
    public DynamicProxy<ITemplateComponent> SelectedItem
    {
        get => GetValue<DynamicProxy<ITemplateComponent>>(SeletectItemProperty);
        set => SetValue(SeletectItemProperty, value);
    }

    /// <summary>
    /// Can be null; every command checks it for null or empty before using it, and it may hold
    /// objects that are not template proxies, which are filtered out with OfType.
    /// </summary>
    public Collection<object> SelectedItems { get; set; }

    public TaskCommand CreateGlobalTemporaryTableCommand { get; set; }
    public TaskCommand OracleGttExportCommand { get; set; }
    public TaskCommand OracleGttCopyCommand { get; set; }

    /// <summary>
    /// Cache to speed up script generation
    /// </summary>
    private readonly object _lockObject = new object();
    /// <summary>
    /// Keyed by the template component itself, so each component gets one script object for the
    /// life of this view model; reads and writes go through GetComponentScript under _lockObject.
    /// </summary>
    private readonly Dictionary<ITemplateComponent, IScript>
        _templateDictionary = new Dictionary<ITemplateComponent, IScript>();

    /// <summary>
    /// Method to invoke when initializing the view model.
    /// <para />
    /// Note that when the base ViewModelBase.SupportParentViewModelSupport property is set to True,
    /// this method is by default called by the Mvvm and/or UI infrastructure. When the
    /// ViewModelBase.SupportParentViewModelSupport property is False, it is the task of the user of the view model
    /// to call this method.
    /// <para />
    /// This method is only called once.
    /// </summary>
    /// <returns>
    /// Task representing the async operation.
    /// </returns>
    protected override async Task InitializeAsync()
    {
        // The whole fill runs inside this delegate and is awaited, so initialization finishes only
        // after every template has been added.
        await TaskHelper.RunAndWaitAsync(() =>
        {
            // Kept false while the proxies are added and set back to true after the loop.
            TemplateCollection.ObservableEnabled = false;

            // ToList takes a snapshot before sorting, and a template without a deployment counts
            // as weight 0. For example, weights 5, none and 2 come out in the order none (0), 2,
            // 5, and ties keep their workspace order because OrderBy is stable.
            foreach (var template in _workspaceViewModel.TemplatesCollection.ToList().OrderBy(c =>
                         c.Deployment?.Weight ?? 0))
            {
                var templateProxy = new DynamicProxy<ITemplateComponent>(template);

                // The weight is stored as an extra proxy property, with the same fallback of 0, so
                // the grid can show it even though the component exposes it only through
                // Deployment.
                var weight = template.Deployment?.Weight ?? 0;
                templateProxy.SetProperty("Weight", weight);
                TemplateCollection.Add(templateProxy);
            }

            TemplateCollection.ObservableEnabled = true;
        });
    }

    private async Task CreateGlobalTemporaryTableAsync()
    {
        // Errors left over from an earlier command are removed first, so the grid shows only this
        // run's messages.
        foreach (var template in TemplateCollection.Where(t => t.HasErrors))
        {
            template.ClearErrors();
        }

        // With nothing selected the command ends silently, with no dialog and no message.
        if (SelectedItems is null || SelectedItems.Count == 0)
        {
            return;
        }

        try
        {
            // The session comes from this dialog and not from the session service. Cancelling the
            // dialog, getting no session, or getting a non-Oracle session all end the command
            // without a message.
            var databaseConnectionViewModel = new DatabaseConnectionViewModel();
            await _uiVisualizerService.ShowDialogAsync(databaseConnectionViewModel);

            if (databaseConnectionViewModel.MessageResult != MessageResult.OK)
            {
                return;
            }

            var session = databaseConnectionViewModel.DatabaseSession;
            if (session is null)
            {
                return;
            }

            if (!session.DatabaseVendor.Equals(DatabaseVendor.Oracle))
            {
                return;
            }

            var progressViewModel = new ProgressViewModel();

            // The setting sets how many template tasks may run at once and is clamped to at least
            // 1, so 0 or -3 becomes 1 and the templates then run one after another.
            var maxParallelThreads = Properties.Settings.Default.MaxDOP;
            if (maxParallelThreads < 1)
                maxParallelThreads = 1;

            var customScheduler = new LimitedConcurrencyLevelTaskScheduler(maxParallelThreads);
            var factory = new TaskFactory(customScheduler);

            // One task is queued per selected template proxy; because they share the limited
            // scheduler, at most maxParallelThreads scripts execute concurrently.
            foreach (var template in SelectedItems.OfType<DynamicProxy<ITemplateComponent>>())
            {
                var task = factory.StartNew(() =>
                {
                    try
                    {
                        // An invalid template is only tagged with an error here; the second
                        // IsValid check below keeps it from being scripted.
                        if (!template.ProxiedObject.IsValid)
                        {
                            string errMsg =
                                $"Invalid template {template.ProxiedObject.FileName ?? "null"}";

                            template.AddErrorMessage(errMsg);
                        }


                        if (template.ProxiedObject.IsValid)
                        {
                            // Tasks running in parallel can reach the cache at the same time,
                            // which is why GetComponentScript locks; the dialog's session is
                            // passed in.
                            var componentScript = GetComponentScript(databaseConnectionViewModel.DatabaseSession,
                                template.ProxiedObject);

                            if (componentScript is null)
                            {
                                string errMsg =
                                    $"No Scripter found for template {template.ProxiedObject.Category ?? "null"}.{template.ProxiedObject.Name ?? "null"}";
                                Log.Error(errMsg);
                                template.AddErrorMessage(errMsg);
                            }
                            else
                            {
                                // The script is rendered into memory first so it can be cut into
                                // separately executed statements.
                                var sw = new StringSqlWriter();
                                componentScript.GetGlobalTempTableScript(sw);

                                var scriptList = new List<IScriptItem>();

                                // A line that starts with "/" and trims to one character ends the
                                // current item. For example, "CREATE A\n/\n\nCREATE B" gives the
                                // items "CREATE A\n" and "CREATE B\n", and the blank line after
                                // the slash is dropped.
                                using (StringReader reader = new StringReader(sw.ToString()))
                                {
                                    var sb = new StringBuilder();
                                    // Set after a "/" line so that blank lines directly after it
                                    // are skipped; any non-blank line clears it, so blank lines
                                    // inside a statement are kept.
                                    bool skipSubsequentEmptyLines = false;
                                    string line;
                                    do
                                    {
                                        line = reader.ReadLine();
                                        if (line != null)
                                        {
                                            //A line holding only "/" ends the current ScriptItem; blank lines right after it are skipped.
                                            if (line.StartsWith("/") && line.Trim().Length == 1)
                                            {
                                                skipSubsequentEmptyLines = true;
                                                // Each "/" line adds an item even when the buffer is
                                                // empty, so two slash lines in a row produce an item
                                                // with an empty Script.
                                                var scriptItem = new ScriptItem() { Script = sb.ToString() };
                                                scriptList.Add(scriptItem);
                                                
                                                sb.Clear();
                                            }
                                            else if (string.IsNullOrWhiteSpace(line) && skipSubsequentEmptyLines)
                                            {
                                                //Blank lines skipped
                                            }
                                            else
                                            {
                                                // Lines are rejoined with "\n" regardless of the
                                                // original line endings.
                                                skipSubsequentEmptyLines = false;
                                                sb.Append(line);
                                                sb.Append("\n");
                                            }
                                        }
                                    } while (line != null);

                                    //Get the last command
                                    if (sb.Length > 0)
                                    {
                                        var scriptItem = new ScriptItem() { Script = sb.ToString() };
                                        scriptList.Add(scriptItem);
                                        sb.Clear();
                                    }
                                }

                                //Commit mode is really only required if script contains a "/" for separated per statement execution
                                session.ExecuteScripts(scriptList, CommitMode.Commit, ExecutionType.SeparatedPerStatement,
                                    progressViewModel.CancellationToken);

                                // Execution errors are read back from each script item and
                                // attached to the template, so failures appear per template rather
                                // than aborting the other tasks.
                                foreach (var item in scriptList)
                                {
                                    foreach (string error in item.Errors)
                                    {
                                        template.AddErrorMessage(error);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        template.AddErrorMessage(ex.Message);
                    }
                    
                    finally
                    {
                        // In finally so the progress view model is told once per task whether the
                        // script succeeded, failed or threw.
                        progressViewModel.TaskCompleted();
                    }
                }, progressViewModel.CancellationToken);

                // Tasks are registered before the progress dialog opens; they may already be
                // running by then.
                progressViewModel.AddTask(task);
            }

            // The progress dialog is awaited, so the command returns only when that dialog closes.
            await _uiVisualizerService.ShowDialogAsync(progressViewModel);
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-template tasks, such as in the dialogs or while
            // queuing; these are only logged.
            Log.Error(ex, "Failed to Create Global Temporary Tables");
        }
    }

    private bool CreateGlobalTemporaryTableCanExecute()
    {
        // This check uses the single SelectedItem and the current session, while the command
        // itself uses SelectedItems and the session picked in its own dialog.
        return SelectedItem != null && _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession is not null && _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession.DatabaseVendor.Equals(DatabaseVendor.Oracle);
    }

    private bool OracleGttExportCanExecute()
    {
        // Export and copy need only an Oracle current session; the selection is checked when they
        // run.
        return _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession is not null && _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession.DatabaseVendor.Equals(DatabaseVendor.Oracle);
    }
    
    private bool OracleGttCopyCanExecute()
    {
        return _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession is not null && _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession.DatabaseVendor.Equals(DatabaseVendor.Oracle);
    }
    
    /// <summary>
    /// Checks run in this order, each showing its own error message and stopping: no data template
    /// selected, no Oracle current session, then any selected data template that is invalid.
    /// Invalid templates that are not data templates do not block the copy.
    /// </summary>
    private async Task OracleGttCopyAsync()
    {
        foreach (var template in TemplateCollection.Where(t => t.HasErrors))
        {
            template.ClearErrors();
        }

        const string title = "Global Temporary Tables Script";

        if (SelectedItems is null || SelectedItems.Count == 0 ||
            !SelectedItems.OfType<DynamicProxy<ITemplateComponent>>()
                .Any(t => ComponentType.Data.Equals(t.ProxiedObject.ComponentType)))
        {
            await _messageService.ShowErrorAsync("No Data Templates Selected", title);
            return;
        }

        var dbsession = _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession;

        if (dbsession is null || !dbsession.DatabaseVendor.Equals(DatabaseVendor.Oracle))
        {
            await _messageService.ShowErrorAsync("Please connect to an Oracle Data Source", title);
            return;
        }


        if (SelectedItems.OfType<DynamicProxy<ITemplateComponent>>()
            .Any(t => !t.ProxiedObject.IsValid && ComponentType.Data.Equals(t.ProxiedObject.ComponentType)))
        {
            await _messageService.ShowErrorAsync("Invalid templates cannot be scripted.", title);
            return;
        }

        try
        {
            // Every data template appends its script to this one writer, so the clipboard receives
            // a single combined script.
            using (var sw = new StringSqlWriter())
            {
                foreach (var template in SelectedItems.OfType<DynamicProxy<ITemplateComponent>>().Where(t => ComponentType.Data.Equals(t.ProxiedObject.ComponentType)))
                {
                    // Only DataComponent instances are scripted; any other object marked as data
                    // is skipped without a message.
                    if (template.ProxiedObject is DataComponent)
                    {
                        try
                        {
                            var componentScript = GetComponentScript(dbsession, template.ProxiedObject);

                            if (componentScript is null)
                            {
                                string errMsg = $"No Scripter found for template {template.ProxiedObject.Category ?? "null"}.{template.ProxiedObject.Name ?? "null"}";
                                Log.Error(errMsg);
                                template.AddErrorMessage(errMsg);
                                // A template without a scripter is skipped while the rest keep
                                // adding to the shared writer.
                                continue;
                            }

                            componentScript.GetGlobalTempTableScript(sw);

                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                            template.AddErrorMessage(ex.Message);
                        }
                    }
                }

                // The clipboard gets whatever was gathered, even when some templates failed; if
                // this call throws, the outer catch logs it and no information message is shown.
                Clipboard.SetText(sw.ToString());
            }
            
            await _messageService.ShowInformationAsync("Script Copied To Clipboard", title);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to Create Global Temporary Tables Script");
        }
    }
    
    /// <summary>
    /// Uses the same selection, session and validity checks as the copy command, then asks for a
    /// target file before scripting anything.
    /// </summary>
    private async Task OracleGttExportAsync()
    {
        foreach (var template in TemplateCollection.Where(t => t.HasErrors))
        {
            template.ClearErrors();
        }

        const string title = "Global Temporary Tables Script";

        if (SelectedItems is null || SelectedItems.Count == 0 ||
            !SelectedItems.OfType<DynamicProxy<ITemplateComponent>>()
                .Any(t => ComponentType.Data.Equals(t.ProxiedObject.ComponentType)))
        {
            await _messageService.ShowErrorAsync("No Data Templates Selected", title);
            return;
        }

        var dbsession = _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession;

        if (dbsession is null || !dbsession.DatabaseVendor.Equals(DatabaseVendor.Oracle))
        {
            await _messageService.ShowErrorAsync("Please connect to an Oracle Data Source", title);
            return;
        }


        if (SelectedItems.OfType<DynamicProxy<ITemplateComponent>>()
            .Any(t => !t.ProxiedObject.IsValid && ComponentType.Data.Equals(t.ProxiedObject.ComponentType)))
        {
            await _messageService.ShowErrorAsync("Invalid templates cannot be scripted.", title);
            return;
        }

        var saveFileDialogContext = new DetermineSaveFileContext();
        saveFileDialogContext.Title = title;
        saveFileDialogContext.AddExtension = true;
        saveFileDialogContext.Filter = "SQL File|*.sql";
        saveFileDialogContext.Title = "Global Temporary Tables Script";

        // If the save dialog is cancelled, nothing is scripted or written.
        var r = await _saveFileService.DetermineFileAsync(saveFileDialogContext);
        if (r.Result)
        {
            try
            {
                // All scripts are gathered in this writer and saved only once, at the end.
                using var sw = new SqlWriter();

                foreach (var template in SelectedItems.OfType<DynamicProxy<ITemplateComponent>>().Where(t => ComponentType.Data.Equals(t.ProxiedObject.ComponentType)))
                {
                    if (template.ProxiedObject is DataComponent)
                    {
                        try
                        {
                            var componentScript = GetComponentScript(dbsession, template.ProxiedObject);

                            if (componentScript is null)
                            {
                                string errMsg =
                                    $"No Scripter found for template {template.ProxiedObject.Category ?? "null"}.{template.ProxiedObject.Name ?? "null"}";
                                Log.Error(errMsg);
                                template.AddErrorMessage(errMsg);
                                continue;
                            }

                            componentScript.GetGlobalTempTableScript(sw);

                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                            template.AddErrorMessage(ex.Message);
                        }
                    }
                }

                // The file is written even when some templates failed and carry error messages; an
                // exception while writing is only logged.
                sw.WriteToFile(r.FileName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to Create Global Temporary Tables Script");
            }
        }
    }

    /// <summary>
    /// On a cache hit the session argument is ignored, so a component keeps the script built with
    /// the first session that asked for it. A null result from the service is cached as well, so
    /// later calls return null without asking again.
    /// </summary>
    IScript GetComponentScript(IDatabaseSession session, ITemplateComponent component)
    {
        lock (_lockObject)
        {
            if (_templateDictionary.TryGetValue(component, out var cs))
            {
                return cs;
            }

            // Built from the workspace's working directory plus the given session and component,
            // then stored before returning.
            cs = _scriptService.CreateComponentScript(_workspaceViewModel.WorkingDirectory, session, component);
            _templateDictionary.Add(component, cs);
            return cs;
        }
    }
}
