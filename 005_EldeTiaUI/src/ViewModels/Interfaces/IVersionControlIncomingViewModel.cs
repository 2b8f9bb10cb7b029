/*
 * Exposes two string identifiers: a content id and a document key.
 */
namespace EldeTia.UI.ViewModels.Interfaces
{
    public interface IVersionControlIncomingViewModel
    {
        string ContentId { get; }

        string DocumentKey { get; }
    }
}
