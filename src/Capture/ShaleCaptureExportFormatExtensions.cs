/*
 * Maps export formats to the token written in capture manifests and to the file extension on disk.
 * Only Ktx2 differs between the two ("ktx" versus "ktx2").
 */
namespace ShalePlugin.Capture;

public static class ShaleCaptureExportFormatExtensions
{
    public static string ToManifestString(this ShaleCaptureExportFormat format) => format switch
    {
        ShaleCaptureExportFormat.Exr => "exr",
        ShaleCaptureExportFormat.Ktx2 => "ktx",
        _ => "jpg",
    };

    /// <summary>
    /// Every format other than Exr and Ktx2 becomes "jpg" in both methods.
    /// </summary>
    public static string ToFileExtension(this ShaleCaptureExportFormat format) => format switch
    {
        ShaleCaptureExportFormat.Ktx2 => "ktx2",
        _ => format.ToManifestString(),
    };
}
