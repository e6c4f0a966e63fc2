namespace ShalePlugin.Notes;

/// <summary>
/// Downloaded panorama tile set for a shared note.
/// </summary>
public sealed class ShaleNotePanorama
{
    public string OrganisationId { get; set; } = string.Empty;
    public string NodeStoragePath { get; set; } = string.Empty;
    public string TileHash { get; set; } = string.Empty;
    public string TileFormat { get; set; } = string.Empty;
    public int TileSize { get; set; }
    /// <summary>
    /// Unlike the string properties, ImageBytes has no default, so it is null until assigned.
    /// </summary>
    public byte[] ImageBytes { get; set; }
}
