/*
 * Stores private byte data on disk. On Windows it encrypts with DPAPI for the current user, using
 * fixed extra entropy. Elsewhere it writes plain bytes and limits access by making the directory
 * owner-only read/write/execute and the file owner-only read/write. ReadBytes reverses this and
 * returns null both for a missing file and for Windows data that fails to decrypt, so callers see
 * both cases as no data.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ShalePlugin.Core
{
    public static class ShalePrivateFile
    {
        private const UnixFileMode OwnerOnlyDirectory = UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead;
        private const UnixFileMode OwnerOnlyFile = UnixFileMode.UserWrite | UnixFileMode.UserRead;

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Shale Rhino plugin");

        public static void WriteBytes(string path, byte[] data)
        {
            string directory = Path.GetDirectoryName(path);
            if (ShalePlatform.IsWindows)
            {
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(path, ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
                return;
            }
            Directory.CreateDirectory(directory, OwnerOnlyDirectory);
            // The create mode only applies when the directory is new, so an existing directory is
            // tightened explicitly.
            File.SetUnixFileMode(directory, OwnerOnlyDirectory);
            FileStreamOptions options = new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = OwnerOnlyFile,
            };
            using (FileStream stream = new FileStream(path, options))
            {
                // UnixCreateMode only applies to a newly created file; an existing file that is
                // being truncated gets its mode reset here, before any data is written.
                File.SetUnixFileMode(path, OwnerOnlyFile);
                stream.Write(data, 0, data.Length);
            }
        }

        public static byte[] ReadBytes(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            byte[] stored = File.ReadAllBytes(path);
            if (!ShalePlatform.IsWindows)
            {
                return stored;
            }
            try
            {
                return ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        public static void Delete(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
