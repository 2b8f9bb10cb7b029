/*
 * Builds the clone identity card in code rather than markup: a rounded border wrapping a
 * single-cell grid whose layers stack a background, a tint shown only while unchanged, and the
 * body with a 3-pixel status stripe beside the content grid. The key and the changed or unchanged
 * chip form the header row, the original value the second row, and the editable value with a
 * revert button the third. Data bindings carry no source, so they resolve against the inherited
 * DataContext and read Key, OriginalValue, Value, IsChanged and RevertCommand from it. Colours
 * come from named resources through BindResource, so brushes follow resource changes instead of
 * being copied once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace EldeTia.Client.Views;

/// <summary>Card for the clone identity: the key in monospace with a changed/unchanged pill,
/// the original value, an editable new value and a revert button shown while the value is changed.</summary>
public partial class CloneIdentitySubView : UserControl
{
    /// <summary>
    /// Avalonia treats the comma-separated names as a fallback chain and uses the first family it
    /// finds installed.
    /// </summary>
    private static readonly FontFamily MonospaceFont = new("Cascadia Mono,Consolas,monospace");

    public CloneIdentitySubView() => InitializeComponent();

    private Control BuildCloneIdentityCard()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 8),
            ClipToBounds = true
        };

        // All children share the one cell and paint in the order they are added, so the tint
        // covers the background and the body sits above both.
        var layers = new Grid();
        card.Child = layers;

        var background = new Border();
        layers.Children.Add(background);
        BindResource(background, Border.BackgroundProperty, "CloneCardBackground");

        var unchangedTint = new Border();
        layers.Children.Add(unchangedTint);
        BindResource(unchangedTint, Border.BackgroundProperty, "CloneCardUnchangedTint");
        // The leading "!" negates the bound boolean, so the tint shows only while IsChanged is
        // false.
        unchangedTint.Bind(Visual.IsVisibleProperty, new Binding("!IsChanged"));

        // The fixed 3-pixel first column holds the stripe; the star column gives the rest of the
        // width to the content.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(3, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };
        layers.Children.Add(body);

        var changedStripe = new Rectangle();
        body.Children.Add(changedStripe);
        // Both stripes share column 0 with opposite IsChanged bindings, so only one of them is
        // visible at a time.
        Grid.SetColumn(changedStripe, 0);
        BindResource(changedStripe, Shape.FillProperty, "CloneCardStripeChanged");
        changedStripe.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));

        var unchangedStripe = new Rectangle();
        body.Children.Add(unchangedStripe);
        Grid.SetColumn(unchangedStripe, 0);
        BindResource(unchangedStripe, Shape.FillProperty, "CloneCardStripeUnchanged");
        unchangedStripe.Bind(Visual.IsVisibleProperty, new Binding("!IsChanged"));

        // The label column is fixed at 80 pixels so labels line up, the value column stretches,
        // and the Auto column is sized to the revert button.
        var content = new Grid
        {
            Margin = new Thickness(14, 10, 12, 10),
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 6,
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        body.Children.Add(content);
        Grid.SetColumn(content, 1);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        content.Children.Add(header);
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, 0);
        // The header spans all three columns, so the chip aligns to the right edge of the card
        // rather than to the value column.
        Grid.SetColumnSpan(header, 3);

        var key = new TextBlock
        {
            FontFamily = MonospaceFont,
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(key);
        Grid.SetColumn(key, 0);
        key.Bind(TextBlock.TextProperty, new Binding("Key"));
        BindResource(key, TextBlock.ForegroundProperty, "CloneCardKeyForeground");

        var changedChip = BuildChip("changed", "CloneCardChipChangedBackground", "CloneCardChipChangedBorder", "CloneCardChipChangedForeground");
        header.Children.Add(changedChip);
        Grid.SetColumn(changedChip, 1);
        changedChip.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));

        var unchangedChip = BuildChip("unchanged", "CloneCardChipUnchangedBackground", "CloneCardChipUnchangedBorder", "CloneCardChipUnchangedForeground");
        header.Children.Add(unchangedChip);
        // Both chips sit in the same cell; their opposite visibility bindings decide which pill is
        // shown.
        Grid.SetColumn(unchangedChip, 1);
        unchangedChip.Bind(Visual.IsVisibleProperty, new Binding("!IsChanged"));

        var originalLabel = new TextBlock
        {
            Text = "Original",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(originalLabel);
        Grid.SetRow(originalLabel, 1);
        Grid.SetColumn(originalLabel, 0);
        BindResource(originalLabel, TextBlock.ForegroundProperty, "CloneCardLabelForeground");

        var originalValue = new SelectableTextBlock
        {
            FontSize = 12,
            FontFamily = MonospaceFont,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(originalValue);
        Grid.SetRow(originalValue, 1);
        Grid.SetColumn(originalValue, 1);
        // Row 1 has no button, so the original value also takes the third column and wraps within
        // the wider space.
        Grid.SetColumnSpan(originalValue, 2);
        originalValue.Bind(TextBlock.TextProperty, new Binding("OriginalValue"));
        BindResource(originalValue, TextBlock.ForegroundProperty, "CloneCardOriginalValueForeground");

        var newLabel = new TextBlock
        {
            Text = "New",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(newLabel);
        Grid.SetRow(newLabel, 2);
        Grid.SetColumn(newLabel, 0);
        BindResource(newLabel, TextBlock.ForegroundProperty, "CloneCardNewLabelForeground");

        var newValue = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(newValue);
        Grid.SetRow(newValue, 2);
        Grid.SetColumn(newValue, 1);
        // TwoWay makes each edit write back to Value, which is what drives IsChanged and, through
        // it, the stripe, chip, tint and revert button.
        newValue.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });

        var revert = new Button
        {
            Margin = new Thickness(6, 0, 0, 0),
            Width = 32,
            Height = 30,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(revert);
        Grid.SetRow(revert, 2);
        Grid.SetColumn(revert, 2);
        revert.Bind(Button.CommandProperty, new Binding("RevertCommand"));
        // The button is hidden while the value matches the original, which leaves the Auto column
        // with zero width.
        revert.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));
        ToolTip.SetTip(revert, "Revert to the original value.");

        var icon = new PathIcon { Width = 16, Height = 16 };
        // The icon is looked up once, at build time, from this control's resource scope; if "Undo"
        // is missing or is not a Geometry, the icon is left without data.
        if (this.TryFindResource("Undo", out var undo))
            icon.Data = undo as Geometry;
        revert.Content = icon;

        return card;
    }

    /// <summary>
    /// Builds a small bordered pill holding fixed text; its background, border and text brushes are
    /// resolved from the three given resource keys.
    /// </summary>
    private static Border BuildChip(string text, string backgroundKey, string borderKey, string foregroundKey)
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(chip, Border.BackgroundProperty, backgroundKey);
        BindResource(chip, Border.BorderBrushProperty, borderKey);

        var label = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        chip.Child = label;
        BindResource(label, TextBlock.ForegroundProperty, foregroundKey);

        return chip;
    }

    /// <summary>
    /// Subscribing to the resource observable pushes the current resource value into the property
    /// and keeps it updated when the resource changes, which a one-time lookup would not do.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
