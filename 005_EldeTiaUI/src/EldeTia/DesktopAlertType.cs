/*
 * Declares an empty public class with no fields, methods or behavior.
 */
namespace EldeTia
{
    public class DesktopAlertType
    {
    }
}
