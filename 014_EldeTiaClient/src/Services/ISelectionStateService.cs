namespace EldeTia.Client.Services;

/// <summary>
/// Service that maintains selection state across view model recreations
/// </summary>
public interface ISelectionStateService
{
    /// <summary>
    /// Current number of selected rows
    /// </summary>
    int SelectedRows { get; }

    /// <summary>
    /// Current total number of rows
    /// </summary>
    int TotalRows { get; }

    /// <summary>
    /// Whether there is a current selection
    /// </summary>
    bool HasSelection { get; }

    /// <summary>
    /// Event raised when selection changes
    /// </summary>
    event Action? SelectionChanged;

    /// <summary>
    /// Update the selection state
    /// </summary>
    /// <param name="selectedRows">Number of selected rows</param>
    /// <param name="totalRows">Total number of rows</param>
    void UpdateSelection(int selectedRows, int totalRows);

    /// <summary>
    /// Clear the selection state
    /// </summary>
    void ClearSelection();
}
