/*
 * Contract for loading template components, either all from a directory or one from a file path.
 */
using System.Collections.Generic;

namespace EldeTia.Database.Services
{
	using EldeTia.Database.Template;

	public interface IComponentService
	{
		void LoadTemplates(string dirPath, out List<ITemplateComponent> components);
		ITemplateComponent LoadTemplate(string filePath);
	}
}
