/*
 * Adapts EncryptUtils to the Rally library's IEncryptionRoutines interface, swapping the argument
 * order, since these methods receive the key first and EncryptUtils takes the text first.
 */
using EldeTia.Core.Utils;
using Rally.RestApi.Auth;

namespace EldeTia.Rally
{
    /// <summary>
    /// EncryptionUtilities for Rally API
    /// </summary>
    public class EncryptionUtilities : IEncryptionRoutines
    {
        public string EncryptString(string keyString, string textToEncrypt)
        {
            return EncryptUtils.Encrypt(textToEncrypt, keyString);
        }

        public string DecryptString(string keyString, string textToDecrypt)
        {
            return EncryptUtils.Decrypt(textToDecrypt, keyString);
        }
    }
}
