// Stands in for MsBox.Avalonia.MessageBoxManager: builds the message box window (text, icon glyph, buttons);
// closing the window without a button gives the cancel/none result.
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace MsBox.Avalonia;

public static class MessageBoxManager
{
    public static IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text,
        ButtonEnum @enum = ButtonEnum.Ok, Icon icon = Icon.None,
        WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterScreen) =>
        GetMessageBoxStandard(new MessageBoxStandardParams
        {
            ContentTitle = title, ContentMessage = text, ButtonDefinitions = @enum, Icon = icon,
            WindowStartupLocation = windowStartupLocation
        });

    public static IMsBox<ButtonResult> GetMessageBoxStandard(MessageBoxStandardParams @params)
    {
        var buttons = @params.ButtonDefinitions switch
        {
            ButtonEnum.YesNo => new[] { ButtonResult.Yes, ButtonResult.No },
            ButtonEnum.OkCancel => new[] { ButtonResult.Ok, ButtonResult.Cancel },
            ButtonEnum.OkAbort => new[] { ButtonResult.Ok, ButtonResult.Abort },
            ButtonEnum.YesNoCancel => new[] { ButtonResult.Yes, ButtonResult.No, ButtonResult.Cancel },
            ButtonEnum.YesNoAbort => new[] { ButtonResult.Yes, ButtonResult.No, ButtonResult.Abort },
            _ => new[] { ButtonResult.Ok }
        };
        var closed = buttons.Contains(ButtonResult.Cancel) ? ButtonResult.Cancel : ButtonResult.None;
        return new MsBoxWindow<ButtonResult>(@params, buttons.Select(b => (b.ToString(), b)).ToList(), closed);
    }

    public static IMsBox<string> GetMessageBoxCustom(MessageBoxCustomParams @params) =>
        new MsBoxWindow<string>(@params, @params.ButtonDefinitions.Select(b => (b.Name, b.Name)).ToList(),
            @params.ButtonDefinitions.FirstOrDefault(b => b.IsCancel)?.Name ?? string.Empty);

    private sealed class MsBoxWindow<T>(AbstractMessageBoxParams @params, IReadOnlyList<(string Text, T Result)> buttons, T closedResult)
        : IMsBox<T>
    {
        public async Task<T> ShowWindowDialogAsync(Window owner)
        {
            var (window, result) = Build();
            // A null or hidden owner gets a plain non-modal window here instead; Avalonia's
            // Window.ShowDialog, which a real dialog needs, throws for such an owner.
            if (owner is null || !owner.IsVisible)
                return await ShowAlone(window, result);
            await window.ShowDialog(owner);
            return result();
        }

        public Task<T> ShowWindowAsync()
        {
            var (window, result) = Build();
            return ShowAlone(window, result);
        }

        private static Task<T> ShowAlone(Window window, Func<T> result)
        {
            var done = new TaskCompletionSource<T>();
            window.Closed += (_, _) => done.TrySetResult(result());
            window.Show();
            return done.Task;
        }

        private (Window, Func<T>) Build()
        {
            var chosen = closedResult;
            var window = new Window
            {
                Title = @params.ContentTitle,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 300,
                MaxWidth = 700,
                CanResize = false,
                WindowStartupLocation = @params.WindowStartupLocation
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var (text, value) in buttons)
            {
                // IsDefault and IsCancel are never set on these buttons, so Enter and Escape press
                // nothing, while the library marks the default and cancel buttons.
                var button = new Button { Content = text, MinWidth = 70, HorizontalContentAlignment = HorizontalAlignment.Center };
                button.Click += (_, _) => { chosen = value; window.Close(); };
                row.Children.Add(button);
            }
            // The icon is drawn as a text glyph, not as the image the library shows.
            var glyph = @params.Icon switch
            {
                Icon.Error => "✖", Icon.Warning => "⚠", Icon.Question => "?", Icon.Info => "ℹ", Icon.Success => "✔", _ => null
            };
            var body = new DockPanel { Margin = new global::Avalonia.Thickness(16) };
            DockPanel.SetDock(row, Dock.Bottom);
            row.Margin = new global::Avalonia.Thickness(0, 16, 0, 0);
            body.Children.Add(row);
            if (glyph != null)
            {
                var icon = new TextBlock { Text = glyph, FontSize = 24, Margin = new global::Avalonia.Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(icon, Dock.Left);
                body.Children.Add(icon);
            }
            body.Children.Add(new SelectableTextBlock { Text = @params.ContentMessage, TextWrapping = TextWrapping.Wrap });
            window.Content = body;
            return (window, () => chosen);
        }
    }
}
