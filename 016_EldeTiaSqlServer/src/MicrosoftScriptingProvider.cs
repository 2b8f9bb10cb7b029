/*
 * Hands out the SMO-backed scripters: a data template becomes a MicrosoftDataScript tied to the
 * given model service, and an object template becomes a MicrosoftObjectScript; each call builds a
 * new instance.
 */
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Templates.Model;

namespace EldeTia.SqlServer;

/// <devdoc>
///		<para>Microsoft-specific scripting provider (using SMO).</para>
///	</devdoc>
public class MicrosoftScriptingProvider : IMicrosoftScriptingProvider
{
	#region public methods

	public IScript CreateDataScriptor(DataTemplate dataTemplate, IDatabaseModelService databaseModelService)
	{
		return new EldeTia.SqlServer.Scripting.MicrosoftDataScript(dataTemplate, databaseModelService);
	}


	public IScript CreateObjectScriptor(ObjectTemplate objectComponent)
	{
		// Unlike the data scriptor, this one takes only the template and no model service.
		return new EldeTia.SqlServer.Scripting.MicrosoftObjectScript(objectComponent);
	}


	#endregion
}
