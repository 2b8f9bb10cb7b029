using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using EldeTia.Common.Utils;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Converters;

/// <summary>
/// Keeps a string encrypted in JSON. Uses ASP.NET Core data protection (the cross-platform stand-in for
/// Windows DPAPI); the key ring lives in the application data directory. A value that does not
/// unprotect (written by hand in plain text) is read as it stands.
/// </summary>
public class DpapiStringConverter : JsonConverter<string>
{
    private static readonly Lazy<IDataProtector> Protector = new(() =>
    {
        var services = new ServiceCollection();
        services.AddDataProtection()
            .SetApplicationName("EldeTia")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(PathUtils.GetApplicationDataDirectory()!, "DataProtection-Keys")));
        return services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>().CreateProtector("EldeTia.Client.Preferences");
    });

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        if (string.IsNullOrEmpty(text)) return text;
        try { return Protector.Value.Unprotect(text); }
        catch (CryptographicException) { return text; }
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(string.IsNullOrEmpty(value) ? value : Protector.Value.Protect(value));
    }
}
