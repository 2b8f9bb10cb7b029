using System.Reflection;
using Avalonia.Headless.XUnit;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Services.MCP;
using EldeTia.Client.Services.MCP.Tools;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace EldeTia.Client.Tests;

/// <summary>
/// The MCP host's container as the server service fills it; the server itself stays behind the licence gate.
/// </summary>
public class McpServerTests
{
    [AvaloniaFact]
    public async Task Every_constructor_parameter_of_each_tool_type_the_server_adds_is_registered()
    {
        var (window, _, _) = await TestApp.OpenMainWindowAsync();
        var mcp = Assert.IsType<MCPServerService>(TestApp.Services.GetRequiredService<IMCPServerService>());
        var services = new ServiceCollection();
        mcp.AddMcpServices(services);
        using var provider = services.BuildServiceProvider();

        var added = provider.GetServices<McpServerTool>().Select(t => t.ProtocolTool.Name).ToHashSet();
        var toolTypes = typeof(MCPServerService).Assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<McpServerToolTypeAttribute>() != null
                        && t.GetMethods().Any(m => m.GetCustomAttribute<McpServerToolAttribute>()?.Name is { } name && added.Contains(name)))
            .ToList();

        Assert.Contains(typeof(ReversalScriptTools), toolTypes);
        Assert.All(toolTypes, type => ActivatorUtilities.CreateInstance(provider, type));
        window.Close();
    }
}
