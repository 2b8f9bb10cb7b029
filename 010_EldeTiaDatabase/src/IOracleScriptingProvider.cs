namespace EldeTia.Database
{
    /// <summary>The Oracle scripting provider, registered under its own name beside the SQL Server one.</summary>
    public interface IOracleScriptingProvider : IScriptingProvider
    {
    }
}
