using System;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace FENVOMEX.Launcher.Wpf.Utilities;

/// <summary>
/// Keeps the remembered password in settings.json encrypted with AES under a key derived from the
/// user and the machine, so it decrypts only for the same user on the same machine.
/// </summary>
public static class DataStore {
    private static byte[] Key => SHA256.HashData(
        Encoding.UTF8.GetBytes($"{Environment.UserDomainName}\\{Environment.UserName}@{Environment.MachineName}"));

    public static SecureString ToSecureString(string input) => new NetworkCredential(string.Empty, input).SecurePassword;

    public static string ToInsecureString(SecureString input) => new NetworkCredential(string.Empty, input).Password;

    /// <summary>Base64 of a random IV followed by the cipher text.</summary>
    public static string EncryptString(SecureString input) {
        using var aes = Aes.Create();
        aes.Key = Key;
        var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(ToInsecureString(input)), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. encrypted]);
    }

    /// <summary>An empty string when the text is not one that this user encrypted on this machine.</summary>
    public static SecureString DecryptString(string encryptedData) {
        try {
            var data = Convert.FromBase64String(encryptedData);
            using var aes = Aes.Create();
            aes.Key = Key;
            return ToSecureString(Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16))));
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException) {
            return new SecureString();
        }
    }
}
