/*
 * Builds the view for reviewing cloned dependency values and gives its view model a way to copy
 * text to the clipboard. The constructor loads the XAML, then listens for DataContext changes so
 * that any CloneDependenciesSubViewModel it receives gets a clipboard delegate.
 * BuildDependencyCard assembles one card in code: a stripe, a header with state chips, the
 * original value, an editable new value and a revert button. Every data binding resolves against
 * the card's DataContext, which is expected to expose Key, IsChanged, OriginalValue, NewValue and
 * RevertCommand. Brushes come from named resources through BindResource, and CreateStateChip
 * derives its three resource keys from one prefix.
 */
namespace EldeTia.Client.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using EldeTia.Client.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

public partial class CloneDependenciesSubView : UserControl
{
    public CloneDependenciesSubView()
    {
        // The XAML has to load before anything else touches the control tree built from it.
        AvaloniaXamlLoader.Load(this);

        // The handler receives the view whose DataContext changed as x, so the delegate below
        // resolves the clipboard for that instance. A DataContext of any other type is ignored.
        var dataContextSubscription = DataContextProperty.Changed.AddClassHandler<CloneDependenciesSubView>((x, e) =>
        {
            if (e.NewValue is CloneDependenciesSubViewModel viewModel)
            {
                viewModel.SetCopyTextAction(async clipboardText =>
                {
                    // The top level is looked up when the delegate runs, not when it is set. A
                    // view that is detached at that moment, or a top level with no clipboard,
                    // makes the copy a silent no-op.
                    var topLevel = TopLevel.GetTopLevel(x);
                    if (topLevel?.Clipboard is not null)
                    {
                        await topLevel.Clipboard.SetTextAsync(clipboardText);
                    }
                });
            }
        });
    }

    private Control BuildDependencyCard()
    {
        var monoFont = new FontFamily("Cascadia Mono,Consolas,monospace");

        var background = new Border();
        // The content grid below stacks background, tint and layout in one cell, with later
        // children drawn on top; the tint therefore lightens only unchanged cards.
        BindResource(background, Border.BackgroundProperty, "CloneCardBackground");

        var unchangedTint = new Border();
        BindResource(unchangedTint, Border.BackgroundProperty, "CloneCardUnchangedTint");
        // The leading "!" is Avalonia's negation syntax, so the tint shows exactly when IsChanged
        // is false.
        unchangedTint.Bind(Visual.IsVisibleProperty, new Binding("!IsChanged"));

        // Both stripes sit in the 3-pixel first column of the layout grid, and their opposite
        // IsChanged bindings leave exactly one of them visible.
        var changedStripe = new Rectangle();
        Grid.SetColumn(changedStripe, 0);
        BindResource(changedStripe, Shape.FillProperty, "CloneCardStripeChanged");
        changedStripe.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));

        var unchangedStripe = new Rectangle();
        Grid.SetColumn(unchangedStripe, 0);
        BindResource(unchangedStripe, Shape.FillProperty, "CloneCardStripeUnchanged");
        unchangedStripe.Bind(Visual.IsVisibleProperty, new Binding("!IsChanged"));

        var keyText = new TextBlock
        {
            FontFamily = monoFont,
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(keyText, 0);
        keyText.Bind(TextBlock.TextProperty, new Binding("Key"));
        BindResource(keyText, TextBlock.ForegroundProperty, "CloneCardKeyForeground");

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, 0);
        // The header spans all three detail columns; its key text fills the star column, and both
        // chips share the Auto column, where only one is visible at a time.
        Grid.SetColumnSpan(header, 3);
        header.Children.Add(keyText);
        header.Children.Add(CreateStateChip("changed", "CloneCardChipChanged", "IsChanged"));
        header.Children.Add(CreateStateChip("unchanged", "CloneCardChipUnchanged", "!IsChanged"));

        var originalLabel = new TextBlock
        {
            Text = "Original",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(originalLabel, 1);
        Grid.SetColumn(originalLabel, 0);
        BindResource(originalLabel, TextBlock.ForegroundProperty, "CloneCardLabelForeground");

        var originalValue = new SelectableTextBlock
        {
            FontSize = 12,
            FontFamily = monoFont,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(originalValue, 1);
        Grid.SetColumn(originalValue, 1);
        // The original value spans into the third column because that row has no revert button.
        Grid.SetColumnSpan(originalValue, 2);
        originalValue.Bind(TextBlock.TextProperty, new Binding("OriginalValue"));
        BindResource(originalValue, TextBlock.ForegroundProperty, "CloneCardOriginalValueForeground");

        var newLabel = new TextBlock
        {
            Text = "New",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(newLabel, 2);
        Grid.SetColumn(newLabel, 0);
        BindResource(newLabel, TextBlock.ForegroundProperty, "CloneCardNewLabelForeground");

        var newValue = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(newValue, 2);
        Grid.SetColumn(newValue, 1);
        // Two-way binding writes edits straight back to NewValue on the item.
        newValue.Bind(TextBox.TextProperty, new Binding("NewValue") { Mode = BindingMode.TwoWay });

        var undoIcon = new PathIcon { Width = 16, Height = 16 };
        // This is a one-time lookup from this view, unlike BindResource. If the key is missing or
        // is not a Geometry, the `as` cast leaves Data null and the button shows no icon.
        if (this.TryFindResource("Undo", out var undo))
        {
            undoIcon.Data = undo as Geometry;
        }

        var revertButton = new Button
        {
            Margin = new Thickness(6, 0, 0, 0),
            Width = 32,
            Height = 30,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = undoIcon
        };
        Grid.SetRow(revertButton, 2);
        Grid.SetColumn(revertButton, 2);
        revertButton.Bind(Button.CommandProperty, new Binding("RevertCommand"));
        // The revert button is shown only while the value differs, matching the "changed" chip.
        revertButton.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));
        ToolTip.SetTip(revertButton, "Revert to the original value.");

        var details = new Grid
        {
            Margin = new Thickness(12, 8, 10, 8),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 4,
            ColumnDefinitions = new ColumnDefinitions("70,*,Auto")
        };
        Grid.SetColumn(details, 1);
        details.Children.Add(header);
        details.Children.Add(originalLabel);
        details.Children.Add(originalValue);
        details.Children.Add(newLabel);
        details.Children.Add(newValue);
        details.Children.Add(revertButton);

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*") };
        layout.Children.Add(changedStripe);
        layout.Children.Add(unchangedStripe);
        layout.Children.Add(details);

        var content = new Grid();
        content.Children.Add(background);
        content.Children.Add(unchangedTint);
        content.Children.Add(layout);

        return new Border
        {
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 6),
            ClipToBounds = true,
            Child = content
        };
    }

    /// <summary>
    /// Keys are built by suffixing the prefix. For example, "CloneCardChipChanged" yields
    /// "CloneCardChipChangedForeground", "CloneCardChipChangedBackground" and
    /// "CloneCardChipChangedBorder".
    /// </summary>
    private static Border CreateStateChip(string text, string resourcePrefix, string visibilityPath)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(label, TextBlock.ForegroundProperty, resourcePrefix + "Foreground");

        var chip = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = label
        };
        Grid.SetColumn(chip, 1);
        BindResource(chip, Border.BackgroundProperty, resourcePrefix + "Background");
        BindResource(chip, Border.BorderBrushProperty, resourcePrefix + "Border");
        chip.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return chip;
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the target's place in the tree and pushes new
    /// values when the resource changes. Binding to it rather than reading a resource once lets
    /// brushes follow theme switches.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
