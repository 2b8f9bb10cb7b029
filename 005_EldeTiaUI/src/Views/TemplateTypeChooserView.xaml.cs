namespace EldeTia.UI.Views
{
    using System.ComponentModel;

    using Catel.Windows;

    /// <summary>
    /// Interaction logic for TemplateTypeChooserView
    /// </summary>
    public partial class TemplateTypeChooserView : DataWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateTypeChooserView" /> class.
        /// </summary>
        public TemplateTypeChooserView()
            : base()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Activates the owner while this window closes, so focus returns to it. Nothing happens
        /// when no owner is set.
        /// </summary>
        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            this.Owner?.Activate();
        }
    }
}
