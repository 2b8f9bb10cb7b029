/*
 * Contract for clearing recorded errors, either for one named property or for all of them.
 */
namespace EldeTia.Client.Contracts.Interfaces;

public interface IClearDataErrors<T>
{
    public void ClearErrors(string propertyName);
    public void ClearErrors();
}
