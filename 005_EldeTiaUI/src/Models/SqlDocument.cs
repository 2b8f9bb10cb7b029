/*
 * Plain data holder for a named text document with its file path and a read-only flag.
 */
namespace EldeTia.UI.Models;

public class SqlDocument
{
    public string ContentId { get; set; }

    public string FilePath { get; set; }

    public string Name { get; set; }

    public string Content { get; set; }

    public bool IsReadOnly { get; set; }
}
