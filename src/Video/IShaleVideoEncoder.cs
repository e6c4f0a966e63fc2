using System;
using ShalePlugin.Core;

namespace ShalePlugin.Video;

/// <summary>
/// Writes frames into an MP4 file; Finish closes the file, and Dispose without Finish abandons it.
/// </summary>
public interface IShaleVideoEncoder : IDisposable
{
    void WriteFrame(ShaleRgbaImage frame);

    void Finish();
}
