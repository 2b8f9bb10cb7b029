/*
 * Holds one stash entry: a fixed identifier, a derived short identifier, and settable name,
 * branch, ref and timestamp.
 */
namespace EldeTia.Git;

/// <summary>
/// Describes the GitStashedItem.
/// </summary>
public class GitStashedItem(string id) {
    public string  Id { get;                  } = id;
    public string ShortId {
        get {
            // Ids shorter than seven characters, or null, are returned unchanged.
            return Id?.Length >= 7 ? Id[..7] : Id;
        }
    }
    public string? Name { get; set; } = string.Empty;
    public string? Branch { get; set; } = string.Empty;
    public string? RefId { get; set; } = string.Empty;
    public DateTime? StashedDateTime { get; set; }
}
