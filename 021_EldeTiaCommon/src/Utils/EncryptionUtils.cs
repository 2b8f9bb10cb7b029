using System.Security;
using System.Security.Cryptography;
using System.Text;
using EldeTia.Common.Extensions;

namespace EldeTia.Common.Utils;

/// <summary>
/// Protects saved secrets with AES-GCM under a key made from the current user, this machine and a per-file salt,
/// so a file copied to another user or machine cannot be read back.
/// </summary>
public static class EncryptionUtils
{
    public const string CipherPrefix = "enc1:";

    /// <summary>
    /// What Decrypt gives for a value it cannot read.
    /// </summary>
    public const string UnreadableValue = "\u0000unreadable\u0000";

    public static string Encrypt(string plainText, byte[] salt)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(DeriveKey(salt), tag.Length))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }
        return CipherPrefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>
    /// A value without the cipher prefix is taken as plain text and returned as is.
    /// </summary>
    public static string Decrypt(string cipherText, byte[] salt)
    {
        if (!cipherText.StartsWith(CipherPrefix, StringComparison.Ordinal)) return cipherText;
        try
        {
            var data = Convert.FromBase64String(cipherText[CipherPrefix.Length..]);
            int nonceSize = AesGcm.NonceByteSizes.MaxSize, tagSize = AesGcm.TagByteSizes.MaxSize;
            var plain = new byte[data.Length - nonceSize - tagSize];
            using var aes = new AesGcm(DeriveKey(salt), tagSize);
            aes.Decrypt(data.AsSpan(0, nonceSize), data.AsSpan(nonceSize + tagSize), data.AsSpan(nonceSize, tagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return UnreadableValue;
        }
    }

    public static bool IsUnreadable(string? value) => value == UnreadableValue;

    public static bool IsUnreadable(SecureString? value) => value != null && value.Length == UnreadableValue.Length && value.ToUnsecureString() == UnreadableValue;

    private static byte[] DeriveKey(byte[] salt)
    {
        var secret = Encoding.UTF8.GetBytes($"{ProductInfo.Product}|{Environment.UserName}|{Environment.MachineName}");
        return Rfc2898DeriveBytes.Pbkdf2(secret, salt, 100_000, HashAlgorithmName.SHA256, 32);
    }
}
