/*
 * Saves the note marker style as three doubles in the plug-in's Rhino settings section for marker
 * styles, keyed by the style's property names, and reads them back.
 */
using ShalePlugin.Core;
namespace ShalePlugin.Notes;

public class RhinoSettingsNoteMarkerStyleStore : IShaleStyleStore<ShaleNoteMarkerStyle>
{
    private const string SectionKey = "NoteMarkerStyle";

    private readonly Rhino.PersistentSettings _settings;

    public RhinoSettingsNoteMarkerStyleStore(Rhino.PlugIns.PlugIn plugin)
    {
        _settings = ShaleSettingsSection.GetOrCreate(plugin, SectionKey);
    }

    public ShaleNoteMarkerStyle Load()
    {
        // Each value falls back on its own to the default when it isn't stored.
        var defaults = new ShaleNoteMarkerStyle();
        // CoinRadiusPixels is a float but is stored as a double, so it is cast back on load.
        return new ShaleNoteMarkerStyle(
            (float)_settings.GetDouble(nameof(ShaleNoteMarkerStyle.CoinRadiusPixels), defaults.CoinRadiusPixels),
            _settings.GetDouble(nameof(ShaleNoteMarkerStyle.LabelTextHeight), defaults.LabelTextHeight),
            _settings.GetDouble(nameof(ShaleNoteMarkerStyle.LabelWorldOffset), defaults.LabelWorldOffset));
    }

    /// <summary>
    /// The keys come from nameof, so renaming a style property orphans its saved value, and the
    /// next Load gives that property's default.
    /// </summary>
    public void Save(ShaleNoteMarkerStyle style)
    {
        _settings.SetDouble(nameof(ShaleNoteMarkerStyle.CoinRadiusPixels), style.CoinRadiusPixels);
        _settings.SetDouble(nameof(ShaleNoteMarkerStyle.LabelTextHeight), style.LabelTextHeight);
        _settings.SetDouble(nameof(ShaleNoteMarkerStyle.LabelWorldOffset), style.LabelWorldOffset);
    }
}
