namespace ShalePlugin.Core
{
    // The numbers are the native library's: ShaleLib passes each value to it as an int, so they must
    // match the library's header.

    /// <summary>Which kind of version a files record describes.</summary>
    public enum ShaleLibVersionKind
    {
        Environment = 0,
        Model = 1,
        Video = 2,
    }

    /// <summary>The encoding of the capture tiles.</summary>
    public enum ShaleLibTileFormat
    {
        Jpg = 0,
        Exr = 1,
        Ktx2 = 2,
    }

    /// <summary>The colour space of the equirect image handed to the tiler.</summary>
    public enum ShaleLibColorSource
    {
        SrgbDisplayReferred = 0,
    }

    /// <summary>The viewer mode a note's sidecar file is built for.</summary>
    public enum ShaleLibSidecarMode
    {
        Panorama = 0,
        Image = 1,
    }
}
