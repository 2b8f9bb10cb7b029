/*
 * Contract for an item edited through string-keyed property access, holding an optional link to
 * its change history plus dirty, deleted and persisted flags.
 */
namespace EldeTia.Client.Contracts.Interfaces;

public interface IUndoRedoItem<T>
{
    public IUndoRedoCollection<T>? UndoRedoCollection { get; set; }
    public void SetProperty(string propertyName, object? value);
    public object? GetProperty(string propertyName);        
    public bool IsDirty { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsPersisted { get; set; }
}
