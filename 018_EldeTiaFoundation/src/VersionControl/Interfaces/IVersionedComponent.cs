/*
 * Declares what a versioned component exposes: a settable version status and its file names.
 */
namespace EldeTia.Foundation.VersionControl.Interfaces
{
    public interface IVersionedComponent
    {
        string VersionStatus { get; set; }
        string RelativeFileName { get; }
        string FileName { get; }
    }
}
