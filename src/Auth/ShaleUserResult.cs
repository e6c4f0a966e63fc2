/*
 * Holds the result of fetching the signed-in user. Ok carries the four user fields with an empty
 * error, while Fail carries only a message and leaves every field empty.
 */
namespace ShalePlugin.Auth
{
    /// <summary>Outcome of fetching the signed-in user.</summary>
    public sealed class ShaleUserResult
    {
        private ShaleUserResult(bool success, string error, string userId, string organisationId, string displayName, string email)
        {
            Success = success;
            Error = error;
            UserId = userId;
            OrganisationId = organisationId;
            DisplayName = displayName;
            Email = email;
        }

        public bool Success { get; }
        public string Error { get; }
        public string UserId { get; }
        public string OrganisationId { get; }
        public string DisplayName { get; }
        public string Email { get; }

        /// <summary>
        /// The fields are passed through as given, so an Ok result may still hold empty strings
        /// where the server omitted a value.
        /// </summary>
        public static ShaleUserResult Ok(string userId, string organisationId, string displayName, string email)
            => new ShaleUserResult(true, string.Empty, userId, organisationId, displayName, email);

        public static ShaleUserResult Fail(string error)
            => new ShaleUserResult(false, error, string.Empty, string.Empty, string.Empty, string.Empty);
    }
}
