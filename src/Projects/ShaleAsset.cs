/*
 * Holds one asset's fields as settable properties, with every string defaulting to empty so a new
 * instance carries no null text.
 */
namespace ShalePlugin.Projects;

public class ShaleAsset
{
    /// <summary>
    /// No initialiser, so this starts at zero.
    /// </summary>
    public int LatestVersion { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string OrganisationId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string AssetType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string DateCreated { get; set; } = string.Empty;
    public string DateModified { get; set; } = string.Empty;
    public string ThumbnailPath { get; set; } = string.Empty;
}
