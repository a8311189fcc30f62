using System.Security.Cryptography;

namespace Polyfills;

/// <summary>
/// SHA-256 under the name BuiltInKeys calls it by (it imports Polyfills).
/// </summary>
public static class SHA256Polyfill
{
    public static byte[] HashData(byte[] source) => SHA256.HashData(source);
}
