using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// Centralized pre-flight check for tools that mutate server state.
/// Call <see cref="RequireWriteAccess"/> at the top of any write-capable
/// MCP tool method so the policy lives in one place.
/// </summary>
public static class WriteOperationGuard
{
	/// <summary>
	/// Throws <see cref="ModelContextProtocol.McpException"/> unless both the workspace-level
	/// write toggle AND the per-category toggle for <paramref name="category"/> are on.
	/// </summary>
	public static void RequireWriteAccess(
		IWorkspaceUserSettingsService workspaceUserSettingsService,
		MCPToolCategory category)
	{
		// Settings and Mcp are dereferenced without null checks, so this requires an active
		// workspace with MCP preferences loaded.
		var preferences = workspaceUserSettingsService.Settings.Mcp;
		// The workspace toggle is checked first so its message names the master switch even when
		// the category is also off; both must be on to pass.
		if (!preferences.EnableWriteOperations)
		{
			throw new ModelContextProtocol.McpException(
				"Write operations are disabled. Enable 'Allow write access' for this workspace in " +
				"EldeTia preferences.");
		}

		// Per-category writes are consulted only after the workspace switch passes, so enabling a
		// category alone never grants write access.
		if (!preferences.Categories.ForCategory(category).AllowWrites)
		{
			throw new ModelContextProtocol.McpException(
				$"Write operations for the '{category}' category are disabled in this workspace. " +
				"Enable them in EldeTia preferences → MCP Server → Tool Categories.");
		}
	}
}
