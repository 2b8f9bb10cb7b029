/*
 * Supplies, in code, the item templates and the items panel for a list of entries that each expose
 * Icon and Name. Each template builds a horizontal StackPanel whose controls bind to the item's
 * properties by name through its DataContext. The validated template also binds IsInvalid to a red
 * alert icon and an "(invalid)" note. The panel template returns a ColumnWrapPanel with its
 * MaxRows set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using EldeTia.Client.Controls;
using EldeTia.Client.Converters;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class MainWindow : BaseWindow<MainViewModel>
{
    /// <summary>
    /// Passed as MaxRows to every panel that CreateItemsPanel builds.
    /// </summary>
    private const int ItemsPanelMaxRows = 30;

    /// <summary>
    /// Shared by the alert icon and the invalid note so both markers use the same colour; it is
    /// immutable, so one static instance serves every built item.
    /// </summary>
    private static readonly IBrush InvalidBrush = new ImmutableSolidColorBrush(0xFFEF4444);

    private static readonly ViewModelToViewConverter ViewModelToView = new ViewModelToViewConverter();

    private static readonly ResourceKeyToGeometryConverter ResourceKeyToGeometry = new ResourceKeyToGeometryConverter();

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The func runs once per displayed item, so each item gets its own controls. The generic type
    /// is object, so an item that lacks Icon, Name or IsInvalid only leaves that binding
    /// unresolved.
    /// </summary>
    private static IDataTemplate CreateValidatedItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            var image = new Image { Width = 24, Height = 24 };
            image[!Image.SourceProperty] = new Binding("Icon");
            panel.Children.Add(image);

            // If there is no current Application or the AlertCircle resource is not a Geometry,
            // Data is null and the icon draws nothing.
            var alertIcon = new PathIcon
            {
                Data = Application.Current?.FindResource("AlertCircle") as Geometry,
                Width = 18,
                Height = 18,
                Foreground = InvalidBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            // When IsInvalid is false, both this icon and the note are hidden and take no space in
            // the row.
            alertIcon[!Visual.IsVisibleProperty] = new Binding("IsInvalid");
            panel.Children.Add(alertIcon);

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name[!TextBlock.TextProperty] = new Binding("Name");
            panel.Children.Add(name);

            var invalidNote = new TextBlock
            {
                Text = "(invalid)",
                FontStyle = FontStyle.Italic,
                Foreground = InvalidBrush,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            };
            invalidNote[!Visual.IsVisibleProperty] = new Binding("IsInvalid");
            panel.Children.Add(invalidNote);

            return panel;
        });

    /// <summary>
    /// Same layout without the invalid markers; the name's horizontal padding adds 5 units on each
    /// side of the text.
    /// </summary>
    private static IDataTemplate CreateItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            var image = new Image { Width = 24, Height = 24 };
            image[!Image.SourceProperty] = new Binding("Icon");
            panel.Children.Add(image);

            var name = new TextBlock
            {
                Padding = new Thickness(5, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            name[!TextBlock.TextProperty] = new Binding("Name");
            panel.Children.Add(name);

            return panel;
        });

    private static ITemplate<Panel?> CreateItemsPanel() =>
        new FuncTemplate<Panel?>(() =>
        {
            // A new panel is built on each call, because a panel can have only one parent.
            var panel = new ColumnWrapPanel();
            panel.SetValue(ColumnWrapPanel.MaxRowsProperty, ItemsPanelMaxRows);
            return panel;
        });
}
