namespace EldeTia.Client.Controls;

/// <summary>
/// Manager for handling multiple column filters
/// </summary>
public class MultiColumnFilterManager<T> where T : class
{
    /// <summary>
    /// Kept index-aligned with _columnFilters, so entry i is always the Matches delegate of column
    /// filter i; RemoveColumnFilter relies on this pairing.
    /// </summary>
    private readonly List<Func<T, bool>> _filters = [];
    private readonly List<TreeDataGridColumnFilterService<T>> _columnFilters = [];

    /// <summary>
    /// Adds a column filter to the manager
    /// </summary>
    public void AddColumnFilter(TreeDataGridColumnFilterService<T> columnFilter)
    {
        _columnFilters.Add(columnFilter);
        // Add a function that delegates to the filter's Matches method
        _filters.Add(columnFilter.Matches);
    }

    /// <summary>
    /// Removes a column filter from the manager
    /// </summary>
    public void RemoveColumnFilter(TreeDataGridColumnFilterService<T> columnFilter)
    {
        if (columnFilter == null) return;

        // The shared index removes the filter and its delegate together. A filter that was never
        // added is ignored.
        var index = _columnFilters.IndexOf(columnFilter);
        if (index >= 0)
        {
            _columnFilters.RemoveAt(index);
            _filters.RemoveAt(index);
        }
    }

    /// <summary>
    /// Gets the combined predicate function that must pass all filters
    /// </summary>
    public Func<T, bool> CombinedPredicate =>
        item => _filters.All(predicate => predicate(item));

    /// <summary>
    /// Triggers a refresh in all filters
    /// </summary>
    public void TriggerAllFilterChanged(Action onFilterChanged)
    {
        // Call ForceRefresh on all column filters
        foreach (var columnFilter in _columnFilters)
        {
            columnFilter.ForceRefresh();
        }
        // Runs once, after every filter has refreshed, so the caller sees the final state of all
        // of them.
        onFilterChanged?.Invoke();
    }
}
