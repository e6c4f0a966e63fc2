/*
 * Plain data holders for organisations, projects and one asset pick, with every string starting
 * empty rather than null.
 */
namespace ShalePlugin.Projects
{
    public class ShaleOrganisation
    {
        /// <summary>
        /// Organisations parsed from one response are de-duplicated on this id, keeping the first
        /// entry.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
    }

    public class ShaleProject
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Read from the `organisation_id` field, and empty when that field is absent.
        /// </summary>
        public string OrganisationId { get; set; } = string.Empty;
    }

    // Result of one asset pick.
    public class ShaleProjectSelection
    {
        public string OrganisationId { get; set; } = string.Empty;

        public string OrganisationName { get; set; } = string.Empty;

        public string ProjectId { get; set; } = string.Empty;

        public string ProjectName { get; set; } = string.Empty;

        public string AssetId { get; set; } = string.Empty;

        public string AssetName { get; set; } = string.Empty;
    }
}
