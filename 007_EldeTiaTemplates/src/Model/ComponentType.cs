namespace EldeTia.Templates.Model
{
    /// <summary>
    /// Names which template shape an IEldeTiaTemplate instance is.
    /// </summary>
    public enum ComponentType
    {
        DataComponent,
        ObjectComponent,
    }
}
