using System.ComponentModel;

namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// One changed path: git's two-letter status split into its staged and unstaged sides.
/// </summary>
public class VersionControlStatusEntry(string filePath) : INotifyPropertyChanged
{
    private bool _isSelected;

    public string FilePath { get; set; } = filePath;
    public VersionControlFileStatus FileStatus { get; set; }
    public VersionControlFileStatus StagedFileStatus { get; set; }
    public VersionControlChangeKind ChangeKind { get; set; }
    public bool IsStaged { get; set; }
    public bool IsUnStaged { get; set; }

    /// <summary>
    /// Whether the entry is ticked for the next check-in.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public override string ToString() => FilePath;
}
