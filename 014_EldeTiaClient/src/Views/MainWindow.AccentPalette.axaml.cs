/*
 * Adds to the main window a fixed accent palette of seven parsed colors keyed by the accent
 * resource names used in Avalonia themes.
 */
using Avalonia;
using Avalonia.Controls;
using EldeTia.Client.Controls;
using EldeTia.Client.Converters;
using EldeTia.Client.Services;
using EldeTia.Client.ViewModels;
using EldeTia.Repository;
using Avalonia.ReactiveUI;
using System.Reactive;
using EldeTia.Common.Models;

namespace EldeTia.Client.Views;

public partial class MainWindow : BaseWindow<MainViewModel>
{
    /// <summary>
    /// Static, so it is built once, at type initialization, and shared by all windows. Color.Parse
    /// throws on a malformed hex string, which would then fail initialization of the MainWindow
    /// type.
    /// </summary>
    private static ResourceDictionary defaultResourceDictionary = new ResourceDictionary
    {
        { "SystemAccentColor", Avalonia.Media.Color.Parse("#3399FF") },
        { "SystemAccentColorLight1", Avalonia.Media.Color.Parse("#66BFFF") },
        { "SystemAccentColorLight2", Avalonia.Media.Color.Parse("#99D9FF") },
        { "SystemAccentColorLight3", Avalonia.Media.Color.Parse("#CCECFF") },
        { "SystemAccentColorDark1", Avalonia.Media.Color.Parse("#1A7FE6") },
        { "SystemAccentColorDark2", Avalonia.Media.Color.Parse("#4C7FE6") },
        { "SystemAccentColorDark3", Avalonia.Media.Color.Parse("#004C80") }
    };
}
