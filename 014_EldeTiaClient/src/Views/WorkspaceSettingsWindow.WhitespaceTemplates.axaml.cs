/*
 * Builds code-defined Avalonia data templates for whitespace values. The display template shows a
 * value as text through a shared converter. The edit template puts the value in a single-line text
 * box that writes changes back to the source. Both factories take a binding path, so the same code
 * serves any property.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using EldeTia.Common;
using EldeTia.Client.Converters;
using EldeTia.Client.Extensions;
using EldeTia.Client.ViewModels;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using EldeTia.Repository;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

public partial class WorkspaceSettingsWindow : ReactiveWindow<WorkspaceSettingsViewModel>, IDisposable
{
    /// <summary>
    /// This converter is static, so every TextBlock the display templates create shares one
    /// instance.
    /// </summary>
    private static readonly WhitespaceDisplayConverter WhitespaceConverter = new WhitespaceDisplayConverter();

    private static FuncDataTemplate<object> CreateWhitespaceDisplayTemplate(string propertyPath)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };

            textBlock.Bind(TextBlock.TextProperty, new Binding(propertyPath)
            {
                Converter = WhitespaceConverter
            });
            // The same path is bound a second time, and passing "color" as the converter parameter
            // lets the converter return a foreground value instead of display text.
            textBlock.Bind(TextBlock.ForegroundProperty, new Binding(propertyPath)
            {
                Converter = WhitespaceConverter,
                ConverterParameter = "color"
            });

            return textBlock;
        });
    }

    private static FuncDataTemplate<object> CreateWhitespaceEditTemplate(string propertyPath)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBox = new TextBox
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(4, 2, 4, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                AcceptsReturn = false
            };

            // TwoWay mode with the PropertyChanged trigger writes each keystroke straight back to
            // the bound property instead of waiting until focus leaves the box.
            textBox.Bind(TextBox.TextProperty, new Binding(propertyPath)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

            return textBox;
        });
    }
}
