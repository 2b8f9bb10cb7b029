using System.IO;
using System.IO.Compression;
using System.Text;

namespace EldeTia.Common.Utils;

/// <summary>
/// GZip of UTF-8 text, as scripts and logs are kept in the audit tables' binary columns.
/// </summary>
public static class StringCompressor
{
    public static byte[] Zip(string text)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            gzip.Write(bytes, 0, bytes.Length);
        }
        return output.ToArray();
    }

    public static string Unzip(byte[] bytes)
    {
        using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
