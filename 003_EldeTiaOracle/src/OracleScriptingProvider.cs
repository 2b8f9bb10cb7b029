/*
 * Creates Oracle-specific script builders for data components and object components, returning
 * each new instance behind IScript so callers never see the Oracle types.
 */
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using EldeTia.Oracle.Core.Scripting;
using EldeTia.Oracle.Scripting;

namespace EldeTia.Oracle
{
    public class OracleScriptingProvider : IOracleScriptingProvider
    {
        /// <summary>
        /// Every call constructs a fresh script with nothing cached, and the model service is
        /// passed straight through to it.
        /// </summary>
        public IScript CreateDataScriptor(DataComponent dataComponent, IDatabaseModelService databaseModelService)
        {
            return new OracleDataScript(dataComponent,databaseModelService);
        }

        public IScript CreateObjectScriptor(ObjectComponent objectComponent)
        {
            return new OracleObjectScript(objectComponent);
        }
    }
}
