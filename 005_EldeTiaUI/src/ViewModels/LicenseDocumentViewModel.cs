/*
 * Defines a Catel view model whose constructor sets the license agreement title, and which exposes
 * a static command-name string.
 */
using Catel.MVVM;

namespace EldeTia.UI.ViewModels;

/// <summary>
/// License document view model.
/// </summary>
public sealed class LicenseDocumentViewModel : ViewModelBase
{
    public static readonly string CommandName = "View.Deployment";

    public LicenseDocumentViewModel()
    {
        Title = "EldeTia License Agreement";
    }
}
