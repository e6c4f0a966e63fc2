using System.Text.Json.Serialization;

namespace ShalePlugin.Auth
{
    /// <summary>
    /// A plugin session: the base URL, the session id and the signed-in user.
    /// </summary>
    public class ShaleCredentials
    {
        /// <summary>
        /// Excluded from JSON because it is computed. A session counts only when both the session
        /// id and the server URL are set.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => !string.IsNullOrEmpty(SessionId) && !string.IsNullOrEmpty(ServerUrl);

        /// <summary>
        /// Every property defaults to an empty string, so a new instance is the signed-out state.
        /// </summary>
        public string ServerUrl { get; set; } = string.Empty;
        public string SessionId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string OrganisationId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
    }
}
