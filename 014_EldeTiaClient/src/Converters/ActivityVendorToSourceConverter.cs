/*
 * Maps an ActivityVendor value to an image for binding: Azure, Git and Jira each pick their own
 * packaged PNG URI, every other vendor value falls back to the Tasks image, and the chosen URI is
 * loaded through VcsAssetHelper. Input that is not an ActivityVendor yields null.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using EldeTia.Common;

namespace EldeTia.Client.Converters
{
    public class ActivityVendorToSourceConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not ActivityVendor vendor)
                return null;

            var uri = vendor switch
            {
                ActivityVendor.Azure => "avares://EldeTia.Client/Assets/Azure.png",
                ActivityVendor.Git => "avares://EldeTia.Client/Assets/Git.png",
                ActivityVendor.Jira => "avares://EldeTia.Client/Assets/Jira.png",
                _ => "avares://EldeTia.Client/Assets/Tasks.png"
            };
            
            return VcsAssetHelper.LoadAsset(uri);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // One-way only: writing a value back from the view throws.
            throw new NotImplementedException();
        }
    }
}
