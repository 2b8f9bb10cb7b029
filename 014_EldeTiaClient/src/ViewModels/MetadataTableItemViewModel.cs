/*
 * Holds one bindable table name, starting empty, that raises a change notification only when a new
 * value differs.
 */
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class MetadataTableItemViewModel : ReactiveObject
{
  private string _tableName = string.Empty;

  public string TableName
  {
    get => _tableName;
    set => this.RaiseAndSetIfChanged(ref _tableName, value);
  }
}
