/*
 * Defines two code-built data templates for this view. The first shows a single value as monospace
 * text. The second builds a basket row whose bindings resolve against each item's Selected,
 * IsInBasket, TypeName, Name and QualifiedName properties. Within each row, the remove button is
 * registered under a name so it can be looked up through that row's name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class ComponentView : BaseUserControl<ComponentViewModel>
{
    /// <summary>
    /// The empty Binding has no path, so it binds to the data item itself and shows that item's
    /// string form.
    /// </summary>
    private static readonly FuncDataTemplate<object> ValueTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        FontFamily = new FontFamily("Consolas, Courier New, monospace"),
        FontSize = 12,
        Margin = new Thickness(0, 2, 0, 2)
    });

    private static readonly FuncDataTemplate<object> BasketRowTemplate = new((_, nameScope) =>
    {
        // There are three columns: a fixed 32-pixel column for the checkbox, an Auto column for
        // the type name, and a star column that takes the remaining width for the details.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,Auto,*")
        };

        var selectedCheckBox = new CheckBox
        {
            [!ToggleButton.IsCheckedProperty] = new Binding("Selected"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsInBasket"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0)
        };
        Grid.SetColumn(selectedCheckBox, 0);
        grid.Children.Add(selectedCheckBox);

        var typeText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TypeName"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Width = 120
        };
        Grid.SetColumn(typeText, 1);
        grid.Children.Add(typeText);

        var detailsPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(detailsPanel, 2);
        grid.Children.Add(detailsPanel);

        // The "*,Auto" columns place the name on the left and the remove button after it.
        var namePanel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        detailsPanel.Children.Add(namePanel);

        var nameText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!ToolTip.TipProperty] = new Binding("Name")
        };
        namePanel.Children.Add(nameText);

        var removeButton = new Button
        {
            [!Visual.IsVisibleProperty] = new Binding("IsInBasket"),
            [!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("SystemControlForegroundAccentBrush"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Name = "RemoveFromBasketButton",
            Content = new TextBlock
            {
                Text = "✕ REMOVE",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White
            }
        };
        ToolTip.SetTip(removeButton, "Remove from basket");
        // Registering the button in the template's name scope lets code find it by name inside
        // each generated row.
        nameScope.Register("RemoveFromBasketButton", removeButton);
        Grid.SetColumn(removeButton, 1);
        namePanel.Children.Add(removeButton);

        // The tooltip shows the full qualified name when the dimmed text is trimmed.
        var qualifiedNameText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("QualifiedName"),
            FontSize = 10,
            FontFamily = new FontFamily("Consolas, Courier New, monospace"),
            Opacity = 0.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!ToolTip.TipProperty] = new Binding("QualifiedName")
        };
        detailsPanel.Children.Add(qualifiedNameText);

        return grid;
    });
}
