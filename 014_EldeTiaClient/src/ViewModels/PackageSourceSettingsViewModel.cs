/*
 * Lets the user edit the list of package sources on copies of the saved preferences, and writes
 * them back only on save. Selecting an item loads its values into the Edit fields. Apply turns
 * those fields into a new list item, and the other commands add, delete, reorder or browse for a
 * folder. Command availability follows reactive observables over the selection and edit fields.
 * Save replaces the stored list, persists it and publishes a PackageSourceEvent. Cancel leaves
 * preferences untouched.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class PackageSourceSettingsViewModel : ViewModelBase
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly IPreferencesService _preferencesService;
    private readonly IEventAggregatorService _eventAggregatorService;

    public PackageSourceSettingsViewModel(
        IPreferencesService preferencesService,
        IEventAggregatorService eventAggregatorService)
    {
        _preferencesService = preferencesService;
        _eventAggregatorService = eventAggregatorService;

        Title = "Package Sources";

        // Load a copy of each package source for editing
        foreach (var source in preferencesService.Preferences.PackageSources)
        {
            // Each entry is a new object, so edits here leave the saved preferences unchanged
            // until SaveAsync replaces the list.
            PackageSources.Add(new PackageSourceSetting
            {
                Name = source.Name,
                Source = source.Source,
                TagsFilter = source.TagsFilter
            });
        }

        // Can only delete/move if something is selected
        var hasSelection = this.WhenAnyValue(x => x.SelectedPackageSource)
            .Select(x => x is not null);

        // Can only apply if something is selected and the name is filled
        var canApply = this.WhenAnyValue(x => x.SelectedPackageSource,
                x => x.EditName, x => x.EditSource,
                (selected, name, source) =>
                    selected is not null &&
                    !string.IsNullOrWhiteSpace(name))
            .Select(x => x);

        // Can only browse for local folders
        var canBrowse = this.WhenAnyValue(x => x.EditSource)
            .Select(x => !IsHttpSource(x));

        AddCommand = ReactiveCommand.Create(AddPackageSource);
        DeleteCommand = ReactiveCommand.Create(DeletePackageSource, hasSelection);
        ApplyCommand = ReactiveCommand.Create(ApplyEditValues, canApply);
        MoveUpCommand = ReactiveCommand.Create(MoveUp, hasSelection);
        MoveDownCommand = ReactiveCommand.Create(MoveDown, hasSelection);
        BrowseSourceCommand = ReactiveCommand.CreateFromTask(BrowseSourceAsync, canBrowse);

        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        CancelCommand = ReactiveCommand.CreateFromTask(CancelAsync);
    }

    private static bool IsHttpSource(string? source) =>
        source is not null &&
        (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
         source.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    public ObservableCollection<PackageSourceSetting> PackageSources { get; } = [];

    private PackageSourceSetting? _selectedPackageSource;

    public PackageSourceSetting? SelectedPackageSource
    {
        get => _selectedPackageSource;
        set
        {
            // LoadEditFields runs on every assignment, even when the value is unchanged, so
            // reassigning the current item resets the edit fields and drops unapplied edits.
            this.RaiseAndSetIfChanged(ref _selectedPackageSource, value);
            LoadEditFields(value);
        }
    }

    private string _editName = string.Empty;
    public string EditName
    {
        get => _editName;
        set => this.RaiseAndSetIfChanged(ref _editName, value);
    }

    private string _editSource = string.Empty;
    public string EditSource
    {
        get => _editSource;
        set => this.RaiseAndSetIfChanged(ref _editSource, value);
    }

    private string _editTagsFilter = string.Empty;
    public string EditTagsFilter
    {
        get => _editTagsFilter;
        set => this.RaiseAndSetIfChanged(ref _editTagsFilter, value);
    }

    public ReactiveCommand<Unit, Unit> AddCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
    public ReactiveCommand<Unit, Unit> MoveUpCommand { get; }
    public ReactiveCommand<Unit, Unit> MoveDownCommand { get; }
    public ReactiveCommand<Unit, Unit> BrowseSourceCommand { get; }
    public ReactiveCommand<Unit, bool> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    private void LoadEditFields(PackageSourceSetting? source)
    {
        // A null selection, such as after the last item is deleted, clears all three fields to
        // empty strings.
        if (source is not null)
        {
            EditName = source.Name;
            EditSource = source.Source;
            EditTagsFilter = source.TagsFilter;
        }
        else
        {
            EditName = string.Empty;
            EditSource = string.Empty;
            EditTagsFilter = string.Empty;
        }
    }

    private void AddPackageSource()
    {
        var newSource = new PackageSourceSetting
        {
            Name = "New Source",
            Source = string.Empty
        };

        PackageSources.Add(newSource);
        // Selecting the new item loads its name and empty source into the edit fields, ready for
        // Apply.
        SelectedPackageSource = newSource;
    }

    private void DeletePackageSource()
    {
        if (SelectedPackageSource is null)
            return;

        // The index is taken before removal so the selection can stay near its old position.
        var index = PackageSources.IndexOf(SelectedPackageSource);
        PackageSources.Remove(SelectedPackageSource);

        if (PackageSources.Count > 0)
        {
            // Example: with three items and the last one (index 2) deleted, Count becomes 2 and
            // Min(2, 1) selects the new last item at index 1. Deleting index 0 selects the item
            // that moved into index 0.
            SelectedPackageSource = PackageSources[Math.Min(index, PackageSources.Count - 1)];
        }
        else
        {
            SelectedPackageSource = null;
        }
    }

    private void ApplyEditValues()
    {
        if (SelectedPackageSource is null)
            return;

        var index = PackageSources.IndexOf(SelectedPackageSource);
        var updated = new PackageSourceSetting
        {
            Name = EditName,
            Source = EditSource,
            TagsFilter = EditTagsFilter
        };

        // The edited values replace the old object at the same position rather than changing it.
        PackageSources[index] = updated;
        // The old instance is no longer in the list, so the selection must point to the new one.
        // Otherwise a later IndexOf would return -1.
        SelectedPackageSource = updated;
    }

    private void MoveUp()
    {
        if (SelectedPackageSource is null)
            return;

        var index = PackageSources.IndexOf(SelectedPackageSource);
        // At index 0 there is nothing above, so the call does nothing. Move keeps the same
        // instance, so the selection stays valid.
        if (index > 0)
        {
            PackageSources.Move(index, index - 1);
        }
    }

    private void MoveDown()
    {
        if (SelectedPackageSource is null)
            return;

        var index = PackageSources.IndexOf(SelectedPackageSource);
        // The last item cannot move further down.
        if (index < PackageSources.Count - 1)
        {
            PackageSources.Move(index, index + 1);
        }
    }

    private async Task BrowseSourceAsync()
    {
        try
        {
            // The parent-window interaction supplies the top level whose StorageProvider shows the
            // folder picker.
            var topLevel = await ParentWindowInteraction.Handle(this).GetAwaiter();
            var storageProvider = topLevel.StorageProvider;

            var folders = await storageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Select Package Source Folder",
                AllowMultiple = false
            });

            if (folders.Count > 0)
            {
                // Only the edit field changes. The folder reaches the list after Apply.
                EditSource = folders[0].Path.LocalPath;
            }
        }
        catch (Exception ex)
        {
            // A failed interaction or picker is logged at debug level and swallowed, so the
            // command does not fail.
            _logger.LogDebug(ex, "Browse folder cancelled or failed");
        }
    }

    public override async Task<bool> SaveAsync()
    {
        // Takes a snapshot of the list as it stands. Values still in the edit fields and not
        // applied are not saved.
        _preferencesService.Preferences.PackageSources = PackageSources.ToList();
        _preferencesService.Save();
        // Published after Save so that listeners see the persisted sources.
        _eventAggregatorService.PublishOnCurrentThread(new PackageSourceEvent());

        await Close(true);
        return true;
    }

    private async Task CancelAsync()
    {
        // Nothing is written back, so the copies made in the constructor are simply dropped.
        await Close(true);
    }
}
