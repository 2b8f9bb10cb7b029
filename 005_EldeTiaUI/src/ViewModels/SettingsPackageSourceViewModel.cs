/*
 * Edits the ordered list of package sources kept in the application settings. InitializeAsync
 * copies each stored source into PackageSources. Selecting an entry copies its name, source and
 * tags filter into three edit properties, and ApplyValues writes them back to that entry. The add,
 * delete and move commands change the list directly. SaveAsync writes the list, in its current
 * order, back to the settings and publishes a PackageSourceEvent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Catel;
using Catel.Collections;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using EldeTia.Core.EventAggregator;
using EldeTia.Core.Services.Interfaces;
using EldeTia.PackageManager;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;
using EldeTia.Wpf.Core.Adorners;

namespace EldeTia.UI.ViewModels;

public sealed class SettingsPackageSourceViewModel : ViewModelBase 
{
    private readonly ISettingsService _settingsService;
    private readonly IEventAggregatorService _eventAggregatorService;

    /// <summary>
    /// All five commands are created in the constructor; every one except Add has a can-execute
    /// method that checks the selection or the edit values.
    /// </summary>
    public ICatelCommand AddPackageSourceCommand { get; private set; }
    public ICatelCommand DeletePackageSourceCommand { get; private set; }
    public ICatelCommand ApplyValuesCommand { get; private set; }
    public ICatelCommand MoveUpCommand { get; private set; }
    public ICatelCommand MoveDownCommand { get; private set; }

    public FastObservableCollection<PackageSource> PackageSources
    {
        get => GetValue<FastObservableCollection<PackageSource>>(PackageSourcesProperty);
        set => SetValue(PackageSourcesProperty, value);
    }

    public PackageSource SelectedPackageSource
    {
        get => GetValue<PackageSource>(SelectedPackageSourceProperty);
        // Setting the selection refills the edit fields, which discards any unapplied edits made
        // for the previous entry; clearing the selection empties them.
        set {
            SetValue(SelectedPackageSourceProperty, value);
            if (value == null)
            {
                PackageSourceName = string.Empty;
                PackageSourceSource = string.Empty;
                PackageSourceTagsFilter = string.Empty;
            }
            else
            {
                PackageSourceName = value.Name;
                PackageSourceSource = value.Source;
                PackageSourceTagsFilter = value.TagsFilter;
            }
        }
    }

    public string PackageSourceSource
    {
        get => GetValue<string>(PackageSourceSourceProperty);
        set => SetValue(PackageSourceSourceProperty, value);
    }

    public string PackageSourceName
    {
        get => GetValue<string>(PackageSourceNameProperty);
        set => SetValue(PackageSourceNameProperty, value);
    }

    public string PackageSourceTagsFilter
    {
        // Backed by TagsFilterProperty, which is registered under the literal name
        // PackageSourceTagsFilter.
        get => GetValue<string>(TagsFilterProperty);
        set => SetValue(TagsFilterProperty, value);
    }

    public SettingsPackageSourceViewModel(ISettingsService settingsService, IEventAggregatorService eventAggregatorService)
    {
        Argument.IsNotNull(nameof(settingsService), settingsService);
        Argument.IsNotNull(nameof(eventAggregatorService), eventAggregatorService);

        _settingsService = settingsService;
        _eventAggregatorService = eventAggregatorService;

        Title = "Package Sources";

        // Starts empty; entries are added in InitializeAsync.
        PackageSources = new FastObservableCollection<PackageSource>();

        AddPackageSourceCommand = new Command(AddPackageSource);
        DeletePackageSourceCommand = new Command(DeletePackageSource, CanDeletePackageSource);
        ApplyValuesCommand = new Command(ApplyValues, CanApplyValues);
        MoveUpCommand = new Command(MoveUp, CanMoveUp);
        MoveDownCommand = new Command(MoveDown, CanMoveDown);
    }

    private bool CanMoveUp()
    {
        if (SelectedPackageSource == null)
            return false;

        // The first entry cannot move up.
        return PackageSources.IndexOf(SelectedPackageSource) != 0;
    }

    private void MoveUp()
    {
        var indexOfSelectedItem = PackageSources.IndexOf(SelectedPackageSource);
        // Moves the entry one step toward the front; SelectedPackageSource still refers to the
        // same object.
        PackageSources.Move(indexOfSelectedItem, indexOfSelectedItem - 1);
    }

    private bool CanMoveDown()
    {
        if (SelectedPackageSource == null)
            return false;

        // E.g. with three entries, the one at index 2 cannot move down, since 2 == 3 - 1.
        return PackageSources.IndexOf(SelectedPackageSource) != PackageSources.Count - 1;
    }

    private void MoveDown()
    {
        var indexOfSelectedItem = PackageSources.IndexOf(SelectedPackageSource);
        PackageSources.Move(indexOfSelectedItem, indexOfSelectedItem + 1);
    }

    /// <summary>
    /// Apply is offered only when name and source are non-blank, an entry is selected, and at least
    /// one of the three edit values differs from that entry. E.g. changing the name from "A" to "B"
    /// enables it; changing it back to "A" disables it again.
    /// </summary>
    private bool CanApplyValues()
    {
        if (string.IsNullOrWhiteSpace(PackageSourceName) ||
            string.IsNullOrWhiteSpace(PackageSourceSource))
        {
            return false;
        }

        if (SelectedPackageSource == null)
            return false;

        if (PackageSourceName != SelectedPackageSource.Name ||
            PackageSourceSource != SelectedPackageSource.Source ||
            PackageSourceTagsFilter != SelectedPackageSource.TagsFilter)
        {
            return true;
        }

        return false;
    }

    private void ApplyValues()
    {
        if (SelectedPackageSource != null) {
            // Edits the listed PackageSource in place; it is a copy made when the list was loaded,
            // so settings see the change only on save.
            SelectedPackageSource.Name = PackageSourceName;
            SelectedPackageSource.Source = PackageSourceSource;
            SelectedPackageSource.TagsFilter = PackageSourceTagsFilter;
        }
    }

    private bool CanDeletePackageSource()
    {
        return SelectedPackageSource != null;
    }

    private void DeletePackageSource()
    {
        // Removes the selected object from the list only; the settings are not touched until
        // SaveAsync.
        PackageSources.Remove(SelectedPackageSource);
    }

    private void AddPackageSource()
    {
        // Appends a placeholder entry at the end without selecting it, so the user must select it
        // before editing.
        var newPackgeSource = new PackageSource() { Name = "Package source", Source = "https://packagesource"};
        PackageSources.Add(newPackgeSource);
    }

    protected override async Task InitializeAsync()
    {
        // Reads the settings and fills the list on a thread-pool thread.
        await Task.Run(() => {
            var appSettings = _settingsService.ApplicationSettings;
            // A null settings array leaves the list empty.
            if (appSettings.PackageSources != null) {
                foreach (var pkgSource in appSettings.PackageSources) {
                    // Only Name, Source and TagsFilter are copied into the new object.
                    this.PackageSources.Add(new PackageSource { Name = pkgSource.Name, Source = pkgSource.Source, TagsFilter = pkgSource.TagsFilter });
                }
            }
        });
    }
    protected override async Task<bool> SaveAsync()
    {
        await Task.Run(() => {
            var appSettings = _settingsService.ApplicationSettings;
            var pkgSources = new List<PackageSource>();
            // The array order follows the list, so Move Up and Move Down decide the saved order.
            foreach (var pkgSource in this.PackageSources) {
                pkgSources.Add(pkgSource);
            }
            // The whole array is replaced, so deleted entries drop out of the settings.
            appSettings.PackageSources = pkgSources.ToArray();           

            // Published only after the new array has been assigned.
            _eventAggregatorService.PublishOnBackgroundThread(new PackageSourceEvent());
        });
        // Always reports success.
        return true;
    }
    public static readonly PropertyData PackageSourcesProperty = RegisterProperty(nameof(PackageSources), typeof(FastObservableCollection<PackageSource>));
    public static readonly PropertyData SelectedPackageSourceProperty = RegisterProperty(nameof(SelectedPackageSource), typeof(PackageSource));
    public static readonly PropertyData PackageSourceSourceProperty = RegisterProperty(nameof(PackageSourceSource), typeof(string));
    public static readonly PropertyData PackageSourceNameProperty = RegisterProperty(nameof(PackageSourceName), typeof(string));
    public static readonly PropertyData TagsFilterProperty = RegisterProperty("PackageSourceTagsFilter", typeof(string));
}
