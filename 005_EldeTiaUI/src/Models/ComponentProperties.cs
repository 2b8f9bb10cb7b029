namespace EldeTia.UI.Models
{
    /// <summary>
    /// Properties related to ComponentProxy
    /// </summary>
    public static class ComponentProperties
    {
        /// <summary>
        /// Property name string used to identify this property by name. It must match the exact
        /// property name.
        /// </summary>
        public const string RelativeFileName = "RelativeFileName";
    }
}
