/*
 * Shows the license PDF from the assembly resources in a Telerik PDF viewer. The document is
 * loaded once, in the constructor, and on closing the window reactivates its owner.
 */
namespace EldeTia.UI.Views
{
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using Catel.Windows;
    using Telerik.Windows.Documents.Fixed;

    public partial class LicenseDocumentView
    {
        public LicenseDocumentView()
        {
            this.InitializeComponent();
            // Must run after InitializeComponent, because RadPdfViewer is created there.
            this.LoadFromStream();
        }

        private void LoadFromStream()
        {
            // Relative pack URI into the EldeTia.UI assembly resources. When no resource info
            // comes back, the viewer stays empty.
            var licenseFileInfo = Application.GetResourceStream(new System.Uri("EldeTia.UI;component/Resources/License/License.pdf", System.UriKind.Relative));
            if (licenseFileInfo != null)
            {
                var stream = licenseFileInfo.Stream;
                // The resource stream is not disposed here; it is handed to the PdfDocumentSource
                // that the viewer displays.
                this.RadPdfViewer.DocumentSource = new PdfDocumentSource(stream);
            }
        }

        /// <summary>
        /// Brings the owner window back to the front when this window closes.
        /// </summary>
        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
#pragma warning disable WPF0013
            Owner?.Activate();
#pragma warning restore WPF0013
        }
    }
}
