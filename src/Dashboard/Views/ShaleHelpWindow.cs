using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using ShalePlugin.Core;

namespace ShalePlugin.Dashboard.Views
{
    /// <summary>
    /// The embedded in-Rhino help guide (a web view showing the bundled
    /// pages). Single-instance: a second request raises the open window
    /// instead of creating another. Owned by RhinoEtoApp.MainWindow so it
    /// stacks above Rhino rather than ghosting behind it.
    /// </summary>
    public class ShaleHelpWindow : Form
    {
        /// <summary>
        /// Single instance; cleared on Closed so the next ShowHelp builds a fresh window.
        /// </summary>
        private static ShaleHelpWindow _window;

        public static void ShowHelp()
        {
            if (_window == null)
            {
                _window = new ShaleHelpWindow();
                _window.Closed += (sender, e) => _window = null;
                _window.Show();
            }
            // Runs for both a new and an already-open window, so repeat requests raise it.
            _window.BringToFront();
        }

        private ShaleHelpWindow()
        {
            Title = "Shale Help";
            BackgroundColor = ShaleStyle.Colors.Background;
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(900, 560);
            // Owning it to Rhino's main window keeps it stacked above Rhino.
            Owner = RhinoEtoApp.MainWindow;

            // Dark native title bar only applies once the HWND exists.
            Shown += (sender, e) => ShaleStyle.Windows.ApplyDarkTitleBar(NativeHandle);

            string entry = ShaleBundledFiles.ResolveDocs("index.html");
            // If the bundled index page is absent, a message is shown instead of an empty web
            // view.
            Content = File.Exists(entry)
                ? new WebView { Url = new Uri(entry) }
                : new Label
                {
                    Text = "The guide pages are missing from this install.",
                    TextColor = ShaleStyle.Colors.TextMuted,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                };
        }
    }
}
