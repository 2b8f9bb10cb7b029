/*
 * Holds one row of a basket search result. Its identity fields are fixed when the row is created,
 * while IsSelected and IsAlreadyInBasket notify bindings whenever they change.
 */
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class BasketSearchResultItem : ReactiveUI.ReactiveObject
{
    public string Category { get; init; } = string.Empty;
    public string RawCategory { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => this.RaiseAndSetIfChanged(ref _isSelected, value); }

    private bool _isAlreadyInBasket;
    public bool IsAlreadyInBasket { get => _isAlreadyInBasket; set => this.RaiseAndSetIfChanged(ref _isAlreadyInBasket, value); }
}
