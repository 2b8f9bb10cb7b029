using System.Globalization;

using Avalonia.Data.Converters;

using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Client.Converters;

/// <summary>
/// Display text for a file-status badge; the git and TFVC forms of one change share a text.
/// </summary>
public class FileStatusToBadgeTextConverter : IValueConverter
{
    public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
    {
        if( value is not VersionControlFileStatus fileStatus )
            return "Unknown";

        return fileStatus switch
        {
            VersionControlFileStatus.Added or VersionControlFileStatus.FileAdded or VersionControlFileStatus.StagedAdd or VersionControlFileStatus.Add => "Added",
            VersionControlFileStatus.Modified or VersionControlFileStatus.FileModified or VersionControlFileStatus.StagedModify
                or VersionControlFileStatus.StagedEdit or VersionControlFileStatus.Edit => "Modified",
            VersionControlFileStatus.Deleted or VersionControlFileStatus.FileDeleted or VersionControlFileStatus.StagedDelete or VersionControlFileStatus.Delete => "Deleted",
            VersionControlFileStatus.Renamed or VersionControlFileStatus.FileRenamed or VersionControlFileStatus.StagedRename or VersionControlFileStatus.Rename => "Renamed",
            VersionControlFileStatus.TypeChanged or VersionControlFileStatus.FileTypeChanged or VersionControlFileStatus.StagedTypeChange => "Type Change",
            VersionControlFileStatus.StagedBranch or VersionControlFileStatus.Branch => "Branch",
            VersionControlFileStatus.Unmerged or VersionControlFileStatus.Conflict => "Conflict",
            _ => "Unknown"
        };
    }

    public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        => throw new NotImplementedException();
}
