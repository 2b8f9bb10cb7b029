namespace EldeTia.Common.Utils;

public static class PathUtils
{
    /// <summary>
    /// The product's folder under the user's application data, or null when the system names none.
    /// </summary>
    public static string? GetApplicationDataDirectory()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return string.IsNullOrEmpty(appData) ? null : Path.Combine(appData, ProductInfo.Product);
    }
}
