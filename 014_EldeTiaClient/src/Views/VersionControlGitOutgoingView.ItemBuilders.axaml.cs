/*
 * Builds, in code, the visual for each row in the outgoing changes view: one for a changed file
 * and one for a commit. Both builders return fresh controls whose bindings are relative paths, so
 * each row shows whatever object becomes its DataContext. The file row turns the item's Status
 * into a coloured badge through converters from this control's resources, and the commit row lays
 * out short id, message, date and file count in fixed columns. Converters are looked up once, when
 * the row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class VersionControlGitOutgoingView : Avalonia.ReactiveUI.ReactiveUserControl<VersionControlGitOutgoingViewModel>
{
    private IValueConverter? FindConverter(string key)
    {
        // The `as` cast turns a missing key, or a resource that is not an IValueConverter, into
        // null. A binding with a null converter passes the raw Status through.
        return this.FindResource(key) as IValueConverter;
    }

    private Control BuildOutgoingFileItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto")
        };

        var badge = new Border
        {
            CornerRadius = new CornerRadius(10, 10, 10, 10),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(badge, 0);
        // All three badge bindings read the same Status value. Each one uses a different
        // converter, for background, text and foreground.
        badge.Bind(Border.BackgroundProperty, new Binding("Status")
        {
            Converter = FindConverter("FileStatusToBadgeBackgroundConverter")
        });

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("Status")
        {
            Converter = FindConverter("FileStatusToBadgeTextConverter")
        });
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("Status")
        {
            Converter = FindConverter("FileStatusToBadgeForegroundConverter")
        });
        badgeText.FontSize = 10;
        badgeText.FontWeight = FontWeight.SemiBold;
        badgeText.HorizontalAlignment = HorizontalAlignment.Center;
        badge.Child = badgeText;
        grid.Children.Add(badge);

        var pathText = new TextBlock();
        Grid.SetColumn(pathText, 1);
        pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
        pathText.VerticalAlignment = VerticalAlignment.Center;
        pathText.Margin = new Thickness(4, 0, 4, 0);
        grid.Children.Add(pathText);

        return grid;
    }

    private Control BuildOutgoingCommitItem()
    {
        var panel = new StackPanel
        {
            Spacing = 2
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*,120,60")
        };
        panel.Children.Add(grid);

        var idText = new TextBlock();
        Grid.SetColumn(idText, 0);
        idText.Bind(TextBlock.TextProperty, new Binding("ShortSha"));
        idText.FontWeight = FontWeight.Bold;
        grid.Children.Add(idText);

        var messageText = new TextBlock();
        Grid.SetColumn(messageText, 1);
        messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
        // Long messages are cut off with an ellipsis to fit the star column and don't push the
        // date aside.
        messageText.TextTrimming = TextTrimming.CharacterEllipsis;
        messageText.Margin = new Thickness(10, 0, 10, 0);
        grid.Children.Add(messageText);

        var dateText = new TextBlock();
        Grid.SetColumn(dateText, 2);
        dateText.Bind(TextBlock.TextProperty, new Binding("Date")
        {
            StringFormat = "{0:g}"
        });
        dateText.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(dateText);

        var filesText = new TextBlock();
        Grid.SetColumn(filesText, 3);
        filesText.Bind(TextBlock.TextProperty, new Binding("FileCount")
        {
            StringFormat = "{0} files"
        });
        filesText.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(filesText);

        return panel;
    }
}
