/*
 * Creates Oracle scripting objects: each call returns a new data or object script built from the
 * given template.
 */
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Oracle.Scripting;
using EldeTia.Templates.Model;

namespace EldeTia.Oracle;

public class OracleScriptingProvider: IOracleScriptingProvider
{
    public IScript CreateDataScriptor(DataTemplate dataComponent, IDatabaseModelService databaseModelService) => new OracleDataScript(dataComponent, databaseModelService);

    public IScript CreateObjectScriptor(ObjectTemplate objectComponent) => new OracleObjectScript(objectComponent);
}
