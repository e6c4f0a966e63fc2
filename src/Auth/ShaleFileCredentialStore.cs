/*
 * Keeps the session as JSON bytes in a file read and written through ShalePrivateFile, and hands
 * the developer-mode flag to an inner settings store. Every Load first moves a session still held
 * by that inner store into the file, then reads the file. Read, write and delete failures are
 * swallowed: a failed read falls back to empty credentials, and a failed write or delete produces
 * a log line.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using ShalePlugin.Core;

namespace ShalePlugin.Auth
{
    /// <summary>
    /// Persists the plugin session as JSON in a private file, so the sign-in survives
    /// restarting Rhino. The developer-mode flag stays in the settings store.
    /// </summary>
    public class ShaleFileCredentialStore : IShaleCredentialStore
    {
        public const string FileName = "credentials.dat";

        private readonly string _path;
        private readonly IShaleCredentialStore _settingsStore;
        private readonly Action<string> _log;

        public ShaleFileCredentialStore(string path, IShaleCredentialStore settingsStore, Action<string> log)
        {
            _path = path;
            _settingsStore = settingsStore;
            _log = log;
        }

        public ShaleCredentials Load()
        {
            // Migration runs before the read, so a session found only in the old store is written
            // to the file and returned by this same call.
            MoveLegacyCredentials();
            try
            {
                var bytes = ShalePrivateFile.ReadBytes(_path);
                // A null read means there is no file, and a JSON literal null deserializes to
                // null; both give empty, invalid credentials.
                return bytes is null
                    ? new ShaleCredentials()
                    : JsonSerializer.Deserialize<ShaleCredentials>(bytes) ?? new ShaleCredentials();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Unreadable or corrupt data is treated as signed out instead of being thrown to
                // the caller.
                return new ShaleCredentials();
            }
        }

        public void Save(ShaleCredentials credentials)
        {
            try
            {
                ShalePrivateFile.WriteBytes(_path, JsonSerializer.SerializeToUtf8Bytes(credentials));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                _log($"Could not save the sign-in; it will last until Rhino closes: {ex.Message}");
            }
        }

        public void Clear()
        {
            try
            {
                // Clear removes the file rather than overwriting it, so a later Load takes the
                // null branch.
                ShalePrivateFile.Delete(_path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log($"Could not delete the saved sign-in: {ex.Message}");
            }
        }

        public bool LoadDeveloperMode() => _settingsStore.LoadDeveloperMode();

        public void SaveDeveloperMode(bool developerMode) => _settingsStore.SaveDeveloperMode(developerMode);

        /// <summary>
        /// Copies a session left under the previous storage (Rhino's plugin settings) into this
        /// file and clears it there, so an upgrade keeps the user signed in.
        /// </summary>
        private void MoveLegacyCredentials()
        {
            var legacy = _settingsStore.Load();
            if (string.IsNullOrEmpty(legacy.SessionId))
            {
                return;
            }

            // An existing file wins: the legacy session is copied only when no file is present, so
            // it never overwrites a newer sign-in.
            if (!File.Exists(_path))
            {
                Save(legacy);
            }

            // This is checked again because Save swallows write failures. The legacy copy is
            // cleared only once the file exists, so a failed write leaves it in place for the next
            // Load to try again.
            if (File.Exists(_path))
            {
                _settingsStore.Clear();
            }
        }
    }
}
