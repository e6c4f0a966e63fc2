/*
 * Holds the note marker drawing sizes: an 8 pixel coin radius, a label text height of 0.15 and a
 * label offset of 0.3, all of which callers can override. A single style session built on
 * ShaleStyleSession supplies these values through a Rhino settings store.
 */
using ShalePlugin.Core;
namespace ShalePlugin.Notes;

public class ShaleNoteMarkerStyle
{
    public float CoinRadiusPixels { get; }
    public double LabelTextHeight { get; }
    public double LabelWorldOffset { get; }

    public ShaleNoteMarkerStyle(
        float coinRadiusPixels = 8f,
        double labelTextHeight = 0.15,
        double labelWorldOffset = 0.3)
    {
        CoinRadiusPixels = coinRadiusPixels;
        LabelTextHeight = labelTextHeight;
        LabelWorldOffset = labelWorldOffset;
    }
}

public class ShaleNoteMarkerStyleSession : ShaleStyleSession<ShaleNoteMarkerStyle>
{
    private static ShaleNoteMarkerStyleSession? _instance;

    /// <summary>
    /// Created on first access, reading ShalePlugin.Instance at that moment to build the settings
    /// store.
    /// </summary>
    public static ShaleNoteMarkerStyleSession Instance =>
        _instance ??= new ShaleNoteMarkerStyleSession(new RhinoSettingsNoteMarkerStyleStore(ShalePlugin.Instance!));

    public ShaleNoteMarkerStyleSession(IShaleStyleStore<ShaleNoteMarkerStyle> store)
        : base(store)
    {
    }
}
