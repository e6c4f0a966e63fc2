/*
 * Stores the sign-in fields as named strings and the developer-mode flag as a bool in one settings
 * section, which the constructor fetches once so that every Load, Save and Clear works on the same
 * section.
 */
using Rhino;
using Rhino.PlugIns;
using ShalePlugin.Core;

namespace ShalePlugin.Auth
{
    /// <summary>
    /// Persists credentials and the developer-mode flag using Rhino's PersistentSettings.
    /// </summary>
    public class RhinoSettingsCredentialStore : IShaleCredentialStore
    {
        private const string SectionKey = "Auth";
        private readonly PersistentSettings _settings;

        public RhinoSettingsCredentialStore(PlugIn plugin)
        {
            // The section is looked up once here, and all later reads and writes go through this
            // field.
            _settings = ShaleSettingsSection.GetOrCreate(plugin, SectionKey);
        }

        public ShaleCredentials Load()
        {
            // A key that was never written comes back as an empty string, so a fresh install loads
            // credentials whose IsValid is false.
            return new ShaleCredentials
            {
                ServerUrl = _settings.GetString("ServerUrl", string.Empty),
                SessionId = _settings.GetString("SessionId", string.Empty),
                UserId = _settings.GetString("UserId", string.Empty),
                OrganisationId = _settings.GetString("OrganisationId", string.Empty),
                DisplayName = _settings.GetString("DisplayName", string.Empty),
                Email = _settings.GetString("Email", string.Empty),
            };
        }

        public void Save(ShaleCredentials credentials)
        {
            _settings.SetString("ServerUrl", credentials.ServerUrl);
            _settings.SetString("SessionId", credentials.SessionId);
            _settings.SetString("UserId", credentials.UserId);
            _settings.SetString("OrganisationId", credentials.OrganisationId);
            _settings.SetString("DisplayName", credentials.DisplayName);
            _settings.SetString("Email", credentials.Email);
        }

        public void Clear()
        {
            // Clearing writes empty strings over every key rather than removing them, so a later
            // Load returns empty fields and an empty SessionId.
            Save(new ShaleCredentials());
        }

        /// <summary>
        /// Defaults to false when the flag has never been saved.
        /// </summary>
        public bool LoadDeveloperMode() => _settings.GetBool("DeveloperMode", false);

        public void SaveDeveloperMode(bool developerMode) => _settings.SetBool("DeveloperMode", developerMode);
    }
}
