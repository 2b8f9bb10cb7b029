/*
 * Builds the main window's content: the constructor loads its XAML, and static helpers create item
 * controls bound to each item's Icon and Name, plus an items panel whose rows are capped at 30.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class MainWindow : BaseWindow<MainViewModel>
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private static Control BuildIconItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var image = new Image
        {
            Width = 24,
            Height = 24
        };
        // The binding resolves against each item's DataContext, so items need Icon and Name
        // properties.
        image.Bind(Image.SourceProperty, new Binding("Icon"));
        panel.Children.Add(image);

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Centers the text against the 24-pixel image beside it.
        text.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(text);

        return panel;
    }

    private static Panel BuildItemsPanel()
    {
        var panel = new ColumnWrapPanel();
        // Template priority lets a local value override this 30-row cap, while style setters
        // cannot.
        panel.SetValue(ColumnWrapPanel.MaxRowsProperty, 30, BindingPriority.Template);
        return panel;
    }

    private static Control BuildNameItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }
}
