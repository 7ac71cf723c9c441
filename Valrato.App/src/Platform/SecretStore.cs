using System.Security.Cryptography;
using System.Text;

namespace Valrato.Platform;

/// <summary>
/// Encrypts secrets and the library for the current Windows user (DPAPI), so another account or
/// another PC cannot read them.
/// </summary>
public static class SecretStore
{
    /// <summary>The text encrypted and in base64, ready for the settings file.</summary>
    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectBytes(Encoding.UTF8.GetBytes(plain)));

    /// <summary>The text back, or "" for empty or unreadable input.</summary>
    public static string Unprotect(string protectedText)
    {
        if (protectedText.Length == 0) return "";
        try
        {
            return UnprotectBytes(Convert.FromBase64String(protectedText)) is { } plain
                ? Encoding.UTF8.GetString(plain)
                : "";
        }
        catch (FormatException)
        {
            return "";
        }
    }

    public static byte[] ProtectBytes(byte[] plain) =>
        ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

    /// <summary>The bytes back, or null when they cannot be decrypted for this user.</summary>
    public static byte[]? UnprotectBytes(byte[] data)
    {
        try
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
