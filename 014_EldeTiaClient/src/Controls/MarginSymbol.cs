/*
 * Immutable set of optional display values: a nullable direction flag, text and two brushes.
 */
using Avalonia.Media;

namespace EldeTia.Client.Controls;

public readonly struct MarginSymbol
{
    public bool? ChevronDirection { get; init; }
    public string? Text { get; init; }
    public IBrush? Brush { get; init; }
    public IBrush? Background { get; init; }
}
