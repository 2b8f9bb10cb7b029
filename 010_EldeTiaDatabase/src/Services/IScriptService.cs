/*
 * Contract for creating an IScript for a template component within a database session; one
 * overload also takes a base path.
 */
namespace EldeTia.Database.Services
{
	using EldeTia.Database.DataScripter;
    using EldeTia.Database.Template;
    using EldeTia.Foundation.Database.Interfaces;

    public interface IScriptService
    {
	    IScript CreateComponentScript(string basePath, IDatabaseSession session, ITemplateComponent templateComponent);
	    IScript CreateComponentScript(IDatabaseSession session, ITemplateComponent templateComponent);
    }
}
