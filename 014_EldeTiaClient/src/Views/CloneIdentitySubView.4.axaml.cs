/*
 * Builds, in code, the card for one identity column of a cloned row: a tinted background, a
 * coloured side stripe, a header with the column name and a changed or unchanged chip, the
 * original value as read-only text, and the new value as an editable box with revert and new-GUID
 * buttons. Each piece binds by path to its data context (IsChanged, ColumnName, OriginalValue,
 * NewValue, RevertCommand, NewGuidCommand, IsNewGuid), so the card follows that object without
 * being rebuilt. Colours and icons come through BindResource from resource keys. Elements bound to
 * IsChanged and to !IsChanged come in pairs, so one of each pair shows at a time.
 */
namespace EldeTia.Client.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// One identity column inside the clone editor: the original value as a
/// read-only line, the clone's value as the editable control. Hit the refresh
/// button to generate a fresh GUID when the template marks the column
/// <c>NEW_GUID</c> and the cloned row can't reuse the source's value.
/// </summary>
public partial class CloneIdentitySubView : UserControl
{
    /// <summary>
    /// Avalonia reads the comma-separated names as a fallback list and uses the first font it can
    /// resolve.
    /// </summary>
    private const string MonoFontFamily = "Cascadia Mono,Consolas,monospace";

//constructors--------------------------------------------------------------------

    /// <summary>
    /// Initialises a new instance of the <see cref="CloneIdentitySubView"/>
    /// class.
    /// </summary>
    public CloneIdentitySubView()
    {
        InitializeComponent();
    }

//methods-------------------------------------------------------------------------

    /// <summary>
    /// Builds the card shown for one identity column.
    /// </summary>
    private static Control BuildIdentityCard()
    {
        // ClipToBounds keeps the layered children inside the card's area.
        var card = new Border
        {
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 8),
            ClipToBounds = true,
        };

        // This grid has no rows or columns, so every child shares one cell and draws over the one
        // added before it: background, then tint, then layout.
        var root = new Grid();
        card.Child = root;

        var background = new Border();
        BindResource(background, Border.BackgroundProperty, "CloneCardBackground");
        root.Children.Add(background);

        // The tint is laid over the base background only while the value is unchanged; the "!" in
        // the binding path negates IsChanged.
        var unchangedTint = new Border();
        BindResource(unchangedTint, Border.BackgroundProperty, "CloneCardUnchangedTint");
        unchangedTint.Bind(Visual.IsVisibleProperty, new Binding("!IsChanged"));
        root.Children.Add(unchangedTint);

        // Column 0 is a fixed 3-pixel strip for the stripe, and column 1 takes the rest.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*") };
        root.Children.Add(layout);

        // Both stripes sit in column 0 with opposite visibility bindings, so the strip shows the
        // changed or the unchanged fill.
        var changedStripe = new Rectangle();
        Grid.SetColumn(changedStripe, 0);
        BindResource(changedStripe, Shape.FillProperty, "CloneCardStripeChanged");
        changedStripe.Bind(Visual.IsVisibleProperty, new Binding("IsChanged"));
        layout.Children.Add(changedStripe);

        var unchangedStripe = new Rectangle();
        Grid.SetColumn(unchangedStripe, 0);
        BindResource(unchangedStripe, Shape.FillProperty, "CloneCardStripeUnchanged");
        unchangedStripe.Bind(Visual.IsVisibleProperty, new Binding("!IsChanged"));
        layout.Children.Add(unchangedStripe);

        // Column 0 is 80 pixels for the labels, column 1 takes the free width, and columns 2 and 3
        // are Auto for the buttons. A hidden button takes no width, so when IsChanged and
        // IsNewGuid are both false the text box reaches the right edge.
        var content = new Grid
        {
            Margin = new Thickness(14, 10, 12, 10),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 6,
            ColumnDefinitions = new ColumnDefinitions("80,*,Auto,Auto"),
        };
        Grid.SetColumn(content, 1);
        layout.Children.Add(content);

        // The header spans all four content columns, so the name wraps across the full card width.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, 0);
        Grid.SetColumnSpan(header, 4);
        content.Children.Add(header);

        var columnName = new TextBlock
        {
            FontFamily = new FontFamily(MonoFontFamily),
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(columnName, 0);
        columnName.Bind(TextBlock.TextProperty, new Binding("ColumnName"));
        BindResource(columnName, TextBlock.ForegroundProperty, "CloneCardKeyForeground");
        header.Children.Add(columnName);

        // Both chips go in header column 1 with opposite bindings, so the slot shows one of them.
        header.Children.Add(BuildChip("changed", "IsChanged", "CloneCardChipChanged"));
        header.Children.Add(BuildChip("unchanged", "!IsChanged", "CloneCardChipUnchanged"));

        var originalLabel = new TextBlock
        {
            Text = "Original",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(originalLabel, 1);
        Grid.SetColumn(originalLabel, 0);
        BindResource(originalLabel, TextBlock.ForegroundProperty, "CloneCardLabelForeground");
        content.Children.Add(originalLabel);

        // A SelectableTextBlock lets the user select and copy the original value. It spans columns
        // 1 to 3 because this row has no buttons.
        var originalValue = new SelectableTextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily(MonoFontFamily),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(originalValue, 1);
        Grid.SetColumn(originalValue, 1);
        Grid.SetColumnSpan(originalValue, 3);
        originalValue.Bind(TextBlock.TextProperty, new Binding("OriginalValue"));
        BindResource(originalValue, TextBlock.ForegroundProperty, "CloneCardOriginalValueForeground");
        content.Children.Add(originalValue);

        var newLabel = new TextBlock
        {
            Text = "New",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(newLabel, 2);
        Grid.SetColumn(newLabel, 0);
        BindResource(newLabel, TextBlock.ForegroundProperty, "CloneCardNewLabelForeground");
        content.Children.Add(newLabel);

        var newValue = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(newValue, 2);
        Grid.SetColumn(newValue, 1);
        // Edits in the box flow back into NewValue, which is what the revert and new-GUID commands
        // and IsChanged act on.
        newValue.Bind(TextBox.TextProperty, new Binding("NewValue") { Mode = BindingMode.TwoWay });
        content.Children.Add(newValue);

        // Revert sits in column 2 and shows only once the value differs from the original.
        content.Children.Add(BuildIconButton(
            2,
            "RevertCommand",
            "IsChanged",
            "Revert to the original value.",
            "Undo"));

        // The GUID button sits in column 3 and shows only for columns flagged IsNewGuid.
        content.Children.Add(BuildIconButton(
            3,
            "NewGuidCommand",
            "IsNewGuid",
            "Generate a fresh GUID. The template marks this column NEW_GUID so the cloned row must not reuse the source's GUID.",
            "Refresh"));

        return card;
    }

    /// <summary>
    /// Builds the small "changed" / "unchanged" marker shown beside the column
    /// name.
    /// </summary>
    private static Border BuildChip(string text, string visibilityPath, string resourcePrefix)
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Header column 1 is Auto, so it sizes to whichever chip is visible.
        Grid.SetColumn(chip, 1);
        // Keys are formed by suffixing the prefix, so "CloneCardChipChanged" gives
        // "CloneCardChipChangedBackground", "...Border" and "...Foreground".
        BindResource(chip, Border.BackgroundProperty, resourcePrefix + "Background");
        BindResource(chip, Border.BorderBrushProperty, resourcePrefix + "Border");
        chip.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var label = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
        };
        BindResource(label, TextBlock.ForegroundProperty, resourcePrefix + "Foreground");
        chip.Child = label;

        return chip;
    }

    /// <summary>
    /// Builds one of the square icon buttons at the end of the "New" row.
    /// </summary>
    private static Button BuildIconButton(
        int column,
        string commandPath,
        string visibilityPath,
        string toolTip,
        string iconKey)
    {
        var button = new Button
        {
            Margin = new Thickness(6, 0, 0, 0),
            Width = 32,
            Height = 30,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Every icon button goes in row 2, the "New" row; only the column varies.
        Grid.SetRow(button, 2);
        Grid.SetColumn(button, column);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        ToolTip.SetTip(button, toolTip);

        var icon = new PathIcon
        {
            Width = 16,
            Height = 16,
        };
        // The icon's path geometry is taken from the resource named by iconKey, such as "Undo" or
        // "Refresh".
        BindResource(icon, PathIcon.DataProperty, iconKey);
        button.Content = icon;

        return button;
    }

    /// <summary>
    /// Binds a property of <paramref name="target"/> to the resource with the
    /// given key, following changes of the resource.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // The observable resolves the key through the control's resource lookup chain, so a value
        // arrives once the control sits in a tree that defines the key, and again whenever that
        // resource changes.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
