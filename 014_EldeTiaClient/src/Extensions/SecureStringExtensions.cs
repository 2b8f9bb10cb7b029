using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace EldeTia.Client.Extensions;

/// <summary>
/// Extension methods for SecureString conversion and manipulation
/// </summary>
[SuppressUnmanagedCodeSecurity]
public static class SecureStringExtensions
{
    /// <summary>
    /// Converts a SecureString to a plain string
    /// </summary>
    /// <param name="secureString">The secure string to convert</param>
    /// <returns>The plain text string, or string.Empty if secureString is null</returns>
    public static string ToUnsecureString(this SecureString? secureString)
    {
        // Null and empty input both give an empty string without allocating unmanaged memory.
        if (secureString == null)
            return string.Empty;

        if (secureString.Length == 0)
            return string.Empty;

        IntPtr unmanagedString = IntPtr.Zero;
        try
        {
            // Copies the secret into an unmanaged BSTR that must be wiped afterwards.
            unmanagedString = Marshal.SecureStringToBSTR(secureString);
            return Marshal.PtrToStringBSTR(unmanagedString);
        }
        finally
        {
            if (unmanagedString != IntPtr.Zero)
            {
                // Zeroes the buffer before freeing it, so the plain text does not stay in
                // unmanaged memory; the returned managed string still holds it.
                Marshal.ZeroFreeBSTR(unmanagedString);
            }
        }
    }

    /// <summary>
    /// Copies characters from one SecureString to another
    /// </summary>
    /// <param name="source">Source secure string to copy from</param>
    /// <param name="destination">Destination secure string to copy to</param>
    public static void CopyInto(this SecureString? source, SecureString destination)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        if (destination == null)
            throw new ArgumentNullException(nameof(destination));

        // Cleared first, so the destination ends as an exact copy rather than appended text.
        destination.Clear();

        // Passes the secret through a managed string that stays in memory until it is collected.
        string plainText = source.ToUnsecureString();

        foreach (char c in plainText)
        {
            destination.AppendChar(c);
        }
    }

    /// <summary>
    /// Converts a plain string to a SecureString
    /// </summary>
    /// <param name="plainString">The plain text string to convert</param>
    /// <returns>A SecureString containing the same characters</returns>
    public static SecureString ToSecureString(this string plainString)
    {
        // Null input yields an empty SecureString instead of throwing.
        if (plainString == null)
            return new SecureString();

        var secure = new SecureString();
        foreach (var c in plainString)
        {
            secure.AppendChar(c);
        }
        return secure;
    }
}
