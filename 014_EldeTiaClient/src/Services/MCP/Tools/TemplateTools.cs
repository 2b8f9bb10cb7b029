/*
 * Exposes MCP tools to list, read, fetch the XSD for, and save XML component templates held by the
 * template service. Reads filter the service's template list and map it into metadata records that
 * also carry each file's last write time from disk. Saving runs a fixed sequence: argument checks,
 * the write-access guard for the Templates category, a check that the resolved path lies under a
 * configured template directory, a createNew-versus-existence check, XSD validation, the write,
 * and a fresh lookup to build the returned metadata. Templates are looked up by case-insensitive
 * comparison of their full file name.
 */
using System.ComponentModel;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using ModelContextProtocol;
using ModelContextProtocol.Server;
namespace EldeTia.Client.Services.MCP.Tools;

[McpServerToolType]
public sealed class TemplateTools
{
    private readonly ITemplateService _templateService;
    /// <summary>
    /// Used only by the write-access guard in SaveTemplate.
    /// </summary>
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;

    public TemplateTools(ITemplateService templateService, IWorkspaceUserSettingsService workspaceUserSettingsService)
    {
        _templateService = templateService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
    }

    [McpServerTool(Name = "list_templates", ReadOnly = true)]
    [Description("Lists templates in the active workspace. Returns metadata only — call get_template to fetch the full XML body of one. Optionally filter by component type or category.")]
    public IReadOnlyList<TemplateMetadata> ListTemplates(
        [Description("Optional filter: 'DataComponent' or 'ObjectComponent'.")] string? type = null,
        [Description("Optional category filter (case-insensitive exact match).")] string? category = null)
    {
        // The filters below are deferred Where clauses, so the list is enumerated once at ToList;
        // an invalid type still throws at once because ParseComponentType runs before its filter
        // is attached.
        IEnumerable<IEldeTiaTemplate> templates = _templateService.GetTemplates();

        if (!string.IsNullOrWhiteSpace(type))
        {
            var componentType = ParseComponentType(type);
            templates = templates.Where(t => t.ComponentType == componentType);
        }

        if (!string.IsNullOrWhiteSpace(category))
        {
            // Templates without a category drop out whenever a category filter is given.
            templates = templates.Where(t =>
                t.Category is not null && t.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
        }

        // Type is the enum name as a string, so sorting puts DataComponent before ObjectComponent,
        // then orders by category and name; null categories sort ahead of non-null ones under the
        // default string comparer.
        return templates
            .Select(MapToMetadata)
            .OrderBy(m => m.Type)
            .ThenBy(m => m.Category)
            .ThenBy(m => m.Name)
            .ToList();
    }

    [McpServerTool(Name = "get_template", ReadOnly = true)]
    [Description("Returns a single template's metadata together with its full XML content.")]
    public async Task<TemplateContent> GetTemplate(
        [Description("Full filesystem path to the template XML file (as returned by list_templates).")] string filePath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new McpException("Required field 'filePath' is missing or empty.");
        }

        // The path must match a template the service already lists. The match is against
        // FullFileName, ignoring case but without normalization, so a relative or differently
        // formatted path to the same file is not found.
        var template = FindTemplateByPath(filePath)
            ?? throw new McpException($"No template found at '{filePath}'.");

        // A listed template whose file is no longer on disk is reported with a different message
        // than an unknown path.
        if (!File.Exists(filePath))
        {
            throw new McpException($"Template file does not exist on disk: '{filePath}'.");
        }

        var xmlContent = await File.ReadAllTextAsync(filePath, cancellationToken);
        return new TemplateContent
        {
            Metadata = MapToMetadata(template),
            XmlContent = xmlContent
        };
    }

    [McpServerTool(Name = "get_template_xsd", ReadOnly = true)]
    [Description("Returns the XSD schema for a template type. Use this to author or validate XML for templates whose root element is <DataComponent> or <ObjectComponent>.")]
    public string GetTemplateXsd(
        [Description("Template type: 'DataComponent' or 'ObjectComponent'.")] string type)
    {
        var componentType = ParseComponentType(type);
        // Any parsed value other than DataComponent falls through to the ObjectComponent schema.
        return componentType switch
        {
            ComponentType.DataComponent => _templateService.GetDataComponentXsd(),
            _ => _templateService.GetObjectComponentXsd(),
        };
    }

    [McpServerTool(Name = "save_template")]
    [Description("Creates or updates a template at the given file path. createNew=true requires that no file exists at the path (use this for new templates); createNew=false requires that the file already exists (use this to modify an existing template). XML is XSD-validated and the file is only written if validation passes. Path must be inside one of the workspace's template directories.")]
    public async Task<TemplateMetadata> SaveTemplate(
        [Description("Full filesystem path of the template. Must be inside a workspace template directory and end with .xml.")] string filePath,
        [Description("Template XML content. Root element must be <DataComponent> or <ObjectComponent>.")] string xmlContent,
        [Description("True to create a new template (fails if file exists); false to update an existing one (fails if file is missing).")] bool createNew,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new McpException("Required field 'filePath' is missing or empty.");
        }

        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            throw new McpException("Required field 'xmlContent' is missing or empty.");
        }

        // Write access and path containment are checked before File.Exists, so a path outside the
        // template directories fails before its existence is tested.
        WriteOperationGuard.RequireWriteAccess(_workspaceUserSettingsService, MCPToolCategory.Templates);
        EnsurePathIsInsideTemplateLocations(filePath);

        // createNew=true with an existing file and createNew=false with a missing file both fail;
        // the other two combinations go on to validation.
        var fileExists = File.Exists(filePath);
        if (createNew && fileExists)
        {
            throw new McpException($"Template already exists at '{filePath}'. Set createNew=false to update it.");
        }
        if (!createNew && !fileExists)
        {
            throw new McpException($"No template exists at '{filePath}'. Set createNew=true to create one.");
        }

        // Validation runs only after the existence checks, and the save happens only if it returns
        // without throwing.
        await ValidateOrThrowAsync(xmlContent, cancellationToken);

        await _templateService.SaveTemplateAsync(filePath, xmlContent, cancellationToken);

        return GetMetadataAfterSave(filePath);
    }

    private async Task ValidateOrThrowAsync(string xmlContent, CancellationToken cancellationToken)
    {
        var validation = await _templateService.ValidateTemplateXmlAsync(xmlContent, cancellationToken: cancellationToken);
        if (validation.IsValid)
        {
            return;
        }

        // At most ten issues are listed. For example, 13 issues give ten lines plus "...and 3 more
        // issue(s)". A line number adds a location prefix, and a missing column is shown as 0.
        var issueLines = validation.Issues
            .Take(10)
            .Select(i =>
            {
                var location = i.Line.HasValue
                    ? $"Line {i.Line.Value}, Position {i.Column ?? 0}: "
                    : string.Empty;
                return $"  - {location}[{i.Severity}] {i.Message}";
            });

        var joined = string.Join("\n", issueLines);
        var more = validation.Issues.Count > 10
            ? $"\n  ...and {validation.Issues.Count - 10} more issue(s)"
            : string.Empty;

        throw new McpException($"Template XML failed XSD validation:\n{joined}{more}");
    }

    private void EnsurePathIsInsideTemplateLocations(string filePath)
    {
        string fullPath;
        try
        {
            // GetFullPath resolves relative segments such as '..' before the comparison, and any
            // exception it throws becomes an McpException naming the path.
            fullPath = Path.GetFullPath(filePath);
        }
        catch (Exception ex)
        {
            throw new McpException($"Invalid file path '{filePath}': {ex.Message}");
        }

        // Roots go through the same normalization, so both sides of StartsWith are full paths.
        var allowedRoots = _templateService.TemplateLocations
            .Select(d => Path.GetFullPath(d.FullName))
            .ToList();

        // With no configured roots every path would fail the check, so this case gets its own
        // message.
        if (allowedRoots.Count == 0)
        {
            throw new McpException("No template locations are configured for the active workspace.");
        }

        // Appending a separator to each root stops a sibling directory with the same prefix from
        // matching; for example, a root of Templates does not admit TemplatesOld\a.xml. It also
        // means the root path itself is rejected. Both separator forms are tried, ignoring case.
        var inside = allowedRoots.Any(loc =>
            fullPath.StartsWith(loc + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            fullPath.StartsWith(loc + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

        if (!inside)
        {
            throw new McpException(
                $"Template path '{fullPath}' is outside the workspace's template directories. " +
                $"Allowed: {string.Join("; ", allowedRoots)}");
        }
    }

    /// <summary>
    /// Calls GetTemplates on every use and returns the first case-insensitive FullFileName match,
    /// or null.
    /// </summary>
    private IEldeTiaTemplate? FindTemplateByPath(string filePath)
    {
        return _templateService.GetTemplates()
            .FirstOrDefault(t => string.Equals(t.FullFileName, filePath, StringComparison.OrdinalIgnoreCase));
    }

    private TemplateMetadata GetMetadataAfterSave(string filePath)
    {
        // Relies on the service listing the template after SaveTemplateAsync. When it does not, a
        // fallback record with Type "Unknown" and IsValid false is built from the file alone,
        // leaving ComponentId, Category and Version unset.
        var saved = FindTemplateByPath(filePath);
        if (saved is not null)
        {
            return MapToMetadata(saved);
        }

        var info = new FileInfo(filePath);
        return new TemplateMetadata
        {
            Name = Path.GetFileNameWithoutExtension(filePath),
            Type = "Unknown",
            FilePath = filePath,
            FileName = info.Name,
            IsValid = false,
            LastModifiedUtc = info.Exists ? info.LastWriteTimeUtc : null
        };
    }

    private static TemplateMetadata MapToMetadata(IEldeTiaTemplate template)
    {
        // A template without a full file name gets an empty FilePath and no timestamp; otherwise
        // the file is checked on disk, and a missing file also leaves LastModifiedUtc null.
        var filePath = template.FullFileName ?? string.Empty;
        DateTime? lastModifiedUtc = null;

        if (!string.IsNullOrEmpty(filePath))
        {
            var info = new FileInfo(filePath);
            if (info.Exists)
            {
                lastModifiedUtc = info.LastWriteTimeUtc;
            }
        }

        // FileName falls back to the last segment of FilePath, which is empty when FilePath is
        // empty.
        return new TemplateMetadata
        {
            ComponentId = template.ComponentId,
            Name = template.Name ?? string.Empty,
            Category = template.Category,
            Type = template.ComponentType.ToString(),
            FilePath = filePath,
            FileName = template.FileName ?? Path.GetFileName(filePath),
            Version = template.Version,
            IsValid = template.IsValid,
            LastModifiedUtc = lastModifiedUtc
        };
    }

    private static ComponentType ParseComponentType(string typeString)
    {
        // Parsing ignores case, so 'datacomponent' is accepted; anything TryParse rejects becomes
        // an McpException naming the two expected values.
        if (Enum.TryParse<ComponentType>(typeString, ignoreCase: true, out var componentType))
        {
            return componentType;
        }

        throw new McpException($"Invalid template type '{typeString}'. Expected 'DataComponent' or 'ObjectComponent'.");
    }
}
