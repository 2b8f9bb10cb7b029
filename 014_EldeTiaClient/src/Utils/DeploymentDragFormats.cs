using Avalonia.Input;
using EldeTia.Client.Contracts.Models;
using EldeTia.Foundation.Deployment.Model;

namespace EldeTia.Client.Utils;

/// <summary>
/// Unique identifier for deployment items in drag-and-drop operations.
/// Uses instance storage instead of serialization to preserve all document data.
/// </summary>
public static class DeploymentDragFormats
{
    // We use a custom format key, but store the actual object in a static field
    // This avoids serialization completely and preserves all document data
    public static readonly DataFormat<byte[]> SingleItem = 
        DataFormat.CreateBytesApplicationFormat("EldeTia.DeploymentItem");

    /// <summary>
    /// The drop target recognises this format and fetches the list from this class, not from the
    /// drag payload.
    /// </summary>
    public static readonly DataFormat<byte[]> MultipleItems = 
        DataFormat.CreateBytesApplicationFormat("EldeTia.DeploymentItems");

    // Static storage for the dragged items (more reliable than serialization)
    private static DynamicProxy<DeploymentItem>? _draggedItem;
    private static List<DynamicProxy<DeploymentItem>>? _draggedItems;

    /// <summary>
    /// Setting one slot clears the other, so at most one of the single or multiple items is held
    /// and a getter never returns data left over from an earlier drag.
    /// </summary>
    public static void SetDraggedItem(DynamicProxy<DeploymentItem> item)
    {
        _draggedItem = item;
        _draggedItems = null;
    }

    public static void SetDraggedItems(List<DynamicProxy<DeploymentItem>> items)
    {
        _draggedItems = items;
        _draggedItem = null;
    }

    public static DynamicProxy<DeploymentItem>? GetDraggedItem() => _draggedItem;
    public static List<DynamicProxy<DeploymentItem>>? GetDraggedItems() => _draggedItems;

    /// <summary>
    /// Drops the references so a finished or cancelled drag does not keep items alive until the
    /// next drag starts.
    /// </summary>
    public static void Clear()
    {
        _draggedItem = null;
        _draggedItems = null;
    }
}
