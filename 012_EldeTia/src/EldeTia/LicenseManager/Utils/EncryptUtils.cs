/*
 * Wraps a string in a read-only SecureString, so the returned value cannot be changed.
 */
using System.Security;
using EldeTia.Common.Extensions;

namespace EldeTia.LicenseManager.Utils;

public static class EncryptUtils {
    public static SecureString ConvertToSecureString(string value) {
        var secureString = value.ToSecureString();
        secureString.MakeReadOnly();
        return secureString;
    }
}
