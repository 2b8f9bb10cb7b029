/*
 * Read-only view of a template: its identity, category, component kind, dynamic queries,
 * deployment settings, file names and validity flag.
 */
using System.Collections.Generic;

namespace EldeTia.Database.Template
{
	public interface ITemplateComponent
	{
		string Category { get; }
		string Name { get; }
		ComponentType ComponentType { get; }
		List<string> DynamicQuerys { get; }
		string ComponentId { get; }
		Deployment Deployment { get; }
		string FullFileName { get; }
		string FileName { get; }
		bool IsValid { get; }
	}
}
