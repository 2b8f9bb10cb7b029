/*
 * Message describing a proxied SQL component to open, with its file path, a draft flag and a
 * workspace save path, all read-only once built.
 */
using EldeTia.Client.Contracts.Models;
using EldeTia.Repository.Model;


namespace EldeTia.Client.Events;

public class OpenSqlEditorEvent
{
    public DynamicProxy<SqlComponent> Component { get; }
    public string FilePath { get; }
    public bool IsDraft { get; }
    public string WorkspaceSavePath { get; }

    /// <summary>Original constructor kept for existing callers, defaults to non-draft.</summary>
    public OpenSqlEditorEvent(DynamicProxy<SqlComponent> component, string filePath)
        : this(component, filePath, isDraft: false, string.Empty)
    { }

    /// <summary>
    /// Full constructor; the two-argument overload forwards here with isDraft false and an empty
    /// WorkspaceSavePath.
    /// </summary>
    public OpenSqlEditorEvent(DynamicProxy<SqlComponent> component, string filePath,
        bool isDraft, string workspaceSavePath)
    {
        Component = component;
        FilePath = filePath;
        IsDraft = isDraft;
        WorkspaceSavePath = workspaceSavePath;
    }
}
