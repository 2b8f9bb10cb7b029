namespace EldeTia.Common.Security;

/// <summary>
/// Unprotect reverses Protect; both take the same optional entropy, null by default.
/// </summary>
public interface ISecretService
{
    /// <summary>
    ///  Encrypt the supplied data
    /// </summary>
    byte[] Protect(byte[] data, byte[] optionalEntropy = null);

    /// <summary>
    ///  Decrypt the supplied data
    /// </summary>
    byte[] Unprotect(byte[] data, byte[] optionalEntropy = null);
}
