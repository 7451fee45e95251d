/*
 * Holds the unlocked memo key for the signed-in user. StoreKey keeps it in memory, writes it to a
 * per-machine key file (DPAPI-protected on Windows) and records a check value for that user, so a
 * later key for the same user can be verified before it is used. ClearKey forgets the key and its
 * file but keeps the check value.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ElneRo.Services;

public class KeyStoreService
{
    private const string CheckText = "elnero-key-check";

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tellator");
    private static string KeyFile => Path.Combine(Dir, "key.dat");
    private static string CheckFile(string userId) => Path.Combine(Dir, $"keycheck_{userId}.txt");

    private byte[]? _key;

    public byte[]? GetKey() => _key;

    /// <summary>True when no check value is recorded for the user yet, or the key opens it.</summary>
    public bool VerifyKey(byte[] key, string userId)
    {
        var file = CheckFile(userId);
        if (!File.Exists(file)) return true;
        try { return CryptoService.Decrypt(key, File.ReadAllText(file)) == CheckText; }
        catch { return false; }
    }

    public void StoreKey(byte[] key, string userId)
    {
        _key = key;
        Directory.CreateDirectory(Dir);
        File.WriteAllText(CheckFile(userId), CryptoService.Encrypt(key, CheckText));
        File.WriteAllBytes(KeyFile, Protect(Encoding.UTF8.GetBytes(
            JsonConvert.SerializeObject(new { userId, key = Convert.ToBase64String(key) }))));
    }

    /// <summary>Reads the key file written by StoreKey; false when it is missing or unreadable.</summary>
    public bool LoadKeyFromDisk()
    {
        try
        {
            if (!File.Exists(KeyFile)) return false;
            var o = Newtonsoft.Json.Linq.JObject.Parse(Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(KeyFile))));
            _key = Convert.FromBase64String((string)o["key"]!);
            return true;
        }
        catch { return false; }
    }

    public void ClearKey()
    {
        _key = null;
        try { if (File.Exists(KeyFile)) File.Delete(KeyFile); } catch { }
    }

    private static byte[] Protect(byte[] data) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser) : data;

    private static byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser) : data;
}
