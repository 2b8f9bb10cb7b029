// Stands in for MsBox.Avalonia.Models.ButtonDefinition.
namespace MsBox.Avalonia.Models;

public class ButtonDefinition
{
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsCancel { get; set; }
}
