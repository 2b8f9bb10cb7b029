namespace EldeTia.Database
{
    /// <summary>The SQL Server scripting provider, registered under its own name beside the Oracle one.</summary>
    public interface IMicrosoftScriptingProvider : IScriptingProvider
    {
    }
}
