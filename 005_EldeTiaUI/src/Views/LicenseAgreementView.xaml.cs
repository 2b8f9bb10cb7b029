/*
 * Modal license agreement dialog built on a Catel DataWindow with its own OK and Cancel buttons.
 * When it closes, it brings its owner window back to the front.
 */
namespace EldeTia.UI.Views
{
    using System.Collections.Generic;
    using System.ComponentModel;

    using Catel.MVVM;
    using Catel.Windows;
    using EldeTia.UI.ViewModels;

    public partial class LicenseAgreementView
    {
        /// <summary>
        /// A static list shared by every instance. The buttons bind by name to OkCommand and
        /// CancelCommand; OK is the default button and Cancel is the cancel button.
        /// </summary>
        private static readonly List<DataWindowButton> CustomButtons = new()
        {
            new DataWindowButton("OK", "OkCommand")
            {
                IsDefault = true
            },
            new DataWindowButton("Cancel", "CancelCommand")
            {
                IsCancel = true
            },
        };

        /// <summary>
        /// Custom mode makes the window use only CustomButtons, and DataWindowDefaultButton.None
        /// adds no default button.
        /// </summary>
        public LicenseAgreementView(LicenseAgreementViewModel viewModel) 
            : base(viewModel,  Catel.Windows.DataWindowMode.Custom, CustomButtons, DataWindowDefaultButton.None)
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Reactivates the owner window as the dialog closes, if there is one.
        /// </summary>
        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
#pragma warning disable WPF0013
            Owner?.Activate();
#pragma warning restore WPF0013
        }
    }
}
