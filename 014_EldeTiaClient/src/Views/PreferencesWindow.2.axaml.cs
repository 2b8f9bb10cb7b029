/*
 * Loads the preferences window from its XAML markup and keeps templates built in code: a control
 * template that hands a ContentControl's content, content template and padding to a named
 * presenter, and data templates that show the bound item as dimmed, padded text or as wrapping
 * text in the theme's error brush.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using EldeTia.Client.ViewModels;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

public partial class PreferencesWindow : ReactiveWindow<PreferencesViewModel>, IDisposable
{
    /// <summary>
    /// Resolved as an observable resource, so the error text picks up a new brush when the theme's
    /// resources change.
    /// </summary>
    private const string ErrorForegroundKey = "SystemControlErrorTextForegroundBrush";

    private static readonly FuncControlTemplate<ContentControl> ContentPresenterTemplate = new((_, scope) =>
    {
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        // Registering the presenter under its PART_ name lets the templated control find it in the
        // template's name scope.
        scope.Register("PART_ContentPresenter", presenter);
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        return presenter;
    });

    private static readonly FuncDataTemplate<object> MutedTextTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        // An empty Binding targets the DataContext itself, which is the item this template
        // displays.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.Padding = new Thickness(8, 3, 8, 3);
        text.Opacity = 0.75;
        return text;
    });

    public PreferencesWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Builds a new template on each call, unlike the shared static fields.
    /// </summary>
    private static FuncDataTemplate<object> CreateErrorTextTemplate() => new((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(ErrorForegroundKey));
        text.TextWrapping = TextWrapping.Wrap;
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    });
}
