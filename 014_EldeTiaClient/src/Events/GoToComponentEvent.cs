/*
 * Primary-constructor message exposing a category and file name as read-only properties.
 */
namespace EldeTia.Client.Events;

public class GoToComponentEvent(string category, string fileName)
{
    public string Category { get; } = category;
    public string FileName { get; } = fileName;
}
