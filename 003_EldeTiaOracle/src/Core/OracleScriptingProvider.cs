/*
 * Factory for Oracle scripting objects. A data component gets an OracleDataScript bound to the
 * given model service, and an object component gets an OracleObjectScript. Every call builds a new
 * instance.
 */
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using EldeTia.Database.Template.Manager;
using EldeTia.Oracle.Core.Scripting;

namespace EldeTia.Oracle.Core
{
    public class OracleScriptingProvider : IOracleScriptingProvider
    {
        public IScript CreateDataScriptor(DataComponent dataComponent, IDatabaseModelService databaseModelService)
        {
            return new OracleDataScript(dataComponent, databaseModelService);
        }

        public IScript CreateObjectScriptor(ObjectComponent objectComponent)
        {
            return new OracleObjectScript(objectComponent);
        }
    }
}
