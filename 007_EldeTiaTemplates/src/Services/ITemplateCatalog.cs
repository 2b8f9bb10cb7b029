using System.Collections.Generic;

namespace EldeTia.Templates.Services;

/// <summary>
/// Read-only access to the loaded component catalog.
/// </summary>
public interface ITemplateCatalog
{
	/// <summary>
	/// Returns supported templates only; unsupported ones come from GetUnsupportedTemplates.
	/// </summary>
	IEnumerable<IEldeTiaTemplate> GetTemplatesByCategory(string category);
	IEnumerable<IEldeTiaTemplate> GetTemplates();
	IEnumerable<IEldeTiaTemplate> GetUnsupportedTemplates();
	/// <summary>
	/// A catalog without a prebuilt index answers null, and callers search it instead.
	/// </summary>
	TemplateArtifactIndex? ArtifactIndex => null;
}
