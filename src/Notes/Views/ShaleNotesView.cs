namespace ShalePlugin.Notes.Views;

using Eto.Forms;
using global::ShalePlugin.Core;

// TODO(notes issue): the list, filters, detail swap and markers.
public class ShaleNotesView : Panel
{
    public ShaleNotesView()
    {
        BackgroundColor = ShaleStyle.Colors.Background;
    }
}
