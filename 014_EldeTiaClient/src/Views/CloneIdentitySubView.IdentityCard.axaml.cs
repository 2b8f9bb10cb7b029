/*
 * Builds the visual tree for one alternate-key card in code, and every control binds by name to
 * members of the card's data context. BuildIdentityCard layers a background, a tint and a status
 * stripe, then lays out a header, an original-value row and a new-value row with up to three icon
 * buttons. Brushes come from resource keys through SetResource. Icon geometry is looked up first
 * from this view, then from the application. Elements paired on a flag and its negation show one
 * member of each pair at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace EldeTia.Client.Views;

/// <summary>
/// One stacked alternate-key card in the clone view. It shows the key name with a changed or
/// unchanged chip, the original value, and an editable new value. Beside the new value sit a
/// Revert button, a Regenerate button and a shared-link toggle for the key's linked variables.
/// </summary>
public partial class CloneIdentitySubView : UserControl
{
    /// <summary>
    /// Avalonia reads the comma-separated names as an ordered fallback list, so the text uses the
    /// first family that is installed.
    /// </summary>
    private const string MonospaceFonts = "Cascadia Mono,Consolas,monospace";

    /// <summary>
    /// Returns a fresh card on each call. All bindings are relative, so the card only shows data
    /// once its DataContext has KeyName, OriginalValue, Value, IsChanged and the other members
    /// named below.
    /// </summary>
    private Control BuildIdentityCard()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 8),
            ClipToBounds = true,
        };
        // The card's own visibility follows the item's IsVisible, so a hidden item also stops
        // taking up its 8-pixel bottom margin.
        card.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var root = new Grid();
        card.Child = root;

        // Children of one Grid cell draw in the order they are added, so the background goes first
        // and the tint added after it paints over it.
        var background = new Border();
        SetResource(background, Border.BackgroundProperty, "CloneCardBackground");
        root.Children.Add(background);

        var unchangedTint = new Border();
        SetResource(unchangedTint, Border.BackgroundProperty, "CloneCardUnchangedTint");
        // The tint shows only for unchanged keys, which sets them apart from edited ones.
        unchangedTint.Bind(Visual.IsVisibleProperty, new Binding("!IsChanged"));
        root.Children.Add(unchangedTint);

        // Column 0 is a fixed 3-pixel strip for the status stripe, and column 1 takes the rest of
        // the width for the content.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*") };
        root.Children.Add(layout);

        var changedStripe = new Rectangle();
        Grid.SetColumn(changedStripe, 0);
        SetResource(changedStripe, Shape.FillProperty, "CloneCardStripeChanged");
        changedStripe.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));
        layout.Children.Add(changedStripe);

        var unchangedStripe = new Rectangle();
        Grid.SetColumn(unchangedStripe, 0);
        SetResource(unchangedStripe, Shape.FillProperty, "CloneCardStripeUnchanged");
        // The two stripes share column 0 and bind to opposite flags, so a changed key shows one
        // fill and an unchanged key shows the other.
        unchangedStripe.Bind(Visual.IsVisibleProperty, new Binding("!IsChanged"));
        layout.Children.Add(unchangedStripe);

        // Column 0 (80 px) holds the labels and the star column holds the values. The three Auto
        // columns hold Revert, Regenerate and the link toggle at columns 2, 3 and 4.
        var body = new Grid
        {
            Margin = new Thickness(14, 10, 12, 10),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 6,
            ColumnDefinitions = new ColumnDefinitions("80,*,Auto,Auto,Auto"),
        };
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);

        // Header: key name plus the changed / unchanged chip.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, 0);
        // Spanning all five body columns lets the key name use the full card width above the value
        // rows.
        Grid.SetColumnSpan(header, 5);
        body.Children.Add(header);

        var keyName = new TextBlock
        {
            FontFamily = new FontFamily(MonospaceFonts),
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(keyName, 0);
        keyName.Bind(TextBlock.TextProperty, new Binding("KeyName"));
        SetResource(keyName, TextBlock.ForegroundProperty, "CloneCardKeyForeground");
        header.Children.Add(keyName);

        // The first argument is the text shown on the chip and the second builds the resource
        // keys, such as CloneCardChipChangedBackground. Both chips sit in header column 1, and
        // their opposite bindings mean only one appears.
        header.Children.Add(CreateChip("changed", "Changed", "IsChanged"));
        header.Children.Add(CreateChip("unchanged", "Unchanged", "!IsChanged"));

        // Original value row.
        var originalLabel = new TextBlock
        {
            Text = "Original",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(originalLabel, 1);
        Grid.SetColumn(originalLabel, 0);
        SetResource(originalLabel, TextBlock.ForegroundProperty, "CloneCardLabelForeground");
        body.Children.Add(originalLabel);

        var originalValue = new SelectableTextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily(MonospaceFonts),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(originalValue, 1);
        Grid.SetColumn(originalValue, 1);
        // A span of four covers columns 1 to 4, so a long original value can wrap across the space
        // the buttons use in the row below.
        Grid.SetColumnSpan(originalValue, 4);
        originalValue.Bind(TextBlock.TextProperty, new Binding("OriginalValue"));
        SetResource(originalValue, TextBlock.ForegroundProperty, "CloneCardOriginalValueForeground");
        body.Children.Add(originalValue);

        // New value row.
        var newLabel = new TextBlock
        {
            Text = "New",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(newLabel, 2);
        Grid.SetColumn(newLabel, 0);
        SetResource(newLabel, TextBlock.ForegroundProperty, "CloneCardNewLabelForeground");
        body.Children.Add(newLabel);

        var valueBox = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(valueBox, 2);
        Grid.SetColumn(valueBox, 1);
        // TwoWay makes each edit write back to Value, which is presumably what IsChanged compares
        // against OriginalValue.
        valueBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        body.Children.Add(valueBox);

        var revertButton = new Button();
        ConfigureIconButton(revertButton, 2, "Revert to the original value.");
        revertButton.Bind(Button.CommandProperty, new Binding("RevertCommand"));
        // A hidden control takes no space, so Revert's Auto column shrinks to nothing while the
        // value is unchanged.
        revertButton.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));
        revertButton.Content = CreateIcon("Undo");
        body.Children.Add(revertButton);

        var regenerateButton = new Button();
        ConfigureIconButton(regenerateButton, 3,
            "Generate a fresh GUID. Cloning a component normally needs a new alternate-key GUID so the new row doesn't collide with the source on deploy.");
        regenerateButton.Bind(Button.CommandProperty, new Binding("RegenerateCommand"));
        regenerateButton.Bind(Visual.IsVisibleProperty, new Binding("CanRegenerate"));
        regenerateButton.Content = CreateIcon("Refresh");
        body.Children.Add(regenerateButton);

        // ToggleButton derives from Button, which lets ConfigureIconButton place it like the other
        // two buttons.
        var linkToggle = new ToggleButton();
        ConfigureIconButton(linkToggle, 4,
            "These variables share a source column — while linked they move as one. Toggle off to edit each independently.");
        // TwoWay means a click writes IsLinked back to the item, and the item's value then
        // switches which icon below is visible.
        linkToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsLinked") { Mode = BindingMode.TwoWay });
        linkToggle.Bind(Visual.IsVisibleProperty, new Binding("HasLinkedVariables"));

        // A plain Panel stacks both icons in the same spot. Their opposite bindings on IsLinked
        // leave one visible at a time.
        var linkIcons = new Panel();
        var linkedIcon = CreateIcon("LinkVariant");
        linkedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsLinked"));
        linkIcons.Children.Add(linkedIcon);
        var unlinkedIcon = CreateIcon("LinkVariantOff");
        unlinkedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsLinked"));
        linkIcons.Children.Add(unlinkedIcon);
        linkToggle.Content = linkIcons;
        body.Children.Add(linkToggle);

        return card;
    }

    /// <summary>
    /// text is the label shown on the chip, while state is only used as the middle part of the
    /// three resource keys.
    /// </summary>
    private static Border CreateChip(string text, string state, string visibilityPath)
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chip, 1);
        SetResource(chip, Border.BackgroundProperty, $"CloneCardChip{state}Background");
        SetResource(chip, Border.BorderBrushProperty, $"CloneCardChip{state}Border");
        chip.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var label = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
        };
        SetResource(label, TextBlock.ForegroundProperty, $"CloneCardChip{state}Foreground");
        chip.Child = label;
        return chip;
    }

    private static void ConfigureIconButton(Button button, int column, string tip)
    {
        // Every icon button goes in row 2, the new-value row. Only the column and tooltip differ
        // between them.
        Grid.SetRow(button, 2);
        Grid.SetColumn(button, column);
        button.Margin = new Thickness(6, 0, 0, 0);
        ToolTip.SetTip(button, tip);
        button.Width = 32;
        button.Height = 30;
        button.Padding = new Thickness(0);
        button.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// If the key resolves to nothing, Data is null and the button shows an empty 16×16 icon.
    /// </summary>
    private PathIcon CreateIcon(string key) => new()
    {
        Data = FindGeometry(key),
        Width = 16,
        Height = 16,
    };

    private Geometry? FindGeometry(string key)
    {
        // The lookup searches this view's resources first. If that fails and Application.Current
        // is null, ?? false makes the condition false. A resource that exists but is not a
        // Geometry also returns null.
        if (this.TryFindResource(key, out var value) || (Application.Current?.TryFindResource(key, out value) ?? false))
            return value as Geometry;
        return null;
    }

    /// <summary>
    /// Binding to the resource observable, rather than copying the value once, lets the brush
    /// update when the resource changes, such as on a theme switch. The key is resolved from the
    /// target's place in the visual tree.
    /// </summary>
    private static void SetResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
