/*
 * Mutable holder for a modal flag, a name and an untyped data payload.
 */
namespace EldeTia.Client.Contracts.Contexts;

public class VisualizerContext
{
	public bool IsModal { get; set; } = false;
	public string Name { get; set; } = string.Empty;
	public object? Data { get; set; } = null;

	public VisualizerContext() { }
}
