/*
 * Code-behind for the main Catel view: it passes the MainViewModel to the base control and loads
 * the XAML layout, with no further logic.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Catel.ExceptionHandling;
using Catel.IoC;
using Catel.Logging;
using Catel.Services;
using Catel.Windows;
using Catel.Windows.Controls;
using EldeTia.Core;
using EldeTia.Data;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Database.Base;
using EldeTia.Database.Controllers;
using EldeTia.Database.Events;
using EldeTia.Database.Interfaces;
using EldeTia.UI.Extensions;
using EldeTia.UI.Utilities;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls.GridView;
using EldeTia.UI.Controls;

namespace EldeTia.UI.Views
{
    public partial class MainView : Catel.Windows.Controls.UserControl
    {
        /// <summary>
        /// One logger for the type, shared by every instance.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainView));

        public MainView(MainViewModel viewModel) : base(viewModel)
        {
            InitializeComponent();
        }
    }
}
