/*
 * Code-behind for a view that lists components in a TreeDataGrid and a basket search list,
 * coloring grid rows by each component's error or warning state. Each layout pass scans the
 * realized rows, records which row currently shows each proxy in _subscribedProxies and listens to
 * that proxy's PropertyChanged, so a later status change can recolor just its row; proxies that
 * scroll out of view are unsubscribed in the same pass. ApplyStatusStyling writes a status string
 * into row.Tag, which the pointer handlers read to swap between normal and hover brushes. Scroll
 * requests come from the view model through an event attached on DataContext change, and are
 * retried while the grid's rows presenter does not exist yet.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using EldeTia.Repository.Model;
using System.Collections.Generic;
using System.ComponentModel;

namespace EldeTia.Client.Views;

public partial class ComponentView : BaseUserControl<ComponentViewModel>
{
    private readonly CompositeDisposable _disposables = new();
    /// <summary>
    /// Maps each visible proxy to the row last seen displaying it; entries are added or updated on
    /// every layout pass and removed when the proxy is no longer among the realized rows.
    /// </summary>
    private readonly Dictionary<DynamicProxy<SqlComponent>, TreeDataGridRow> _subscribedProxies = new();
    /// <summary>
    /// Remembered so the ScrollToRowRequested handler can be detached from exactly this instance
    /// when the DataContext changes.
    /// </summary>
    private ComponentViewModel? _subscribedViewModel;

    public ComponentView()
    {
        InitializeComponent();
        // Registering on the list box catches Click events bubbling up from buttons inside item
        // templates, so one handler serves every item's button.
        BasketSearchListBox.AddHandler(Button.ClickEvent, OnBasketSearchListBoxClick);
    }

    // Dynamic colors - computed at runtime based on current theme
    private static IBrush ErrorBackground => IsDarkTheme
        ? new SolidColorBrush(Color.FromArgb(60, 220, 53, 69))
        : new SolidColorBrush(Color.FromArgb(35, 220, 53, 69));

    /// <summary>
    /// Hover brushes reuse the base colors with a higher alpha, for example dark error goes from 60
    /// to 90.
    /// </summary>
    private static IBrush ErrorBackgroundHover => IsDarkTheme
        ? new SolidColorBrush(Color.FromArgb(90, 220, 53, 69))
        : new SolidColorBrush(Color.FromArgb(55, 220, 53, 69));

    private static IBrush WarningBackground => IsDarkTheme
        ? new SolidColorBrush(Color.FromArgb(50, 255, 193, 7))
        : new SolidColorBrush(Color.FromArgb(30, 255, 152, 0));

    private static IBrush WarningBackgroundHover => IsDarkTheme
        ? new SolidColorBrush(Color.FromArgb(75, 255, 193, 7))
        : new SolidColorBrush(Color.FromArgb(50, 255, 152, 0));

    /// <summary>
    /// When Application.Current is null the comparison yields false, so the light brushes are used.
    /// </summary>
    private static bool IsDarkTheme => Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detaching first keeps a replaced view model from still calling into this view and stops
        // the handler from being attached twice to the same one.
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.ScrollToRowRequested -= OnScrollToRowRequested;
            _subscribedViewModel = null;
        }

        if (DataContext is ComponentViewModel vm)
        {
            vm.ScrollToRowRequested += OnScrollToRowRequested;
            _subscribedViewModel = vm;
        }
    }

    private void OnScrollToRowRequested(int rowIndex)
    {
        ScrollToRowWithRetry(rowIndex, retriesLeft: 5);
    }

    /// <summary>
    /// Each attempt is posted at Background priority so it runs after pending layout work; a
    /// missing presenter causes another post, giving at most six attempts for retriesLeft 5, and
    /// any exception ends the attempts silently.
    /// </summary>
    private void ScrollToRowWithRetry(int rowIndex, int retriesLeft)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var presenter = TreeDataGrid.RowsPresenter;
                if (presenter is not null)
                {
                    presenter.BringIntoView(rowIndex);
                    return;
                }

                // Presenter not ready yet — retry a few times with a layout pass between
                if (retriesLeft > 0)
                    ScrollToRowWithRetry(rowIndex, retriesLeft - 1);
            }
            catch
            {
                // Row access failed — presenter may not be ready
            }
        }, DispatcherPriority.Background);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Exact equality with Control means Ctrl+Shift+F does not match.
        if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control)
        {
            FilterTextBox.Focus();
            FilterTextBox.SelectAll();
            e.Handled = true;
            return;
        }

        // Escape is only marked handled while basket search is visible; otherwise it keeps
        // routing.
        if (e.Key == Key.Escape && ViewModel?.IsBasketSearchVisible == true)
        {
            if (ViewModel?.BasketSearchCloseCommand is { } cmd)
                cmd.Execute().Subscribe();
            e.Handled = true;
        }
    }

    private void OnBasketSearchDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Find the ListBoxItem ancestor of the tapped visual element
        if (e.Source is not Visual visual) return;
        // The tap source can be a nested element of the item template, so the code walks up to the
        // ListBoxItem to reach the bound result item; items already in the basket are ignored.
        var listBoxItem = visual.FindAncestorOfType<ListBoxItem>();
        if (listBoxItem?.DataContext is BasketSearchResultItem item && !item.IsAlreadyInBasket)
        {
            ViewModel?.BasketSearchAddSingleItem(item);
        }
    }

    private void OnBasketSearchListBoxClick(object? sender, RoutedEventArgs e)
    {
        // Handle click on the - button
        if (e.Source is Button button && button.Name == "RemoveFromBasketButton")
        {
            // Find the ListBoxItem ancestor and its DataContext directly
            var listBoxItem = button.FindAncestorOfType<ListBoxItem>();
            // The remove button's item is taken from its ListBoxItem's DataContext rather than the
            // list's selection, so clicking it does not depend on which item is selected.
            if (listBoxItem?.DataContext is BasketSearchResultItem item)
            {
                ViewModel?.BasketSearchRemoveSingleItem(item);
            }
        }
    }

    private void OnTreeDataGridLayoutUpdated(object? sender, System.EventArgs e)
    {
        ApplyStatusStylingToVisibleRows();
    }

    private void ApplyStatusStylingToVisibleRows()
    {
        // The query is lazy, so CleanupStaleSubscriptions enumerates the visual tree again when it
        // is handed these rows.
        var rows = TreeDataGrid.GetVisualDescendants().OfType<TreeDataGridRow>();

        foreach (var row in rows)
        {
            if (row.DataContext is DynamicProxy<SqlComponent> proxy)
            {
                // Subscribe to PropertyChanged if not already (so row recolors when HasError/HasWarning changes)
                if (!_subscribedProxies.ContainsKey(proxy))
                {
                    proxy.PropertyChanged += OnProxyPropertyChanged;
                    // A newly seen proxy is subscribed once; the dictionary check prevents
                    // stacking handlers across repeated layout passes.
                    _subscribedProxies[proxy] = row;
                }
                else
                {
                    // Update the row reference (grid may recycle rows)
                    _subscribedProxies[proxy] = row;
                }

                ApplyStatusStyling(row, proxy);
            }
        }

        // Clean up subscriptions for proxies no longer visible
        CleanupStaleSubscriptions(rows);
    }

    /// <summary>
    /// Any proxy subscribed earlier but not bound to a current row is unsubscribed and dropped; the
    /// stale keys are copied with ToList first because removing from the dictionary while
    /// enumerating its Keys would throw.
    /// </summary>
    private void CleanupStaleSubscriptions(IEnumerable<TreeDataGridRow> visibleRows)
    {
        var visibleProxies = visibleRows
            .Select(r => r.DataContext as DynamicProxy<SqlComponent>)
            .Where(p => p != null)
            .ToHashSet();

        var staleProxies = _subscribedProxies.Keys
            .Where(p => !visibleProxies.Contains(p))
            .ToList();

        foreach (var staleProxy in staleProxies)
        {
            staleProxy.PropertyChanged -= OnProxyPropertyChanged;
            _subscribedProxies.Remove(staleProxy);
        }
    }

    /// <summary>
    /// Only the four status-related property names trigger a restyle; the work is marshalled to the
    /// UI thread, and the row lookup happens inside the posted action, so a proxy removed from the
    /// map in the meantime is skipped.
    /// </summary>
    private void OnProxyPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not DynamicProxy<SqlComponent> proxy) return;

        // Recolor rows when HasError or HasWarning changes
        if (e.PropertyName == nameof(SqlComponent.HasError) ||
            e.PropertyName == nameof(SqlComponent.ErrorMessage) ||
            e.PropertyName == nameof(SqlComponent.HasWarning) ||
            e.PropertyName == nameof(SqlComponent.WarningMessage))
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_subscribedProxies.TryGetValue(proxy, out var row))
                {
                    ApplyStatusStyling(row, proxy);
                }
            });
        }
    }

    /// <summary>
    /// The error state combines the HasError property with INotifyDataErrorInfo errors, and error
    /// wins: a proxy with both an error and a warning gets the error brush and the "Error" tag.
    /// </summary>
    private void ApplyStatusStyling(TreeDataGridRow row, DynamicProxy<SqlComponent> proxy)
    {
        var hasError = proxy.GetProperty<bool>(nameof(SqlComponent.HasError));
        var hasValidationErrors = proxy.HasErrors; // From ReactiveValidationForm (INotifyDataErrorInfo)
        var hasError_ = hasError || hasValidationErrors;

        var hasWarning = proxy.GetProperty<bool>(nameof(SqlComponent.HasWarning));

        // Error takes priority over warning
        if (hasError_)
        {
            row.Background = ErrorBackground;

            // Set tooltip with error message
            var errorMessage = proxy.GetProperty<string>(nameof(SqlComponent.ErrorMessage));
            // An empty or null message leaves the row's tooltip untouched rather than setting an
            // empty one.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                ToolTip.SetTip(row, $"Error: {errorMessage}");
            }

            // Store status type for hover logic
            row.Tag = "Error";

            // Hover effects
            row.PointerEntered -= OnStatusRowPointerEntered;
            row.PointerExited -= OnStatusRowPointerExited;
            // Removing before adding keeps exactly one subscription per handler, since this method
            // runs for the same row on every layout pass.
            row.PointerEntered += OnStatusRowPointerEntered;
            row.PointerExited += OnStatusRowPointerExited;
        }
        else if (hasWarning)
        {
            row.Background = WarningBackground;

            // Set tooltip with warning message
            var warningMessage = proxy.GetProperty<string>(nameof(SqlComponent.WarningMessage));
            if (!string.IsNullOrEmpty(warningMessage))
            {
                ToolTip.SetTip(row, $"Warning: {warningMessage}");
            }

            // Store status type for hover logic
            row.Tag = "Warning";

            // Hover effects
            row.PointerEntered -= OnStatusRowPointerEntered;
            row.PointerExited -= OnStatusRowPointerExited;
            row.PointerEntered += OnStatusRowPointerEntered;
            row.PointerExited += OnStatusRowPointerExited;
        }
        else
        {
            // Resetting background, tooltip, tag and hover handlers keeps a recycled row from
            // carrying styling from a proxy it showed before.
            row.Background = null;
            ToolTip.SetTip(row, null);
            row.Tag = null;
            row.PointerEntered -= OnStatusRowPointerEntered;
            row.PointerExited -= OnStatusRowPointerExited;
        }
    }

    /// <summary>
    /// The tag set by ApplyStatusStyling chooses the hover brush; any other tag keeps the current
    /// background.
    /// </summary>
    private void OnStatusRowPointerEntered(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is TreeDataGridRow row)
        {
            var statusType = row.Tag as string;
            row.Background = statusType switch
            {
                "Error" => ErrorBackgroundHover,
                "Warning" => WarningBackgroundHover,
                _ => row.Background,
            };
        }
    }

    /// <summary>
    /// Leaving restores the non-hover brush for the row's status, or clears the background when the
    /// row has no status tag.
    /// </summary>
    private void OnStatusRowPointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is TreeDataGridRow row)
        {
            var statusType = row.Tag as string;
            row.Background = statusType switch
            {
                "Error" => ErrorBackground,
                "Warning" => WarningBackground,
                _ => null,
            };
        }
    }

    /// <summary>
    /// A double-tap with zero or several selected items does nothing, and nothing runs when there
    /// is no view model or no open command.
    /// </summary>
    private void OnTreeDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only execute if exactly one item is selected
        if (ViewModel?.SelectedItemsCount == 1 && ViewModel.OpenCommand != null)
        {
            ViewModel.OpenCommand.Execute().Subscribe();
        }
    }
}
