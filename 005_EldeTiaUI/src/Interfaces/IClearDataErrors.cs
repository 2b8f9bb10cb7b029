/*
 * Clears validation errors, either for one named property or for all.
 */
namespace EldeTia.UI.Interfaces
{
    public interface IClearDataErrors<T>
    {
        void ClearErrors(string propertyName);

        void ClearErrors();
    }
}
