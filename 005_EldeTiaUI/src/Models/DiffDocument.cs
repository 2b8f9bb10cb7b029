/*
 * Plain data holder that pairs a content identifier and a name with text content.
 */
namespace EldeTia.UI.Models;

public class DiffDocument
{
    public string ContentId { get; set; }

    public string Name { get; set; }

    public string Content { get; set; }
}
