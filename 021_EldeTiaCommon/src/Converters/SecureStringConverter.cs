using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using EldeTia.Common.Extensions;
using EldeTia.Common.Utils;

namespace EldeTia.Common.Converters;

/// <summary>
/// Saves a SecureString encrypted by EncryptionUtils with the given salt. A value that cannot be decrypted reads as
/// EncryptionUtils' unreadable value, which SavedCredential treats as not saved.
/// </summary>
public sealed class SecureStringConverter(byte[] salt) : JsonConverter<SecureString>
{
    public override SecureString? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        return value == null ? null : EncryptionUtils.Decrypt(value, salt).ToSecureString();
    }

    public override void Write(Utf8JsonWriter writer, SecureString value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(EncryptionUtils.Encrypt(value.ToUnsecureString(), salt));
    }
}
