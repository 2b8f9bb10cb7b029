namespace EldeTia.Client.Services;

/// <summary>
/// Provides selection state information for the selection indicator panel
/// </summary>
public interface ISelectionProvider
{
    /// <summary>
    /// Number of selected rows in the grid
    /// </summary>
    int SelectedRows { get; }

    /// <summary>
    /// Total number of rows in the grid
    /// </summary>
    int TotalRows { get; }
}
