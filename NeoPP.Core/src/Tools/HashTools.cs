using System.Security.Cryptography;
using System.Text;

namespace NeoPP.Core.Tools;

/// <summary>Prüfsummen über die UTF-8-Bytes eines Textes.</summary>
public static class HashTools
{
    /// <summary>(Name, Hex in Kleinbuchstaben) für MD5, SHA-1, SHA-256, SHA-384 und SHA-512.</summary>
    public static IReadOnlyList<(string Name, string Hex)> All(string text)
    {
        var b = Encoding.UTF8.GetBytes(text);
        return
        [
            ("MD5", Hex(MD5.HashData(b))),
            ("SHA-1", Hex(SHA1.HashData(b))),
            ("SHA-256", Hex(SHA256.HashData(b))),
            ("SHA-384", Hex(SHA384.HashData(b))),
            ("SHA-512", Hex(SHA512.HashData(b))),
        ];

        static string Hex(byte[] h) => Convert.ToHexString(h).ToLowerInvariant();
    }
}
