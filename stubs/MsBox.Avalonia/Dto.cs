// Stands in for MsBox.Avalonia.Dto (MessageBoxStandardParams, MessageBoxCustomParams).
using Avalonia.Controls;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace MsBox.Avalonia.Dto;

public abstract class AbstractMessageBoxParams
{
    public string ContentTitle { get; set; } = string.Empty;
    public string ContentMessage { get; set; } = string.Empty;
    public Icon Icon { get; set; }
    public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterOwner;
}

public class MessageBoxStandardParams : AbstractMessageBoxParams
{
    public ButtonEnum ButtonDefinitions { get; set; } = ButtonEnum.Ok;
}

public class MessageBoxCustomParams : AbstractMessageBoxParams
{
    public IEnumerable<ButtonDefinition> ButtonDefinitions { get; set; } = Array.Empty<ButtonDefinition>();
}
