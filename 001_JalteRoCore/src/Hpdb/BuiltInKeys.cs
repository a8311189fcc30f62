using System.Security.Cryptography;
using System.Text;
using Polyfills;

namespace JalteRo.Core.Hpdb;

/// <summary>
/// Kunci bawaan. Disimpan TERENKRIPSI (AES-CBC, kunci = SHA-256 dari salt,
/// IV = 16 byte pertama blob) — TANPA kunci plaintext di kode.
/// </summary>
public static class BuiltInKeys
{
    private const string Salt = "<ENCRYPTION_SALT>";
    private const string GoogleMapsBlob = "<ENCRYPTED_GOOGLE_MAPS_KEY>";

    private static string? _googleMaps;
    /// <summary>
    /// Decrypted once on first read and cached; an empty result is cached as well, so a bad blob is
    /// not retried.
    /// </summary>
    public static string GoogleMaps => _googleMaps ??= Decrypt(GoogleMapsBlob);

    private static string Decrypt(string blob)
    {
        try
        {
            var raw = Convert.FromBase64String(blob);
            using var aes = Aes.Create();
            // The AES key is the SHA-256 of the UTF-8 salt, which gives 32 bytes and so AES-256.
            aes.Key = SHA256Polyfill.HashData(Encoding.UTF8.GetBytes(Salt));
            // The first 16 bytes of the blob are the IV, and the ciphertext is what follows them.
            aes.IV = raw.Take(16).ToArray();
            using var t = aes.CreateDecryptor();
            return Encoding.UTF8.GetString(t.TransformFinalBlock(raw, 16, raw.Length - 16));
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException)
        {
            // A blob that is too short for the IV also ends up here, through the cryptographic
            // exception.
            return ""; // blob rusak = perlakukan seperti key tak tersedia
        }
    }
}
