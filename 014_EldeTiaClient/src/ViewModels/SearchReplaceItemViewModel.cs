/*
 * Gives one SearchReplaceItem an editable, bindable form. The copying constructor takes its search
 * and replace text, mapping null to an empty string, plus its enabled flag. ToModel builds a new
 * SearchReplaceItem from the current property values, and each setter notifies only on a real
 * change.
 */
using EldeTia.Common.Workspace;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class SearchReplaceItemViewModel : ReactiveObject
{
  private string _searchText = string.Empty;
  private string _replaceText = string.Empty;
  /// <summary>
  /// Starts true, so an item made with the parameterless constructor is enabled; the copying
  /// constructor overwrites it from the source.
  /// </summary>
  private bool _isEnabled = true;

  public SearchReplaceItemViewModel() { }

  public SearchReplaceItemViewModel(SearchReplaceItem source)
  {
    SearchText = source.SearchText ?? string.Empty;
    ReplaceText = source.ReplaceText ?? string.Empty;
    IsEnabled = source.IsEnabled;
  }

  /// <summary>
  /// Convert back to canonical model — never produces null.
  /// </summary>
  public SearchReplaceItem ToModel() => new()
  {
    SearchText = SearchText,
    ReplaceText = ReplaceText,
    IsEnabled = IsEnabled
  };
  
  public string SearchText
  {
    get => _searchText;
    set => this.RaiseAndSetIfChanged(ref _searchText, value);
  }

  public string ReplaceText
  {
    get => _replaceText;
    set => this.RaiseAndSetIfChanged(ref _replaceText, value);
  }

  public bool IsEnabled
  {
    get => _isEnabled;
    set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
  }
}
