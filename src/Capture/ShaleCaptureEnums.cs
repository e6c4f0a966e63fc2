namespace ShalePlugin.Capture;

// The names are shown and kept as text in object tags, and the numbers are kept in progress.json,
// so neither may change.

/// <summary>The encoding of the panorama tiles; every other value falls back to JPG.</summary>
public enum ShaleCaptureExportFormat
{
    Jpg = 0,
    Exr = 1,
    Ktx2 = 2,
}

/// <summary>The kind of rig a marker belongs to.</summary>
public enum ShaleCaptureGroupType
{
    Grid = 0,
    Spline = 1,
}

/// <summary>The width of the equirect panorama: 2048, 4096 or 8192.</summary>
public enum ShaleCaptureResolution
{
    Res2K,
    Res4K,
    Res8K,
}

/// <summary>How far an export got; only UploadPending can be resumed.</summary>
public enum ShaleCaptureResumeStage
{
    Rendering = 0,
    UploadPending = 1,
}

/// <summary>A render-queue row's state during an export.</summary>
public enum ShaleCaptureRowRenderState
{
    Idle = 0,
    Rendering,
    Rendered,
}
