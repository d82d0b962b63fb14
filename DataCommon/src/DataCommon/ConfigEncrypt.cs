using System;
using System.Security.Cryptography;
using System.Text;

namespace DataCommon;

public class ConfigEncrypt
{
    private const string BaseString = "CONFIG_ENCRYPT_BASE_PLACEHOLDER";

    /// <summary>
    /// Derives a password as MD5 of the SHA-512 of "BaseString|seed" in UTF-8, so it is always 32
    /// lowercase hex characters. The same seed always gives the same password.
    /// </summary>
    public static string GetPassword(string seed)
    {
        var str = $"{BaseString}|{seed}";

        using var sha512 = SHA512.Create();
        using var md5 = MD5.Create();
        var bytes = Encoding.UTF8.GetBytes(str);
        var newBytes = sha512.ComputeHash(bytes);
        newBytes = md5.ComputeHash(newBytes);
        // BitConverter writes bytes as "AB-CD-..."; the dashes are removed and the text lowercased
        // to give plain hex.
        return BitConverter.ToString(newBytes).Replace("-", "").ToLowerInvariant();
    }
}
