using System;
using System.Drawing;
using System.Text.Json;
using ShalePlugin.Core;

namespace ShalePlugin.Capture
{
    /// <summary>
    /// Visual tunables for capture-rig wireframes drawn by <see cref="ShaleCaptureRigWireframeConduit"/>.
    /// Single "preview styling" applies to every rig in the document, so this is
    /// session-level state — never stored on the rig itself. The session subclass
    /// persists the values through its style store.
    /// </summary>
    public class ShaleCaptureRigWireframeStyle
    {
        /// <summary>
        /// Alpha 220 of 255 leaves the lines slightly see-through.
        /// </summary>
        public static Color DefaultLineColor => Color.FromArgb(220, 90, 200, 255);

        public int LineThicknessPixels { get; }
        public Color LineColor { get; }
        public float MarkerRadiusPixels { get; }

        /// <summary>
        /// Defaults are 1-pixel lines and 6-pixel marker dots.
        /// </summary>
        public ShaleCaptureRigWireframeStyle(
            int lineThicknessPixels = 1,
            Color? lineColor = null,
            float markerRadiusPixels = 6f)
        {
            LineThicknessPixels = lineThicknessPixels;
            LineColor = lineColor ?? DefaultLineColor;
            MarkerRadiusPixels = markerRadiusPixels;
        }
    }

    /// <summary>
    /// Wireframe-style singleton backed by a Rhino settings store.
    /// </summary>
    public class ShaleCaptureRigWireframeStyleSession : ShaleStyleSession<ShaleCaptureRigWireframeStyle>
    {
        private static ShaleCaptureRigWireframeStyleSession? _instance;

        /// <summary>
        /// Created on first access and backed by the plugin's settings store.
        /// </summary>
        public static ShaleCaptureRigWireframeStyleSession Instance =>
            _instance ??= new ShaleCaptureRigWireframeStyleSession(new RhinoSettingsCaptureRigWireframeStyleStore(ShalePlugin.Instance));

        /// <summary>
        /// Accepts any style store, so a store other than Rhino settings can be supplied.
        /// </summary>
        public ShaleCaptureRigWireframeStyleSession(IShaleStyleStore<ShaleCaptureRigWireframeStyle> store)
            : base(store)
        {
        }
    }
}
