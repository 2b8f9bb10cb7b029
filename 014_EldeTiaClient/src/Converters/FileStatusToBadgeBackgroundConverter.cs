using System.Globalization;

using Avalonia.Data.Converters;
using Avalonia.Media;

using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Client.Converters;

/// <summary>
/// Badge fill per file status; yellow only for the three statuses FileStatusToBadgeForegroundConverter
/// gives black text.
/// </summary>
public class FileStatusToBadgeBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not VersionControlFileStatus fileStatus)
            return new SolidColorBrush(BadgeColors.Gray);

        var badgeColor = fileStatus switch
        {
            VersionControlFileStatus.Modified or VersionControlFileStatus.StagedDelete or VersionControlFileStatus.StagedModify => BadgeColors.Yellow,
            VersionControlFileStatus.Added or VersionControlFileStatus.FileAdded or VersionControlFileStatus.StagedAdd or VersionControlFileStatus.Add => BadgeColors.Green,
            VersionControlFileStatus.Deleted or VersionControlFileStatus.FileDeleted or VersionControlFileStatus.Delete => BadgeColors.Red,
            VersionControlFileStatus.Renamed or VersionControlFileStatus.FileRenamed or VersionControlFileStatus.StagedRename or VersionControlFileStatus.Rename => BadgeColors.Cyan,
            VersionControlFileStatus.FileModified or VersionControlFileStatus.StagedEdit or VersionControlFileStatus.Edit => BadgeColors.Blue,
            VersionControlFileStatus.StagedBranch or VersionControlFileStatus.Branch => BadgeColors.Purple,
            VersionControlFileStatus.Unmerged or VersionControlFileStatus.Conflict => BadgeColors.Orange,
            _ => BadgeColors.Gray
        };

        return new SolidColorBrush(badgeColor);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
