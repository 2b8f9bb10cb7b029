/*
 * Factory contract that turns a data template, given a database model service, or an object
 * template into a script object.
 */
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Templates.Model;

namespace EldeTia.Database
{
    public interface IScriptingProvider
    {
        IScript CreateDataScriptor(DataTemplate dataTemplate, IDatabaseModelService databaseModelService);
        IScript CreateObjectScriptor(ObjectTemplate objectTemplate);
    }
}
