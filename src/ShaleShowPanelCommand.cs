using Rhino;
using Rhino.Commands;
using Rhino.UI;
using ShalePlugin.Dashboard.Views;

namespace ShalePlugin;

/// <summary>
/// Opens the Shale panel, or closes it if it's already open. Also reachable from Rhino's own menu. See
/// <see cref="ShalePlugin.Instance"/> for the menu item's checkbox tracking these same toggles.
/// </summary>
public class ShaleShowPanelCommand : Command
{
    public ShaleShowPanelCommand()
    {
        Instance = this;
    }

    /// <summary>The only instance of the ShaleShowPanelCommand command.</summary>
    public static ShaleShowPanelCommand Instance { get; private set; }

    public override string EnglishName => "ShaleShowPanel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // This has to be the same id as the panel type registered in ShalePlugin.OnLoad, or the
        // command and the menu checkbox would act on different panels.
        var id = ShaleRootPanel.PanelId;
        // The check runs each time, so running the command twice leaves the panel as it was.
        if (Panels.IsPanelVisible(id))
        {
            Panels.ClosePanel(id);
        }
        else
        {
            Panels.OpenPanel(id);
        }

        return Result.Success;
    }
}
