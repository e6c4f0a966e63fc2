using System;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.UI.Controls;
using ShalePlugin.Dashboard.Views;

namespace ShalePlugin
{
    ///<summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    /// <para>To complete plug-in information, please also see all PlugInDescription
    /// attributes in AssemblyInfo.cs (you might need to click "Project" ->
    /// "Show All Files" to see it in the "Solution Explorer" window).</para>
    ///</summary>
    public class ShalePlugin : PlugIn
    {
        private static readonly Guid ShaleMenuFileId = new("ad3a0ec5-4660-4551-93c0-71ed54d3cd2a");

        private static readonly Guid ShaleMenuId = new("00000000-0000-0000-0000-000000000000");
        private static readonly Guid ShaleMenuItemId = new("de8a1ff7-2ab0-453c-9a4b-50dae73ebf73");
        
        public ShalePlugin()
        {
            // Rhino constructs this class itself, so the constructor is the only place Instance
            // can be set.
            Instance = this;
        }

        ///<summary>Gets the only instance of the ShalePlugin plug-in.</summary>
        public static ShalePlugin Instance { get; private set; }

        /// <summary>
        /// Use the application load state to tell Rhino to launch our dashboard and do something meaningful
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // The UI panel has to be registered before the panel can be shown or made hidden
            try
            {
                // The icon is looked up by this manifest resource name, so it has to match the
                // embedded resource's full name, namespace included. PerDoc gives each open
                // document its own panel instance.
                Panels.RegisterPanel(this, typeof(ShaleRootPanel), "Shale",
                    typeof(ShalePlugin).Assembly,
                    "ShalePlugin.EmbeddedResources.plugin-utility.ico",
                    PanelType.PerDoc);
            }
            catch (Exception ex)
            {
                // The plugin keeps loading, so report this on the console because this issue could cause the
                // rest of the plugin to fail
                RhinoApp.WriteLine("ShalePlugin: failed to register the Shale panel - " + ex.Message);
            }

            // Keep the Shale panel reachable from Rhino's own menu, and let the menu's checkbox track the panel's
            // visibility for the rest of the session
            try
            {
                // The callback runs each time Rhino refreshes the menu item, so the checkbox stays
                // correct however the panel was shown or hidden.
                RuiUpdateUi.RegisterMenuItem(ShaleMenuFileId, ShaleMenuId, ShaleMenuItemId, OnUpdateShaleMenuItem);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("ShalePlugin: failed to register the Shale menu item - " + ex.Message);
            }

            // Success is returned even if either registration failed, so the plug-in still loads;
            // any failure appears only on the command line.
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Reads the live visibility rather than keeping a flag, so toggles from the command, the
        /// menu or the panel's own close button all show up here.
        /// </summary>
        private void OnUpdateShaleMenuItem(object sender, RuiUpdateUi cmdui) =>
            cmdui.Checked = Panels.IsPanelVisible(ShaleRootPanel.PanelId);
    }
}
