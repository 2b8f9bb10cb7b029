/*
 * Defines a stateless event class whose only member is an empty parameterless constructor.
 */
namespace EldeTia.PackageManager
{
    public class PackageSourceEvent
    {

        #region Constructors

        public PackageSourceEvent()
        {
           
        }

        #endregion

    }
}
