/*
 * Turns a change kind into its badge label. Values that are not change kinds, and enum values with
 * no listed case, both read "Unknown". Conversion back is not supported.
 */
using System.Globalization;

using Avalonia.Data.Converters;

using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Client.Converters;

public class ChangeKindToBadgeTextConverter : IValueConverter
{
    public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
    {
        if( value is not VersionControlChangeKind fileStatus )
            return "Unknown";

        // TypeChange is the only case whose label differs from its enum name; it is shown as the
        // two words "Type Change".
        return fileStatus switch
        {
            VersionControlChangeKind.Added      => "Added",
            VersionControlChangeKind.Modified   => "Modified",
            VersionControlChangeKind.Deleted    => "Deleted",
            VersionControlChangeKind.Renamed    => "Renamed",
            VersionControlChangeKind.TypeChange => "Type Change",
            _                                   => "Unknown"
        };
    }

    public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        => throw new NotImplementedException();
}
