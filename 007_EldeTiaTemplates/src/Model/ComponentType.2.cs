namespace EldeTia.Templates.Model
{
    /// <summary>
    /// The category of a component.
    /// </summary>
    public enum ComponentType
    {
        /// <summary>
        /// Data and object components each have their own XSD, scaffold and category list in the
        /// template service.
        /// </summary>
        DataComponent,
        ObjectComponent
    }
}
