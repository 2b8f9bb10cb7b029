/*
 * Holds the data for one menu entry: a header, an optional command, an optional icon and nested
 * child items, plus flags for a separator after it and error styling. Regular entries come from
 * the two public constructors, and separators come only from CreateSeparator.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace EldeTia.Client.ViewModels;

public class MenuItemViewModel : ViewModelBase
{
    public string Header { get; } = string.Empty;
    public ICommand? Command { get; }

    public object? Icon { get; }

    public bool IsSeparator { get; }

    public bool IsSeparatorAfter { get; }

    public bool IsError { get; }

    public ObservableCollection<MenuItemViewModel> Items { get; }

    public MenuItemViewModel(string header, ICommand? command, ObservableCollection<MenuItemViewModel>? items = null)
    {
        Header = header;
        Command = command;
        Items = items ?? [];
    }

    public MenuItemViewModel(string header, ICommand? command, object? icon, bool isSeparatorAfter = false, bool isError = false)
    {
        Header = header;
        Command = command;
        Icon = icon;
        IsSeparatorAfter = isSeparatorAfter;
        IsError = isError;
        Items = [];
    }

    public static MenuItemViewModel CreateSeparator()
    {
        return new MenuItemViewModel(true);
    }

    /// <summary>
    /// Leaves Header empty and Command and Icon null, so a separator carries only its flag and an
    /// empty child list.
    /// </summary>
    private MenuItemViewModel(bool isSeparator)
    {
        IsSeparator = isSeparator;
        Items = [];
    }
}
