/*
 * Validation contract: turn validation on or off, read the error state, and run Validate,
 * optionally forced.
 */
namespace EldeTia.UI.ViewModels.Interfaces
{
    public interface IConnection
    {
        bool EnableValidation { get; set; }
        bool HasErrors { get; }

        void Validate(bool force);
    }
}
