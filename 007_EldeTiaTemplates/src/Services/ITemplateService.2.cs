/*
 * Extends the read-only catalog with loading, reloading and editing of component templates.
 * Initialize takes the workspace and optional personal template directories; single-file reloads
 * raise TemplateReloaded with a string, pending reloads can be awaited with a timeout, and file
 * watching can be paused and resumed. It also supplies XSD schemas and scaffold XML for both
 * component types, validates XML text and saves it to a file path.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EldeTia.Common.Workspace;
using EldeTia.Templates.Model;

namespace EldeTia.Templates.Services;

public interface ITemplateService : ITemplateCatalog
{
	void Initialize(IWorkspace workspace, IReadOnlyCollection<DirectoryInfo>? personalTemplateDirectories = null);

	IEnumerable<string> DataComponentCategories { get; }
	IEnumerable<string> ObjectComponentCategories { get; }
	IEnumerable<DirectoryInfo> TemplateLocations { get; }

	void ReloadTemplate(string templateFilePath);
	event System.Action<string>? TemplateReloaded;

	bool HasPendingReloads { get; }
	Task<bool> WaitForPendingReloadsAsync(System.TimeSpan timeout);
	void SuppressFileWatching();
	void ResumeFileWatching();

	CategoryIconConfig? GetCategoryIconConfig(string category);
	string GetDataComponentXsd();
	string GetObjectComponentXsd();
	string GetDataComponentScaffoldXml();
	string GetObjectComponentScaffoldXml();
	Task<TemplateValidationResult> ValidateTemplateXmlAsync(string xmlContent, ComponentType? type = null, System.Threading.CancellationToken cancellationToken = default);
	Task SaveTemplateAsync(string filePath, string xmlContent, System.Threading.CancellationToken cancellationToken = default);
}
