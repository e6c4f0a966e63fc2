using ShalePlugin.Capture;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ShalePlugin.Core
{
    /// <summary>
    /// Content hashes and cryptomatte name IDs, computed by the native library
    /// with a managed fall-back when it is unavailable.
    /// </summary>
    public static class ShaleHash
    {
        /// <summary>
        /// Content SHA-256 (lowercase hex, no "sha256:" prefix) of a file
        /// on disk, streamed.
        /// </summary>
        public static string ContentHashFile(string path)
        {
            // The native result is returned as is. The managed fall-back must produce the same
            // lowercase hex, so both paths give identical strings.
            if (ShaleLib.ContentHashFile(path, out var nativeResult, out _)) return nativeResult;

            // Fall-back (lib gone): stream the file and hash on the C# side.
            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            return ToHex(sha.ComputeHash(stream));
        }

        /// <summary>Content SHA-256 of already-in-memory bytes.</summary>
        public static string ContentHash(byte[] bytes)
        {
            // There is no native path here; bytes already in memory are hashed directly.
            using var sha = SHA256.Create();
            return ToHex(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// murmurhash3_32 of a name (UTF-8) at seed 0.
        /// </summary>
        public static uint HashName(string name)
        {
            if (ShaleLib.HashName(name, out var nativeResult, out _)) return nativeResult;

            // Fall-back: the managed hash.
            return ShaleMurmurHash3.Hash(Encoding.UTF8.GetBytes(name ?? string.Empty), 0);
        }

        /// <summary>
        /// The cryptomatte per-node ID: the name's murmurhash3_32 mapped to a
        /// cryptomatte float and returned as that float's bits.
        /// </summary>
        public static uint CryptomatteNode(string name)
        {
            if (ShaleLib.CryptomatteNode(name, out var nativeResult, out _)) return nativeResult;

            // Fall-back: the managed composition.
            return ShaleMurmurHash3.HashFloatBits(
                ShaleMurmurHash3.HashToCryptomatteFloat(
                    ShaleMurmurHash3.Hash(Encoding.UTF8.GetBytes(name ?? string.Empty), 0)));
        }

        private static string ToHex(byte[] digest)
        {
            // Two lowercase hex digits per byte, so a 32-byte SHA-256 digest gives 64 characters.
            var builder = new StringBuilder(digest.Length * 2);
            foreach (var b in digest)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }
    }
}
