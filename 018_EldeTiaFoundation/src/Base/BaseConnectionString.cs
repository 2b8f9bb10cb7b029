using EldeTia.Common;
using EldeTia.Common.Utils;

namespace EldeTia.Foundation.Base;

/// <summary>
/// A saved connection (database or version control) that reads and writes itself as one string.
/// </summary>
public abstract class BaseConnectionString
{
    private const string SaltIdentifier = "connection_string";

    public abstract string System { get; set; }

    public abstract string ConnectionName { get; set; }

    public abstract string ConnectionString { get; set; }

    public virtual DatabaseVendor DatabaseVendor => throw new NotSupportedException($"A {System} connection has no database vendor.");

    /// <summary>
    /// Set when the last string given to <see cref="ConnectionString"/> could not be read whole.
    /// </summary>
    public bool ParseFailed { get; protected set; }

    protected static string EncryptPassword(string password)
    {
        return string.IsNullOrEmpty(password) ? string.Empty : EncryptionUtils.Encrypt(password, FileSaltService.Instance.GetSalt(SaltIdentifier));
    }

    /// <summary>
    /// A password that cannot be decrypted here (another user or machine) reads as empty.
    /// </summary>
    protected static string DecryptPassword(string password)
    {
        if (string.IsNullOrEmpty(password)) return string.Empty;
        var plain = EncryptionUtils.Decrypt(password, FileSaltService.Instance.GetSalt(SaltIdentifier));
        return EncryptionUtils.IsUnreadable(plain) ? string.Empty : plain;
    }
}
