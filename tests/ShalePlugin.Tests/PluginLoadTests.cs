/*
 * Loads the plug-in in the test host and runs ShaleShowPanel twice. The first run must show the
 * root panel and the second must hide it, with the menu item's checked state from RuiUpdateUi
 * following the panel's visibility.
 */
using Rhino.Commands;
using Rhino.UI;
using ShalePlugin.Dashboard.Views;
using ShalePlugin.Tests.Support;
using Xunit;

namespace ShalePlugin.Tests;

public class PluginLoadTests
{
    private static readonly Guid MenuItemId = new("de8a1ff7-2ab0-453c-9a4b-50dae73ebf73");

    [Fact]
    public void ShowPanelCommandTogglesThePanelAndTheMenuCheckboxFollows()
    {
        _ = PluginHost.Instance;
        Assert.NotNull(RuiUpdateUi.UpdateMenuItem(MenuItemId));
        Assert.False(RuiUpdateUi.UpdateMenuItem(MenuItemId).Checked);

        // The first run shows the panel, which must be a ShaleRootPanel; the second run, below,
        // hides it again.
        Assert.Equal(Result.Success, PluginHost.RunCommand("ShaleShowPanel"));
        Assert.True(Panels.IsPanelVisible(ShaleRootPanel.PanelId));
        Assert.True(RuiUpdateUi.UpdateMenuItem(MenuItemId).Checked);
        Assert.IsType<ShaleRootPanel>(Panels.GetPanel(ShaleRootPanel.PanelId, PluginHost.Doc));

        PluginHost.RunCommand("ShaleShowPanel");
        Assert.False(Panels.IsPanelVisible(ShaleRootPanel.PanelId));
        Assert.False(RuiUpdateUi.UpdateMenuItem(MenuItemId).Checked);
    }
}
