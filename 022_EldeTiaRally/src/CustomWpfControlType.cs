/*
 * Names three kinds of WPF control: buttons, tab controls and tab items.
 */
namespace EldeTia.Rally
{
    public enum CustomWpfControlType
    {
        Buttons,
        TabControl,
        TabItem
    }
}
