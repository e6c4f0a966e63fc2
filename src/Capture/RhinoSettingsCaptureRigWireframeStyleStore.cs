/*
 * Stores the capture-rig wireframe style in a Rhino PersistentSettings section obtained through
 * ShaleSettingsSection.GetOrCreate, with one entry per style property keyed by that property's
 * name. Load falls back, property by property, to a default-constructed style, so any entry that
 * is missing yields its default value.
 */
using ShalePlugin.Core;

namespace ShalePlugin.Capture;

public class RhinoSettingsCaptureRigWireframeStyleStore : IShaleStyleStore<ShaleCaptureRigWireframeStyle>
{
    /// <summary>
    /// Section name. Under a different key, Load reads another section and gets back defaults.
    /// </summary>
    private const string SectionKey = "CaptureRigWireframeStyle";

    private readonly Rhino.PersistentSettings _settings;

    public RhinoSettingsCaptureRigWireframeStyleStore(Rhino.PlugIns.PlugIn plugin)
    {
        _settings = ShaleSettingsSection.GetOrCreate(plugin, SectionKey);
    }

    public ShaleCaptureRigWireframeStyle Load()
    {
        var defaults = new ShaleCaptureRigWireframeStyle();
        // The marker radius is saved with SetDouble and cast back to float here.
        return new ShaleCaptureRigWireframeStyle(
            _settings.GetInteger(nameof(ShaleCaptureRigWireframeStyle.LineThicknessPixels),
                defaults.LineThicknessPixels),
            _settings.GetColor(nameof(ShaleCaptureRigWireframeStyle.LineColor), defaults.LineColor),
            (float)_settings.GetDouble(nameof(ShaleCaptureRigWireframeStyle.MarkerRadiusPixels),
                defaults.MarkerRadiusPixels));
    }

    public void Save(ShaleCaptureRigWireframeStyle style)
    {
        _settings.SetInteger(nameof(ShaleCaptureRigWireframeStyle.LineThicknessPixels), style.LineThicknessPixels);
        _settings.SetColor(nameof(ShaleCaptureRigWireframeStyle.LineColor), style.LineColor);
        _settings.SetDouble(nameof(ShaleCaptureRigWireframeStyle.MarkerRadiusPixels), style.MarkerRadiusPixels);
    }
}
