/*
 * Gives one TemplateElement an editable, bindable form. The copying constructor takes its path,
 * with null becoming an empty string, and its enabled flag, which otherwise defaults to true.
 * ToModel returns a new TemplateElement holding the current values.
 */
using EldeTia.Common.Workspace;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class TemplateElementViewModel : ReactiveObject
{
  private string _path = string.Empty;
  private bool _isEnabled = true;

  public TemplateElementViewModel() { }

  public TemplateElementViewModel(TemplateElement source)
  {
    Path = source.Path ?? string.Empty;
    IsEnabled = source.IsEnabled;
  }

  public TemplateElement ToModel() => new()
  {
    Path = Path,
    IsEnabled = IsEnabled
  };
  
  public string Path
  {
    get => _path;
    set => this.RaiseAndSetIfChanged(ref _path, value);
  }

  public bool IsEnabled
  {
    get => _isEnabled;
    set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
  }
}
