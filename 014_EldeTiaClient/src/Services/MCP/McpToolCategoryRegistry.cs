using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.MCP.Tools;
using EldeTia.Client.Services.MCP.TaskTracking;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// Manifest mapping MCP tool classes/methods to the user-facing tool categories they
/// belong to.
/// </summary>
/// <remarks>
/// When you add a new tool method or class, register it here too:
/// - Read tools and discovery tools → <see cref="MCPToolCategory.Components"/>.
/// - Authoring/write tools over the object repository → <see cref="MCPToolCategory.ComponentAuthoring"/>.
/// - Tools that access a live database → <see cref="MCPToolCategory.DatabaseAccess"/>.
/// - Deployment / execution tools → <see cref="MCPToolCategory.Deployment"/>.
/// - Tools over the template repository → <see cref="MCPToolCategory.Templates"/>.
/// - Task Tracking tools → <see cref="MCPToolCategory.TaskTracking"/>.
/// </remarks>
internal static class McpToolCategoryRegistry
{
	/// <summary>
	/// Default category by tool-class Type. The category is class-scoped — split a class
	/// only if its methods genuinely belong to different categories.
	/// </summary>
	public static readonly IReadOnlyDictionary<Type, MCPToolCategory> ByType = new Dictionary<Type, MCPToolCategory>
	{
		[typeof(ComponentTools)]              = MCPToolCategory.Components,
		[typeof(MetadataTools)]               = MCPToolCategory.Components,
		[typeof(DependencyTools)]             = MCPToolCategory.Components,
		[typeof(ComparisonTools)]             = MCPToolCategory.Components,
		[typeof(ExtractionTools)]             = MCPToolCategory.ComponentAuthoring,
		[typeof(ManagementTools)]             = MCPToolCategory.ComponentAuthoring,
		[typeof(DraftTools)]                  = MCPToolCategory.ComponentAuthoring,
		[typeof(BasketTools)]                 = MCPToolCategory.ComponentAuthoring,
		[typeof(ConnectionTools)]             = MCPToolCategory.DatabaseAccess,
		[typeof(DatabaseTools)]               = MCPToolCategory.DatabaseAccess,
		[typeof(ExecutionTools)]              = MCPToolCategory.Deployment,
		[typeof(ReversalScriptTools)]         = MCPToolCategory.Deployment,
		[typeof(DeploymentFileTools)]         = MCPToolCategory.Deployment,
		[typeof(TemplateTools)]               = MCPToolCategory.Templates,
		[typeof(TaskTrackingCapabilitiesTools)] = MCPToolCategory.TaskTracking,
		[typeof(TaskTrackingMetadataTools)]     = MCPToolCategory.TaskTracking,
		[typeof(TaskTrackingCrudTools)]         = MCPToolCategory.TaskTracking,
		[typeof(TaskTrackingWorkflowTools)]     = MCPToolCategory.TaskTracking,
	};

	/// <summary>
	/// Category by <see cref="ModelContextProtocol.Server.McpServerToolAttribute.Name"/>.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, MCPToolCategory> ByToolName =
		new Dictionary<string, MCPToolCategory>(StringComparer.OrdinalIgnoreCase)
	{
		["list_components"]                = MCPToolCategory.Components,
		["get_component_content"]          = MCPToolCategory.Components,
		["get_component_metadata"]         = MCPToolCategory.Components,
		["get_workspace_info"]             = MCPToolCategory.Components,
		["metadata_table"]                 = MCPToolCategory.Components,
		["get_dependencies"]               = MCPToolCategory.Components,
		["compare_component"]              = MCPToolCategory.Components,
		["extract_components"]             = MCPToolCategory.ComponentAuthoring,
		["delete_component"]               = MCPToolCategory.ComponentAuthoring,
		["list_drafts"]                    = MCPToolCategory.ComponentAuthoring,
		["process_draft"]                  = MCPToolCategory.ComponentAuthoring,
		["get_basket"]                     = MCPToolCategory.ComponentAuthoring,
		["update_basket"]                  = MCPToolCategory.ComponentAuthoring,
		["import_basket_from_task"]        = MCPToolCategory.ComponentAuthoring,
		["list_saved_connections"]        = MCPToolCategory.DatabaseAccess,
		["get_database_context"]          = MCPToolCategory.DatabaseAccess,
		["get_database_schema"]           = MCPToolCategory.DatabaseAccess,
		["get_table_details"]             = MCPToolCategory.DatabaseAccess,
		["execute_sql"]                   = MCPToolCategory.DatabaseAccess,
		["execute_script"]               = MCPToolCategory.Deployment,
		["generate_reversal_scripts"]     = MCPToolCategory.Deployment,
		["get_deployment_file_storage_info"] = MCPToolCategory.Deployment,
		["manage_deployment_file"]            = MCPToolCategory.Deployment,
		["list_templates"]                 = MCPToolCategory.Templates,
		["get_template"]                   = MCPToolCategory.Templates,
		["get_template_xsd"]               = MCPToolCategory.Templates,
		["save_template"]                  = MCPToolCategory.Templates,
		["get_task_tracking_capabilities"] = MCPToolCategory.TaskTracking,
		["get_task_tracking_metadata"]     = MCPToolCategory.TaskTracking,
		["get_available_transitions"]      = MCPToolCategory.TaskTracking,
		["get_current_user"]               = MCPToolCategory.TaskTracking,
		["lookup_user"]                    = MCPToolCategory.TaskTracking,
		["run_query"]                      = MCPToolCategory.TaskTracking,
		["search_tasks"]                   = MCPToolCategory.TaskTracking,
		["get_task"]                       = MCPToolCategory.TaskTracking,
		["create_task"]                    = MCPToolCategory.TaskTracking,
		["update_task"]                    = MCPToolCategory.TaskTracking,
		["transition_task"]                = MCPToolCategory.TaskTracking,
		["manage_task_comments"]           = MCPToolCategory.TaskTracking,
		["link_tasks"]                     = MCPToolCategory.TaskTracking,
	};

	/// <summary>Categories that contain write operations.</summary>
	public static readonly IReadOnlySet<MCPToolCategory> CategoriesWithWrites = new HashSet<MCPToolCategory>
	{
		MCPToolCategory.ComponentAuthoring,
		MCPToolCategory.DatabaseAccess,
		MCPToolCategory.Deployment,
		MCPToolCategory.Templates,
		MCPToolCategory.TaskTracking,
	};
}
