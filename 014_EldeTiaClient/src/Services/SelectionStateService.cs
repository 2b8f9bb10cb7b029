namespace EldeTia.Client.Services;

/// <inheritdoc />
public class SelectionStateService : ISelectionStateService
{
    /// <summary>
    /// Backing fields are written directly by UpdateSelection and ClearSelection so that a batch
    /// update raises SelectionChanged once, not up to three times.
    /// </summary>
    private int _selectedRows;
    private int _totalRows;
    private bool _hasSelection;

    /// <inheritdoc />
    public int SelectedRows
    {
        get => _selectedRows;
        private set
        {
            // Raises SelectionChanged only on a real change; setting the same count again is
            // silent.
            if (_selectedRows != value)
            {
                _selectedRows = value;
                SelectionChanged?.Invoke();
            }
        }
    }

    /// <inheritdoc />
    public int TotalRows
    {
        get => _totalRows;
        private set
        {
            if (_totalRows != value)
            {
                _totalRows = value;
                SelectionChanged?.Invoke();
            }
        }
    }

    /// <inheritdoc />
    public bool HasSelection
    {
        get => _hasSelection;
        private set
        {
            if (_hasSelection != value)
            {
                _hasSelection = value;
                SelectionChanged?.Invoke();
            }
        }
    }

    /// <inheritdoc />
    public event Action? SelectionChanged;

    /// <inheritdoc />
    public void UpdateSelection(int selectedRows, int totalRows)
    {
        // Update all properties before firing the event to ensure consistency
        // Use direct field assignment to avoid multiple event notifications
        _selectedRows = selectedRows;
        _totalRows = totalRows;
        // HasSelection is true only when at least one row is selected.
        _hasSelection = selectedRows > 0;
        
        // Fire event once after all properties are updated
        SelectionChanged?.Invoke();
    }

    /// <inheritdoc />
    public void ClearSelection()
    {
        // Update all properties before firing the event to ensure consistency
        _selectedRows = 0;
        // Clearing always raises SelectionChanged, even when the state was already empty.
        _totalRows = 0;
        _hasSelection = false;
        
        // Fire event once after all properties are updated
        SelectionChanged?.Invoke();
    }
}
