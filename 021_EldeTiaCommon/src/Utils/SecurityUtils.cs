/*
 * Hashes a string's ASCII bytes with MD5 and returns the 16-byte digest as 32 uppercase hex
 * characters; non-ASCII characters become '?' before hashing.
 */
using System.Security.Cryptography;
using System.Text;

namespace EldeTia.Common.Utils;

public class SecurityUtils
{
    public static string CalculateMD5Hash(string input)
    {
        using var md5 = MD5.Create();
        byte[] inputBytes = Encoding.ASCII.GetBytes(input);
        byte[] hash = md5.ComputeHash(inputBytes);
        var sb = new StringBuilder();

        for (int i = 0; i < hash.Length; i++)
        {
            sb.Append(hash[i].ToString("X2"));
        }

        return sb.ToString();
    }

}
