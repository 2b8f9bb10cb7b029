/*
 * Converts between SecureString and plain string in both directions; SecureStringConverter uses
 * them to unwrap a value before encrypting and to rebuild one after decrypting.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace EldeTia.Common.Extensions;

public static class SecureStringExtensions
{
    /// <summary>
    /// Null gives string.Empty.
    /// </summary>
    public static string ToUnsecureString(this SecureString? secureString)
    {
        if (secureString == null || secureString.Length == 0) return string.Empty;

        // Starts at zero so the finally block has a defined pointer even if the copy throws.
        var unmanagedString = IntPtr.Zero;
        try
        {
            unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            return Marshal.PtrToStringUni(unmanagedString) ?? string.Empty;
        }
        finally
        {
            // Zeroes the unmanaged copy before freeing it, so the plain text survives only in the
            // returned string.
            Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
        }
    }

    /// <summary>
    /// Null gives an empty SecureString.
    /// </summary>
    public static SecureString ToSecureString(this string? plainString)
    {
        var secure = new SecureString();
        foreach (var c in plainString ?? string.Empty)
        {
            secure.AppendChar(c);
        }
        return secure;
    }
}
