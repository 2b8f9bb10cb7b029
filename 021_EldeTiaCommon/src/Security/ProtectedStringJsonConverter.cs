using System.Text.Json;
using System.Text.Json.Serialization;
using EldeTia.Common.Utils;

namespace EldeTia.Common.Security;

/// <summary>
/// Writes a string encrypted by EncryptionUtils. A value that cannot be decrypted on read is kept as the ciphertext,
/// so saving again does not lose it; a plain value from an older file reads as is.
/// </summary>
public sealed class ProtectedStringJsonConverter(byte[] salt) : JsonConverter<string>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        if (value == null) return null;
        var plain = EncryptionUtils.Decrypt(value, salt);
        return EncryptionUtils.IsUnreadable(plain) ? value : plain;
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(IsKeptCiphertext(value) ? value : EncryptionUtils.Encrypt(value, salt));
    }

    /// <summary>
    /// True for a value that is still ciphertext, i.e. one the converter could not decrypt.
    /// </summary>
    public static bool IsKeptCiphertext(string? value) => value != null && value.StartsWith(EncryptionUtils.CipherPrefix, StringComparison.Ordinal);
}
