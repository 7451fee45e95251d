/*
 * Encrypts memo content with the user's 32-byte key. DeriveKey turns a password or PIN into that
 * key with PBKDF2-SHA256 salted by the user id; Encrypt seals text with AES-GCM under a fresh nonce
 * and returns a small JSON text of the Base64 nonce, ciphertext and tag, which Decrypt opens again.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ElneRo.Services;

public static class CryptoService
{
    private const int Iterations = 100_000;

    public static byte[] DeriveKey(string password, string userId) =>
        Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes("elnero:" + userId), Iterations, HashAlgorithmName.SHA256, 32);

    public static string Encrypt(byte[] key, string plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, data, cipher, tag);
        return new JObject
        {
            ["iv"] = Convert.ToBase64String(nonce),
            ["ct"] = Convert.ToBase64String(cipher),
            ["tag"] = Convert.ToBase64String(tag),
        }.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>Throws when the text is not sealed content or the key does not open it.</summary>
    public static string Decrypt(byte[] key, string sealedText)
    {
        var o = JObject.Parse(sealedText);
        var nonce = Convert.FromBase64String((string)o["iv"]!);
        var cipher = Convert.FromBase64String((string)o["ct"]!);
        var tag = Convert.FromBase64String((string)o["tag"]!);
        var plain = new byte[cipher.Length];
        using (var aes = new AesGcm(key, 16)) aes.Decrypt(nonce, cipher, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }
}
