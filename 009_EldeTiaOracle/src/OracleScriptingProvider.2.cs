using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Oracle.Scripting;
using EldeTia.Templates.Model;

namespace EldeTia.Oracle;

/// <summary>
/// Factory for the Oracle scripters; each call returns a new instance, so no state is shared
/// between scripts.
/// </summary>
public class OracleScriptingProvider : IOracleScriptingProvider {
    /// <summary>
    /// Returns a new Data Scripter instance using the provided data component
    /// and model service.
    /// </summary>
    public IScript CreateDataScriptor(DataTemplate dataComponent, IDatabaseModelService databaseModelService) => new OracleDataScript(dataComponent, databaseModelService);

    /// <summary>
    /// Returns a new instance of the Object Processor using the
    /// provided object component.
    /// </summary>
    public IScript CreateObjectScriptor(ObjectTemplate objectComponent) => new OracleObjectScript(objectComponent);
}
