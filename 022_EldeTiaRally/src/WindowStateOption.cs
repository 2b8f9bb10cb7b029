/*
 * Names the two states a window can be in: open or closed.
 */
namespace EldeTia.Rally
{
    public enum WindowStateOption
    {
        Open,
        Closed
    }
}
