using Eto.Forms;

namespace ShalePlugin.Core;

// A borderless Scrollable whose content is kept one scrollbar allowance
// narrower than the scrollable itself, re-fitted after loading and on every
// resize.
public class ShaleVerticalScrollable : Scrollable
{
    public ShaleVerticalScrollable()
    {
        Border = BorderType.None;
        ExpandContentWidth = true;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        FitContentWidth();
    }

    protected override void OnLoadComplete(EventArgs e)
    {
        base.OnLoadComplete(e);
        FitContentWidth();
    }

    private void FitContentWidth()
    {
        // Width is 0 or less before layout, and there is nothing to fit yet.
        if (Content is not { } content || Width <= 0)
            return;
        // Example: 300 gives 280. Max(1, ...) keeps the width positive when the scrollable is
        // narrower than 20.
        var target = Math.Max(1, Width - ShaleStyle.Layouts.ScrollbarAllowance);
        // When the width is already right, nothing is assigned.
        if (content.Width != target)
            content.Width = target;
    }
}
