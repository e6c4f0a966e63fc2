/*
 * Picks the video encoder for the running operating system, handing it the same output path, size,
 * frame rate and bitrate, and throws PlatformNotSupportedException on anything but Windows or
 * macOS.
 */
using ShalePlugin.Core;

namespace ShalePlugin.Video;

public static class ShaleMp4Encoder
{
    /// <summary>
    /// Creates the video encoder for the current platform.
    /// </summary>
    public static IShaleVideoEncoder Create(
        string outputPath, int width, int height, int framesPerSecond, int bitrateMbps)
    {
        // Windows is checked first, so it wins if both platform checks were ever true.
        if (ShalePlatform.IsWindows)
        {
            return new ShaleMediaFoundationEncoder(outputPath, width, height, framesPerSecond, bitrateMbps);
        }

        if (ShalePlatform.IsMac)
        {
            return new ShaleAVFoundationEncoder(outputPath, width, height, framesPerSecond, bitrateMbps);
        }

        throw new PlatformNotSupportedException("Rendering video isn't supported on this operating system.");
    }
}
