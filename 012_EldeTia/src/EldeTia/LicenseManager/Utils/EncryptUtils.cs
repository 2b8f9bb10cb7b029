using System.Security;

namespace EldeTia.LicenseManager.Utils;

public static class EncryptUtils {
    public static SecureString ConvertToSecureString(string value) {
        var secureString = new SecureString();
        foreach (var character in value) {
            secureString.AppendChar(character);
        }

        secureString.MakeReadOnly();
        return secureString;
    }
}
