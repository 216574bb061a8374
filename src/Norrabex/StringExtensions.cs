/*
 * Turns sensitive text into what the log may hold: MD5 and SHA-256 hashes as lowercase hex of the
 * UTF-8 bytes, and Rijndael (AES-256, CBC) ciphertext as Base64 under the library's own key.
 */
using System.Security.Cryptography;
using System.Text;

namespace Norrabex;

internal static class StringExtensions
{
    internal static readonly byte[] CipherKey = Encoding.UTF8.GetBytes("Norrabex.Serilog.LogCipher.Key32");
    internal static readonly byte[] CipherIv = Encoding.UTF8.GetBytes("Norrabex.Log.IV!");

    internal static string Md5Hashing(this string value)
    {
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(value)));
    }

    internal static string Sha256Hashing(this string value)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    internal static string RijndaelEncrypt(this string value)
    {
        using var aes = Aes.Create();
        aes.Key = CipherKey;
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(value), CipherIv));
    }
}
