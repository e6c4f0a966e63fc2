/*
 * Maps each capture resolution to the pixel size of a 2:1 image; any value not listed gets 4096 by
 * 2048.
 */
namespace ShalePlugin.Capture
{
    public static class ShaleCaptureResolutionExtensions
    {
        public static (int Width, int Height) GetPixelDimensions(this ShaleCaptureResolution resolution)
        {
            return resolution switch
            {
                ShaleCaptureResolution.Res2K => (2048, 1024),
                ShaleCaptureResolution.Res8K => (8192, 4096),
                _ => (4096, 2048),
            };
        }
    }
}
