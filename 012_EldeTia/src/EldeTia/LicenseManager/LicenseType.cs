/*
 * Lists the seven license kinds as one enum, with no other code.
 */
namespace EldeTia.LicenseManager
{
    /// <summary>
    /// Unset values default to Trial, the zero member.
    /// </summary>
    public enum LicenseType { Trial, Standard, Professional, Enterprise, Evaluation, Agent, Unlicensed }
}
