namespace EldeTia.Templates.Model
{
    /// <summary>
    /// How a recursion/cycle target table's own definition is stored in the XML: inline
    /// in the component itself, or <see cref="Shared"/> (defined once and referenced from
    /// every recursive subtree).
    /// </summary>
    public enum DefinitionStorage
    {
        /// <summary>
        /// Inline is the zero member, so an unset value means inline.
        /// </summary>
        Inline,
        Shared,
    }
}
