using System.Security.Cryptography;
using Serilog;

namespace SelriLio.Data;

/// <summary>
/// Keeps the database password in a file that only this Windows user can decrypt (DPAPI), so the
/// LiteDB file is unreadable if copied elsewhere.
/// </summary>
public static class DatabaseKeyManager
{
    /// <summary>
    /// Returns "" when DPAPI is unavailable or the file cannot be decrypted; DataStore then opens
    /// unencrypted. An undecryptable key file is never overwritten, so the old data stays
    /// recoverable if the original profile comes back.
    /// </summary>
    public static string GetOrCreateKey(string keyFilePath)
    {
        try
        {
            if (File.Exists(keyFilePath))
                return Convert.ToHexString(ProtectedData.Unprotect(
                    File.ReadAllBytes(keyFilePath), null, DataProtectionScope.CurrentUser));

            // Hex, not Base64: the key goes into a LiteDB connection string, where '=' is a separator.
            var key = RandomNumberGenerator.GetBytes(32);
            var protectedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(keyFilePath)!);
            File.WriteAllBytes(keyFilePath, protectedKey);
            return Convert.ToHexString(key);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Database key unavailable; the database will not be encrypted");
            return "";
        }
    }
}
