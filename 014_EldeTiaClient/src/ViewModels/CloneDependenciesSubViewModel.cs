using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Sub-VM for cloning dependencies.
/// </summary>
public class CloneDependenciesSubViewModel : ViewModelBase
{
    /// <summary>
    /// The dependency entries to clone.
    /// </summary>
    public ObservableCollection<CloneDependencyEntryViewModel> Entries { get; } = new();

    /// <summary>
    /// Whether there are any entries.
    /// </summary>
    public bool HasEntries => Entries.Count > 0;

    /// <summary>
    /// Whether dependencies have been loaded.
    /// </summary>
    public bool HasLoaded { get; private set; }

    /// <summary>
    /// Number of selected entries.
    /// </summary>
    public int SelectedCount => Entries.Count(e => e.CloneThis);

    /// <summary>
    /// Status message for the dependency loading.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    private string _statusMessage = string.Empty;

    private readonly IComponentDependencyService _dependencyService;
    private readonly ILiteDbService _liteDbService;
    private readonly ITemplateService _templateService;
    private readonly IComponentQueryService? _componentQueryService;
    private readonly Func<SqlComponent, IEldeTiaTemplate, IDatabaseSession, CancellationToken, Task<IReadOnlyList<EditableField>>>? _editableFieldsExtractor;
    private static readonly ILogger Log = Common.Logging.LogManager.GetCurrentClassLogger();

    /// <param name="editableFieldsExtractor">
    /// Optional callback that builds the EDIT field set for each dependency template. When
    /// set, each dependency VM exposes an EDIT button. Keep null to suppress the button —
    /// the clone wizard uses this (dependencies are clone-only, not edited in place).
    /// </param>
    public CloneDependenciesSubViewModel(
        IComponentDependencyService dependencyService,
        ILiteDbService liteDbService,
        ITemplateService templateService,
        IComponentQueryService? componentQueryService = null,
        Func<SqlComponent, IEldeTiaTemplate, IDatabaseSession, CancellationToken, Task<IReadOnlyList<EditableField>>>? editableFieldsExtractor = null)
    {
        ArgumentNullException.ThrowIfNull(dependencyService);
        ArgumentNullException.ThrowIfNull(liteDbService);
        ArgumentNullException.ThrowIfNull(templateService);

        _dependencyService = dependencyService;
        _liteDbService = liteDbService;
        _templateService = templateService;
        _componentQueryService = componentQueryService;
        _editableFieldsExtractor = editableFieldsExtractor;
    }

    /// <summary>
    /// Load dependencies for the source component.
    /// </summary>
    public async Task LoadAsync(SqlComponent source, IDatabaseSession session, CancellationToken ct)
    {
        try
        {
            // Keyed by component Id with ordinal comparison so a reload keeps existing rows, their
            // user edits and their event subscription, for dependencies that are still present.
            var previous = Entries.ToDictionary(e => e.Source.Id, StringComparer.Ordinal);

            // Awaited before Entries.Clear, so a fetch that throws or is cancelled leaves the
            // current rows shown.
            var dependencies = await _dependencyService.GetDependenciesAsync(source, session, ct);
            Entries.Clear();

            foreach (var dependency in dependencies)
            {
                var dependencyComponent = new SqlComponent(dependency.Category, dependency.Name);
                // Prefers the stored LiteDB copy of the component, falling back to the bare
                // category/name instance when none is found.
                var hydratedComponent = _liteDbService.GetComponent(dependency.Category, dependencyComponent.FileName) ?? dependencyComponent;

                var template = ResolveTemplate(hydratedComponent);
                await ComponentVariableHydrator.EnsureHydratedAsync(hydratedComponent, template, session, _liteDbService, _componentQueryService, ct);

                // Hydration can fill in values the first lookup lacked, so a template not found
                // before is looked up once more.
                if (template is null)
                    template = ResolveTemplate(hydratedComponent);

                CloneDependencyEntryViewModel entry;
                // Reused entries skip the field extractor and are not subscribed again, which
                // avoids a second CloneThisChanged handler on the same row.
                if (previous.TryGetValue(hydratedComponent.Id, out var reused))
                {
                    entry = reused;
                }
                else
                {
                    IReadOnlyList<EditableField> entryFields = Array.Empty<EditableField>();
                    if (_editableFieldsExtractor is not null)
                    {
                        try
                        {
                            entryFields = await _editableFieldsExtractor(hydratedComponent, template, session, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation passes through to the outer handler, which rethrows it,
                            // so it is not logged as an extractor failure.
                            throw;
                        }
                        catch (Exception envEx)
                        {
                            // An extractor failure only costs this dependency its EDIT fields; it
                            // is still added with an empty field list.
                            Log.LogWarning(envEx, "EDIT extractor failed for dependency {Cat}/{Name}", hydratedComponent.Category, hydratedComponent.Name);
                        }
                    }
                    entry = new CloneDependencyEntryViewModel(hydratedComponent, template, session, entryFields);
                    entry.CloneThisChanged += (_, _) => NotifySelectionChanged();
                }
                Entries.Add(entry);
            }

            HasLoaded = true;
            // HasEntries and SelectedCount are computed from Entries, so they are raised by hand
            // after the list is rebuilt.
            this.RaisePropertyChanged(nameof(HasEntries));
            this.RaisePropertyChanged(nameof(SelectedCount));

            // For example 3 entries gives "Found 3 dependencies."; 0 and 1 get their own wording.
            var statusText = Entries.Count switch
            {
                0 => "No dependencies found for this component.",
                1 => "Found 1 dependency.",
                _ => $"Found {Entries.Count} dependencies."
            };
            StatusMessage = statusText;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to load dependencies for {Category}/{Name}", source.Category, source.Name);
            // Other failures are shown in the status line rather than thrown; entries from the
            // previous load remain when the fetch itself failed.
            StatusMessage = $"Failed to load dependencies: {FormatException(ex)}";
        }
    }

    private static string FormatException(Exception ex)
    {
        // Produce a readable single-line summary. Walk the inner-exception chain so the user sees
        // the real cause (e.g. LiteDB Official load error, missing table, SQL error) instead of the
        // generic "Failed to load dependencies" wrapper.
        var parts = new List<string>();
        var current = ex;
        var depth = 0;
        // Reads at most six exceptions of the chain, which also bounds the output on a very deep
        // chain.
        while (current is not null && depth < 6)
        {
            // A blank message is replaced by the exception type name so no link of the chain shows
            // as empty.
            var msg = string.IsNullOrWhiteSpace(current.Message) ? current.GetType().Name : current.Message;
            parts.Add(depth == 0 ? msg : $" -> {msg}");
            current = current.InnerException;
            depth++;
        }
        // With depth markers already holding " -> ", an outer error wrapping a SQL error reads
        // "Outer  -> Inner".
        return string.Join(" ", parts);
    }

    private IEldeTiaTemplate? ResolveTemplate(SqlComponent component)
    {
        return CloneIdentityResolver.ResolveTemplate(_templateService, component);
    }

    /// <summary>
    /// Get selected entries for cloning.
    /// </summary>
    public IReadOnlyList<CloneDependencyEntryViewModel> SelectedEntries =>
        Entries.Where(e => e.CloneThis).ToList();

    /// <summary>
    /// Check if all selected entries are valid.
    /// </summary>
    public bool AllSelectedAreValid =>
        Entries.Where(e => e.CloneThis).All(e => e.IsValid);

    /// <summary>Emit after mutating any child entry's CloneThis so the parent can revalidate.</summary>
    public void NotifySelectionChanged()
    {
        this.RaisePropertyChanged(nameof(SelectedCount));
        this.RaisePropertyChanged(nameof(AllSelectedAreValid));
    }

    /// <summary>
    /// Snapshot every dependency row into DTO form before Databases runs, so the draft captures
    /// dependency selection state even when the Dependencies sub-step was never visited.
    /// </summary>
    public List<CloneDraftDependency> BuildSnapshot()
    {
        return Entries.Select(e => e.BuildSnapshot()).ToList();
    }

    /// <summary>
    /// Reapply snapshots onto the freshly-loaded entries by composite key. Unmatched snapshots are
    /// silently skipped — component definitions may have changed between captures.
    /// </summary>
    public void ApplyDraft(IReadOnlyList<CloneDraftDependency> snapshots)
    {
        // A null list throws; an empty list, or no loaded entries, changes nothing and raises no
        // notifications.
        ArgumentNullException.ThrowIfNull(snapshots);
        if (snapshots.Count == 0 || Entries.Count == 0) return;

        // Matched case-insensitively on "Category/Name", unlike the ordinal Id match used when
        // reloading; if two entries share a key, the last one wins.
        var map = new Dictionary<string, CloneDependencyEntryViewModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Entries)
        {
            var key = entry.Source.Category + "/" + entry.Source.Name;
            map[key] = entry;
        }

        foreach (var snap in snapshots)
        {
            var key = snap.SourceCategory + "/" + snap.SourceName;
            if (map.TryGetValue(key, out var vm))
                vm.ApplyDraft(snap);
        }

        // Raised once after all snapshots are applied, since restored state can change the
        // selection and validity totals.
        NotifySelectionChanged();
    }
}
