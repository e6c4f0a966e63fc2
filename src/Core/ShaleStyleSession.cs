/*
 * Holds the current style in memory and loads it from the store once, at construction. SetStyle
 * replaces the style, saves it, then raises StyleChanged.
 */
namespace ShalePlugin.Core;

public class ShaleStyleSession<TStyle>
{
    private readonly IShaleStyleStore<TStyle> _store;

    protected ShaleStyleSession(IShaleStyleStore<TStyle> store)
    {
        _store = store;
        Style = _store.Load();
    }

    public TStyle Style { get; private set; }
    public event Action? StyleChanged;

    public void SetStyle(TStyle style)
    {
        Style = style;
        _store.Save(style);
        StyleChanged?.Invoke();
    }
}
