/*
 * Empty class whose parameterless constructor sets no state.
 */
namespace EldeTia.Foundation.Logging
{
	public class DesktopAlertType
	{
		public DesktopAlertType()
		{
		}
	}
}
