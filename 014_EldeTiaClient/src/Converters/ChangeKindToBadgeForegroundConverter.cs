/*
 * Picks the badge text brush for a change kind by choosing a base colour and letting
 * BadgeColors.ForegroundFor return the matching foreground. Values that are not change kinds get
 * white.
 */
using System.Globalization;

using Avalonia.Data.Converters;

using EldeTia.VersionControl.VersionControl;

using Colors = Avalonia.Media.Colors;
using Color = Avalonia.Media.Color;
using Brushes = Avalonia.Media.Brushes;

namespace EldeTia.Client.Converters;

public class ChangeKindToBadgeForegroundConverter : IValueConverter
{
    public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
    {
        if( value is not VersionControlChangeKind fileStatus )
            return Brushes.White;

        // Only Modified selects Yellow; every other kind, including Added, Deleted and Renamed,
        // passes Gray to ForegroundFor.
        Color badgeColor = fileStatus switch
        {
            VersionControlChangeKind.Modified => BadgeColors.Yellow,
            _                                 => BadgeColors.Gray
        };

        return BadgeColors.ForegroundFor( badgeColor );
    }

    public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        => throw new NotImplementedException();
}
