/*
 * Turns raw bytes into text and removes credentials from a uri string before it is written
 * anywhere. The two static helpers are independent and share no state.
 */
using System.Text;

namespace EldeTia.Tools.Services;

public static class BlobText
    {
        public static string Decode(byte[] blob)
        {
            ArgumentNullException.ThrowIfNull(blob);
            // Text is read as UTF-8 unless a byte order mark names another encoding, such as
            // UTF-16, in which case the mark wins.
            using var reader = new StreamReader(new MemoryStream(blob), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }

        // A remote uri may embed credentials, which must never reach the output.
        public static string WithoutCredentials(string uri)
        {
            ArgumentNullException.ThrowIfNull(uri);
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || parsed.UserInfo.Length == 0)
            {
                return uri;
            }
            var builder = new UriBuilder(parsed) { Password = string.Empty };
            if (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)
            {
                builder.UserName = string.Empty;
            }
            return builder.Uri.AbsoluteUri;
        }
    }
