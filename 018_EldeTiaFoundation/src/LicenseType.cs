/*
 * Defines six license kinds as a plain enum with values 0 to 5.
 */
namespace EldeTia.Foundation
{
    public enum LicenseType
    {
        Trial,
        Standard,
        Professional,
        Enterprise,
        Evaluation,
        Unlicensed
    }
}
