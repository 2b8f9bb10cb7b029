using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// The content identity of a merged template: a SHA-256 of the canonical script
/// rendering in <see cref="EldeTia.Templates.Services.ScriptSurface.Write"/>,
/// stamped with the template's version.
/// </summary>
public static class StructuralFingerprint
{
    public static string Compute( DataTemplate template )
    {
        ArgumentNullException.ThrowIfNull( template );

        // Hashes the template at its own current version.
        return Compute( template, template.Version );
    }

    /// <summary>
    /// The identity the template would carry at the given <c>version</c>.
    /// </summary>
    /// <param name="template">The template, at any version.</param>
    /// <param name="version">The version to hash it as.</param>
    public static string Compute( DataTemplate template, int version )
    {
        ArgumentNullException.ThrowIfNull( template );

        JsonObject surface = Templates.Services.ScriptSurface.Write( template );

        // Overwrites any "version" the surface had, so the same structure at two versions gives
        // two identities.
        surface["version"] = version;

        // The hash covers the serialised text, so it changes if the surface's property order
        // changes.
        byte[] hash = SHA256.HashData( Encoding.UTF8.GetBytes( surface.ToJsonString() ) );

        // 32 hash bytes give 64 upper-case hex characters.
        return Convert.ToHexString( hash );
    }
}
