/*
 * Hands out SQL Server script generators: a data script built from a data template and the
 * database model service, or an object script built from an object template alone.
 */
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.SqlServer.Scripting;
using EldeTia.Templates.Model;

namespace EldeTia.SqlServer;

/// <summary>
/// Microsoft SQL Server scripting provider implementation.
/// </summary>
public class MicrosoftScriptingProvider : IMicrosoftScriptingProvider
{
    /// <inheritdoc/>
    public IScript CreateDataScriptor(DataTemplate dataTemplate, IDatabaseModelService databaseModelService)
    {
        // Each call returns a new script object, and the provider keeps no fields, so callers
        // share no state through it.
        return new MicrosoftDataScript(dataTemplate, databaseModelService);
    }

    /// <inheritdoc/>
    public IScript CreateObjectScriptor(ObjectTemplate objectComponent)
    {
        return new MicrosoftObjectScript(objectComponent);
    }
}
