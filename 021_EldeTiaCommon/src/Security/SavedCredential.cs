using System.Diagnostics.CodeAnalysis;
using System.Security;
using EldeTia.Common.Extensions;
using EldeTia.Common.Utils;

namespace EldeTia.Common.Security;

/// <summary>
/// Answers "is this saved credential value genuinely there?" for either storage shape:
/// a legacy plain <see cref="string"/> field, or a <see cref="SecureString"/> field.
///
/// A saved value is <b>unusable when it cannot be read back</b>. Two detectors are
/// consulted: <see cref="EncryptionUtils"/> for values it cannot decrypt, and
/// <see cref="ProtectedStringJsonConverter"/> for ciphertext the store has kept as is.
/// </summary>
public static class SavedCredential
{
    public static bool IsUnreadable(SecureString? value)
    {
        // Null and empty are never called unreadable. The value becomes a plain string only when
        // EncryptionUtils does not already flag it.
        return value is not null && value.Length > 0 && (EncryptionUtils.IsUnreadable(value) || ProtectedStringJsonConverter.IsKeptCiphertext(value.ToUnsecureString()));
    }

    public static bool IsUnreadable(string? value)
    {
        // False for null or empty, so a false result does not mean a value is present.
        return !string.IsNullOrEmpty(value) && (ProtectedStringJsonConverter.IsKeptCiphertext(value) || EncryptionUtils.IsUnreadable(value));
    }
    
    public static string Usable(SecureString? value)
    {
        return IsUnreadable(value) ? string.Empty : value.ToUnsecureString();
    }

    public static string Usable(string? value)
    {
        // The result is never null: null, empty and unreadable input all give string.Empty.
        return !string.IsNullOrEmpty(value) && !IsUnreadable(value) ? value : string.Empty;
    }

    /// <summary>
    /// True when the value is there <i>and</i> a credential this profile store can
    /// actually use. Empty, null or unreadable all read as not saved.
    /// </summary>
    public static bool HasValue([NotNullWhen(true)] SecureString? value) => Usable(value).Length > 0;

    /// <summary>
    /// NotNullWhen holds because Usable returns string.Empty for null.
    /// </summary>
    public static bool HasValue([NotNullWhen(true)] string? value) => Usable(value).Length > 0;

    /// <summary>
    /// The saved credential when it is genuinely usable; otherwise <c>null</c>.
    /// A usable value is returned through unchanged; absent, empty and unreadable
    /// values all become <c>null</c>. Never the ciphertext.
    /// </summary>
    public static SecureString? UsableOrNull(SecureString? value) =>
        value is { Length: > 0 } && !IsUnreadable(value) ? value : null;
}
