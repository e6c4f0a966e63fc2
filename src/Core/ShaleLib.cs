/*
 * Loads a native library through P/Invoke and wraps its exports as static methods that report
 * success with a bool and failure with an error string. IsAvailable finds the platform binary and
 * loads it once, and Load points every DllImport of that name at the loaded handle. Each public
 * wrapper calls EnsureAvailable, converts its strings to zero-terminated UTF-8 arrays, calls the
 * native function and hands the status to Finish, which builds the error text from the library's
 * last error message. Wrappers that return text give the native side a fixed buffer and read it
 * back up to the first zero byte. Every wrapper except NormalizeGlb and TileAndEncode catches
 * EntryPointNotFoundException, so a library that lacks that export yields an error instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ShalePlugin.Core
{
    public static class ShaleLib
    {
        /// <summary>
        /// Used both as the import name that the resolver in Load matches and as the key passed to
        /// ResolveNative.
        /// </summary>
        private const string DllName = "shale";
        /// <summary>
        /// Status returned by native functions on success; Finish treats any other value as an
        /// error.
        /// </summary>
        private const int ShaleOk = 0;
        /// <summary>
        /// Size of the buffer the native side writes hash text into; the same size is passed along
        /// so the native side knows the limit.
        /// </summary>
        private const int HashBufferSize = 65;
        private const int ContentTypeBufferSize = 128;

        /// <summary>
        /// Guards the three fields below so concurrent first calls load the library only once.
        /// </summary>
        private static readonly object LoadLock = new object();
        /// <summary>
        /// Set on the first call whether or not loading succeeds, so a failure is cached and never
        /// retried, even if the file shows up later.
        /// </summary>
        private static bool _loadAttempted;
        private static bool _loaded;
        private static nint _handle;

        [DllImport(DllName, EntryPoint = "shale_last_error_message", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint shale_last_error_message();

        [DllImport(DllName, EntryPoint = "shale_gltf_normalize_file", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_gltf_normalize_file(byte[] inputGlbPath, byte[] outputGlbPath, byte[] contentHashOut, nuint contentHashOutSize);

        [DllImport(DllName, EntryPoint = "shale_capture_tile_and_encode", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_capture_tile_and_encode(byte[] equirectExrPath, int sourceColorSpace, byte[] outputDir, int format, byte[] ktxExePath, byte[] contentHashOut, nuint contentHashOutSize);

        [DllImport(DllName, EntryPoint = "shale_content_hash_file", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_content_hash_file(byte[] path, byte[] contentHashOut, nuint contentHashOutSize);

        [DllImport(DllName, EntryPoint = "shale_hash_name", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_hash_name(byte[] utf8Name, out uint hashOut);

        [DllImport(DllName, EntryPoint = "shale_cryptomatte_node", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_cryptomatte_node(byte[] utf8Name, out uint nodeOut);

        [DllImport(DllName, EntryPoint = "shale_upload_plan_build_file", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_upload_plan_build_file(byte[] versionDir, byte[] outputPath);

        [DllImport(DllName, EntryPoint = "shale_upload_form_build_file", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_upload_form_build_file(byte[] grantJson, byte[] name, byte[] filePath, byte[] bodyPath, byte[] contentTypeOut, nuint contentTypeOutSize);

        [DllImport(DllName, EntryPoint = "shale_version_files_build_file", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_version_files_build_file(int kind, byte[] file, byte[] thumbnail, byte[] hash, byte[] outputPath);

        [DllImport(DllName, EntryPoint = "shale_embeds_build_file", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_embeds_build_file(byte[] sceneGraphPath, byte[] tagsPath, byte[] outputPath);

        [DllImport(DllName, EntryPoint = "shale_sidecar_build_file", CallingConvention = CallingConvention.Cdecl)]
        private static extern int shale_sidecar_build_file(byte[] noteJson, int mode, int imageWidth, int imageHeight, byte[] authorFallback, byte[] outputPath);

        /// <summary>
        /// The file name is chosen per platform: shale.dll on Windows, libshale.dylib on macOS,
        /// libshale.so everywhere else.
        /// </summary>
        public static string LibraryPath =>
            ShaleBundledFiles.ResolveNative(DllName, ShalePlatform.IsWindows ? "shale.dll" : ShalePlatform.IsMac ? "libshale.dylib" : "libshale.so");

        public static bool IsAvailable()
        {
            lock (LoadLock)
            {
                if (_loadAttempted)
                {
                    return _loaded;
                }
                _loadAttempted = true;
                string path = LibraryPath;
                // The File.Exists check comes first, so a missing file never reaches
                // NativeLibrary.TryLoad.
                _loaded = File.Exists(path) && Load(path);
                return _loaded;
            }
        }

        /// <summary>
        /// Runs at most once because of the _loadAttempted flag, which matters because an assembly
        /// can register only one import resolver. Returning IntPtr.Zero for other names sends them
        /// to the runtime's default probing.
        /// </summary>
        private static bool Load(string path)
        {
            if (!NativeLibrary.TryLoad(path, out _handle))
            {
                return false;
            }
            // The resolver must be in place before any extern is called; every wrapper calls
            // EnsureAvailable first, so the first native call binds to this handle.
            NativeLibrary.SetDllImportResolver(typeof(ShaleLib).Assembly,
                (name, assembly, searchPath) => name == DllName ? _handle : IntPtr.Zero);
            return true;
        }

        public static bool NormalizeGlb(string inputGlbPath, string outputGlbPath, out string contentHash, out string error)
        {
            contentHash = null;
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            byte[] hashBuffer = new byte[HashBufferSize];
            int status = shale_gltf_normalize_file(ToUtf8(inputGlbPath), ToUtf8(outputGlbPath), hashBuffer, (nuint)HashBufferSize);
            return Finish(status, hashBuffer, out contentHash, out error);
        }

        public static bool TileAndEncode(string equirectExrPath, ShaleLibColorSource colorSource, string outputDir, ShaleLibTileFormat format, string ktxExePath, out string contentHash, out string error)
        {
            contentHash = null;
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            byte[] hashBuffer = new byte[HashBufferSize];
            int status = shale_capture_tile_and_encode(
                ToUtf8(equirectExrPath),
                (int)colorSource,
                ToUtf8(outputDir),
                (int)format,
                string.IsNullOrEmpty(ktxExePath) ? null : ToUtf8(ktxExePath),
                hashBuffer,
                (nuint)HashBufferSize);
            return Finish(status, hashBuffer, out contentHash, out error);
        }

        public static bool BuildSidecarFile(string noteJson, ShaleLibSidecarMode mode, int imageWidth, int imageHeight, string authorFallback, string outputPath, out string error)
        {
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            int status;
            try
            {
                status = shale_sidecar_build_file(
                    ToUtf8(noteJson),
                    (int)mode,
                    imageWidth,
                    imageHeight,
                    string.IsNullOrEmpty(authorFallback) ? null : ToUtf8(authorFallback),
                    ToUtf8(outputPath));
            }
            catch (EntryPointNotFoundException)
            {
                error = "shale-lib is missing shale_sidecar_build_file; update shale-lib";
                return false;
            }
            return Finish(status, out error);
        }

        public static bool ContentHashFile(string path, out string contentHash, out string error)
        {
            contentHash = null;
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            byte[] hashBuffer = new byte[HashBufferSize];
            int status;
            try
            {
                status = shale_content_hash_file(ToUtf8(path), hashBuffer, (nuint)HashBufferSize);
            }
            catch (EntryPointNotFoundException)
            {
                error = "shale-lib is missing shale_content_hash_file; update shale-lib";
                return false;
            }
            return Finish(status, hashBuffer, out contentHash, out error);
        }

        public static bool HashName(string name, out uint hash, out string error)
        {
            hash = 0;
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            int status;
            try
            {
                // A null name is hashed as the empty string instead of throwing in ToUtf8.
                status = shale_hash_name(ToUtf8(name ?? string.Empty), out hash);
            }
            catch (EntryPointNotFoundException)
            {
                error = "shale-lib is missing shale_hash_name; update shale-lib";
                return false;
            }
            return Finish(status, out error);
        }

        public static bool CryptomatteNode(string name, out uint node, out string error)
        {
            node = 0;
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            int status;
            try
            {
                status = shale_cryptomatte_node(ToUtf8(name ?? string.Empty), out node);
            }
            catch (EntryPointNotFoundException)
            {
                error = "shale-lib is missing shale_cryptomatte_node; update shale-lib";
                return false;
            }
            return Finish(status, out error);
        }

        public static bool BuildUploadPlanFile(string versionDir, string outputPath, out string error)
        {
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            int status;
            try
            {
                status = shale_upload_plan_build_file(ToUtf8(versionDir), ToUtf8(outputPath));
            }
            catch (EntryPointNotFoundException)
            {
                error = "shale-lib is missing shale_upload_plan_build_file; update shale-lib";
                return false;
            }
            return Finish(status, out error);
        }

        public static bool BuildUploadFormFile(string grantJson, string name, string filePath, string bodyPath, out string contentType, out string error)
        {
            contentType = null;
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            byte[] contentTypeBuffer = new byte[ContentTypeBufferSize];
            int status;
            try
            {
                status = shale_upload_form_build_file(
                    ToUtf8(grantJson),
                    ToUtf8(name),
                    ToUtf8(filePath),
                    ToUtf8(bodyPath),
                    contentTypeBuffer,
                    (nuint)ContentTypeBufferSize);
            }
            catch (EntryPointNotFoundException)
            {
                error = "shale-lib is missing shale_upload_form_build_file; update shale-lib";
                return false;
            }
            return Finish(status, contentTypeBuffer, out contentType, out error);
        }

        public static bool BuildVersionFilesFile(ShaleLibVersionKind kind, string file, string thumbnail, string hash, string outputPath, out string error)
        {
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            int status;
            try
            {
                status = shale_version_files_build_file(
                    (int)kind,
                    ToUtf8(file),
                    thumbnail == null ? null : ToUtf8(thumbnail),
                    hash == null ? null : ToUtf8(hash),
                    ToUtf8(outputPath));
            }
            catch (EntryPointNotFoundException)
            {
                error = "shale-lib is missing shale_version_files_build_file; update shale-lib";
                return false;
            }
            return Finish(status, out error);
        }

        public static bool BuildEmbedsFile(string sceneGraphPath, string tagsPath, string outputPath, out string error)
        {
            if (!EnsureAvailable(out error))
            {
                return false;
            }
            int status;
            try
            {
                status = shale_embeds_build_file(ToUtf8(sceneGraphPath), ToUtf8(tagsPath), ToUtf8(outputPath));
            }
            catch (EntryPointNotFoundException)
            {
                error = "shale-lib is missing shale_embeds_build_file; update shale-lib";
                return false;
            }
            return Finish(status, out error);
        }

        /// <summary>
        /// Shared guard at the top of every wrapper; it triggers the one-time load through
        /// IsAvailable.
        /// </summary>
        private static bool EnsureAvailable(out string error)
        {
            error = IsAvailable() ? null : "shale-lib is not available";
            return error == null;
        }

        private static bool Finish(int status, out string error)
        {
            // The last error message is read only on failure. For example, status 3 gives
            // "shale-lib error 3: " followed by the native message, or nothing after the colon if
            // the library returns a null pointer.
            error = status == ShaleOk ? null : $"shale-lib error {status}: {FromUtf8(shale_last_error_message())}";
            return error == null;
        }

        /// <summary>
        /// Text is decoded only when the status is OK; on failure it stays null and error holds the
        /// message.
        /// </summary>
        private static bool Finish(int status, byte[] textBuffer, out string text, out string error)
        {
            text = Finish(status, out error) ? FromUtf8(textBuffer) : null;
            return error == null;
        }

        /// <summary>
        /// Array.Resize appends one zero byte as the C terminator, so "ab" becomes 61 62 00.
        /// Encoding.GetBytes throws on null, which is why some callers map null first.
        /// </summary>
        private static byte[] ToUtf8(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            Array.Resize(ref bytes, bytes.Length + 1);
            return bytes;
        }

        private static string FromUtf8(byte[] buffer)
        {
            // Decodes up to the first zero byte, or the whole buffer if the native side filled it
            // without one.
            int terminator = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, terminator < 0 ? buffer.Length : terminator);
        }

        /// <summary>
        /// Walks the native string one byte at a time until its zero terminator. The pointer is
        /// only read here, not freed, and a null pointer gives an empty string.
        /// </summary>
        private static string FromUtf8(nint text)
        {
            if (text == IntPtr.Zero)
            {
                return string.Empty;
            }
            List<byte> bytes = new List<byte>();
            int offset = 0;
            while (true)
            {
                byte value = Marshal.ReadByte(text, offset);
                if (value == 0)
                {
                    break;
                }
                bytes.Add(value);
                offset++;
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
