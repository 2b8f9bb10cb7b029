/*
 * Picks the badge text brush for a file status by choosing a base colour and passing it to
 * BadgeColors.ForegroundFor. Values that are not file statuses get white, and conversion back is
 * not supported.
 */
using System.Globalization;

using Avalonia.Data.Converters;

using EldeTia.VersionControl.VersionControl;

using Colors = Avalonia.Media.Colors;
using Color = Avalonia.Media.Color;
using Brushes = Avalonia.Media.Brushes;

namespace EldeTia.Client.Converters;

public class FileStatusToBadgeForegroundConverter : IValueConverter
{
    public object Convert( object value, Type targetType, object parameter, CultureInfo culture)
    {
        if( value is not VersionControlFileStatus fileStatus )
            return Brushes.White;

        // Modified, StagedDelete and StagedModify share the yellow base; every other status uses
        // gray.
        Color badgeColor = fileStatus switch
        {
            VersionControlFileStatus.Modified     => BadgeColors.Yellow,
            VersionControlFileStatus.StagedDelete => BadgeColors.Yellow,
            VersionControlFileStatus.StagedModify => BadgeColors.Yellow,
            _                                     => BadgeColors.Gray
        };

        return BadgeColors.ForegroundFor( badgeColor );
    }

    public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        => throw new NotImplementedException();
}
