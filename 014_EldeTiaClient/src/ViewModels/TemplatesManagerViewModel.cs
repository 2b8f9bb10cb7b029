/*
 * Backs a template picker: XML template files found under the workspace's configured template
 * folders are loaded into a keyed cache, and a filtered, name-sorted view of that cache is bound
 * to Templates. Typing in TemplateSearch re-runs the filter after a pause, so that each
 * space-separated word must appear in a file name. OpenCommand publishes an event to open the
 * selected file, and NewCommand can copy the selected template under a new name and open the copy.
 * Initialize fills the cache, so the list stays empty until it runs, and Dispose tears down the
 * subscriptions, the cache and the commands.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;

using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Templates.Services;

using DynamicData;

using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class TemplatesManagerViewModel : ViewModelBase
{
    #region Private Fields

    private readonly IWorkspaceService _workspaceService;
    private readonly ITemplateService _templateService;
    private readonly IEventAggregatorService _eventAggregatorService;

    private TemplateFile _selectedTemplate;
    /// <summary>
    /// Assigned by Bind in the constructor; it holds only the cache items that pass FilterItem,
    /// ordered by FileName.
    /// </summary>
    private readonly ReadOnlyObservableCollection<TemplateFile> _templateSource;

    private string _templateSearch;
    private string _templateName;
    private string _selectedBaseTemplate;

    #endregion

    #region Command Followers

    public ReadOnlyObservableCollection<TemplateFile> Templates => _templateSource;

    public string TemplateSearch
    {
        get => _templateSearch;
        set => this.RaiseAndSetIfChanged(ref _templateSearch, value);
    }

    public string TemplateName
    {
        get => _templateName;
        set => this.RaiseAndSetIfChanged(ref _templateName, value);
    }

    public TemplateFile SelectedTemplate
    {
        get => _selectedTemplate;
        set => this.RaiseAndSetIfChanged(ref _selectedTemplate, value);
    }

    public string SelectedBaseTemplate
    {
        get => _selectedBaseTemplate;
        set => this.RaiseAndSetIfChanged(ref _selectedBaseTemplate, value);
    }

    /// <summary>
    /// Three entries are added in the constructor; the literal "Selected Template" is matched again
    /// in NewCommandCanExecute and CreateTemplate, so all three places must use the same text.
    /// </summary>
    public ObservableCollection<string> BaseTemplates { get; } = [];
    #endregion

    #region Observable Commands

    public ReactiveUI.ReactiveCommand<Unit, Unit> OpenCommand { get; }

    public ReactiveUI.ReactiveCommand<Unit, Unit> NewCommand { get; }

    #endregion

    /// <summary>
    /// Keyed by FileName, so two files with the same name in different template folders share one
    /// key and the later AddOrUpdate replaces the earlier one.
    /// </summary>
    private readonly SourceCache<TemplateFile, string> _sourceCache = new(x => x.FileName);
    private readonly List<IDisposable> _disposables = [];

    public TemplatesManagerViewModel(
        IWorkspaceService workspaceService,
        ITemplateService templateService,
        IEventAggregatorService eventAggregatorService)
    {
        _workspaceService = workspaceService;
        _templateService = templateService;
        _eventAggregatorService = eventAggregatorService;

        OpenCommand = ReactiveUI.ReactiveCommand.Create(
            OpenTemplate,
            OpenCommandCanExecute());

        NewCommand = ReactiveUI.ReactiveCommand.Create(
            execute: CreateTemplate,
            canExecute: NewCommandCanExecute());

        BaseTemplates.Add(TemplatesType.Views.GetDescription());
        BaseTemplates.Add(TemplatesType.Documentation.GetDescription());
        BaseTemplates.Add("Selected Template");

        // Refresh makes the cache re-run FilterItem on every item. Throttle waits until typing has
        // paused for 300 ms, and DistinctUntilChanged skips a refresh when the text ends up
        // unchanged.
        _disposables.Add(_ = this
            .WhenAnyValue(x => x.TemplateSearch)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxApp.MainThreadScheduler)
            .DistinctUntilChanged()
            .Subscribe(_ => _sourceCache.Refresh()));

        // Bind assigns _templateSource synchronously here, which is why that readonly field can
        // only be set in the constructor.
        _disposables.Add(_ = _sourceCache
            .Connect()
            .Filter(FilterItem)
            .SortBy(x => x.FileName)
            .Bind(out _templateSource)
            .Subscribe());
    }

    private bool FilterItem(TemplateFile item)
    {
        if (string.IsNullOrWhiteSpace(TemplateSearch))
        {
            return true;
        }

        // Example: a search of "foo bar" gives the parts ["foo","bar"], and "BarFoo.xml" passes
        // because both parts occur in it when case is ignored.
        string[] searchParts = TemplateSearch.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        string itemName = item.FileName;

        return searchParts.All(part =>
            itemName.Contains(part, StringComparison.OrdinalIgnoreCase));
    }

    public override Task Initialize()
    {
        DirectoryInfo projectFolder = _workspaceService.RequireCurrent.ProjectDirectory;

        // Each configured path is resolved against the project folder, and GetFiles with a pattern
        // reads only the top level of that folder. GetFiles throws if a configured folder does not
        // exist.
        foreach (TemplateFile file in _workspaceService.RequireCurrent.WorkspaceConfiguration.TemplateElements
                     .Select(templateLocation => Path.Combine(projectFolder.FullName, templateLocation.Path))
                     .Select(templatePath => new DirectoryInfo(templatePath).GetFiles("*.xml"))
                     .SelectMany(files => files.Select(file => new TemplateFile(file))))
        {
            _sourceCache.AddOrUpdate(file);
        }

        return Task.CompletedTask;
    }

    private IObservable<bool> OpenCommandCanExecute()
        => this
            .WhenAnyValue(x => x.SelectedTemplate)
            .Select(template => template != null);

    private void OpenTemplate()
    {
        if (SelectedTemplate is not { } template)
        {
            return;
        }

        // The main window opens the template in its editor, as the Templates menu does.
        _eventAggregatorService.PublishOnCurrentThread(new OpenTemplateEvent(template.FilePath));
        _ = Close();
    }

    /// <summary>
    /// Enabled only with a non-blank name, and then either "Selected Template" is chosen together
    /// with a selection, or any other base template is chosen.
    /// </summary>
    private IObservable<bool> NewCommandCanExecute()
        => this
            .WhenAnyValue(
                x => x.SelectedTemplate,
                x => x.SelectedBaseTemplate,
                x => x.TemplateName,
                (template, baseTemplate, name)
                    => (template != null && baseTemplate == "Selected Template" && !string.IsNullOrWhiteSpace(name)) ||
                       (baseTemplate != null && baseTemplate != "Selected Template" && !string.IsNullOrWhiteSpace(name)));

    private void CreateTemplate()
    {
        if (string.IsNullOrWhiteSpace(TemplateName))
        {
            return;
        }

        if (SelectedBaseTemplate == TemplatesType.Views.GetDescription())
        {
            return;
        }

        if (SelectedBaseTemplate == TemplatesType.Documentation.GetDescription())
        {

        }

        if (SelectedBaseTemplate == "Selected Template" && SelectedTemplate is { } template)
        {
            // The copy is written beside the selected template and opened in the editor.
            string newTemplatePath = Path.Combine(Path.GetDirectoryName(template.FilePath)!, TemplateName + ".xml");
            // File.Copy without the overwrite flag throws if a file with this name already exists,
            // and in that case no event is published.
            File.Copy(template.FilePath, newTemplatePath);
            _eventAggregatorService.PublishOnCurrentThread(new OpenTemplateEvent(newTemplatePath));
            _ = Close();
        }
    }

    /// <summary>
    /// Disposing the subscriptions stops the search and binding pipelines before the cache they
    /// read from is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (IDisposable disposable in _disposables)
            {
                disposable.Dispose();
            }

            _sourceCache.Dispose();
            OpenCommand.Dispose();
            NewCommand.Dispose();
        }

        base.Dispose(disposing);
    }
}
