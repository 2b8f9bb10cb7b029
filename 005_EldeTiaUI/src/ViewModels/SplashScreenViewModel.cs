#region

using System.Diagnostics.CodeAnalysis;
using Catel;
using Catel.MVVM;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace EldeTia.UI.ViewModels
{
    /// <summary>
    /// Backs the startup splash screen; all progress behaviour comes from the base class.
    /// </summary>
    public class SplashScreenViewModel : ProgressNotifyableViewModel
    {

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SplashScreenViewModel" /> class.
        /// </summary>
        public SplashScreenViewModel()
            : base(false, false, false)
        {

        }

        #endregion Constructors
    }
}
