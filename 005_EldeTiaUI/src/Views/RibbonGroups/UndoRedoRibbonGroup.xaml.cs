/*
 * Code-behind for a ribbon group whose content is declared in its XAML; it adds no logic of its
 * own.
 */
namespace EldeTia.UI.Views.RibbonGroups
{
    /// <summary>
    /// Interaction logic for UndoRedoRibbonGroup.xaml
    /// </summary>
    public partial class UndoRedoRibbonGroup
    {
        #region Constructors

        public UndoRedoRibbonGroup()
        {
            // Builds the controls declared in the paired XAML markup; without it they are never
            // created.
            InitializeComponent();
        }
        #endregion
    }
}
