/*
 * Gives one PathElement an editable, bindable form. The copying constructor takes its path, weight
 * and cloak flag, turning a null path into an empty string. ToModel builds a new PathElement from
 * whatever the properties hold at that moment. Each setter raises a change notification only when
 * the value actually changes.
 */
using EldeTia.Common.Workspace;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class PathElementViewModel : ReactiveObject
{
  private string _path = string.Empty;
  private double _weight;
  private bool _isCloaked;

  public PathElementViewModel() { }

  public PathElementViewModel(PathElement source)
  {
    Path = source.Path ?? string.Empty;
    Weight = source.Weight;
    IsCloaked = source.IsCloaked;
  }

  /// <summary>
  /// Convert back to canonical model — never produces null.
  /// </summary>
  public PathElement ToModel() => new()
  {
    Path = Path,
    Weight = Weight,
    IsCloaked = IsCloaked
  };
  
  public string Path
  {
    get => _path;
    set => this.RaiseAndSetIfChanged(ref _path, value);
  }

  public double Weight
  {
    get => _weight;
    set => this.RaiseAndSetIfChanged(ref _weight, value);
  }

  public bool IsCloaked
  {
    get => _isCloaked;
    set => this.RaiseAndSetIfChanged(ref _isCloaked, value);
  }
}
