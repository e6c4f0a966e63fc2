/*
 * A Rhino panel, identified by its Guid attribute, that builds the dashboard and the login view
 * once in its constructor. The dashboard holds the header, five tab pages and the log strip.
 * Content then switches between the two views according to ShaleSession.Instance.IsAuthenticated.
 * AuthStateChanged refreshes the header and redoes that switch, and PanelClosing detaches from the
 * session and cancels any sign-in in progress. If construction throws, Content becomes an error
 * label.
 */
using Eto.Forms;
using Rhino;
using Rhino.UI;
using ShalePlugin.Auth;
using ShalePlugin.Capture.Views;
using ShalePlugin.Core;
using ShalePlugin.Model.Views;
using ShalePlugin.Notes.Views;
using ShalePlugin.Projects.Views;
using ShalePlugin.Video.Views;
using System;
using System.Runtime.InteropServices;

namespace ShalePlugin.Dashboard.Views
{
    /// <summary>
    /// PanelId reads this GUID back through typeof(...).GUID, so changing the attribute changes
    /// PanelId.
    /// </summary>
    [Guid("64314c62-6515-4e4e-8988-ee0d74720499")]
    public class ShaleRootPanel : Panel, IPanel
    {
        public static Guid PanelId => typeof(ShaleRootPanel).GUID;

        private readonly Control _dashboard;
        private readonly Control _loginView;
        private readonly ShaleDashboardHeaderView _dashboardHeader;

        public ShaleRootPanel()
        {
            Padding = new Eto.Drawing.Padding(0);
            try
            {
                // The five tab pages are created once here and kept for the panel's lifetime.
                var pageControl = new TabControl();
                pageControl.Pages.Add(new TabPage(new ShaleProjectView()) { Text = "Project" });
                pageControl.Pages.Add(new TabPage(new ShaleCaptureView()) { Text = "Capture" });
                pageControl.Pages.Add(new TabPage(new ShaleModelView()) { Text = "Model" });
                pageControl.Pages.Add(new TabPage(new ShaleVideoView()) { Text = "Video" });
                pageControl.Pages.Add(new TabPage(new ShaleNotesView()) { Text = "Notes" });

                _dashboardHeader = new ShaleDashboardHeaderView();

                var dashboard = new TableLayout();
                dashboard.Rows.Add(new TableRow(new TableCell(_dashboardHeader)));
                dashboard.Rows.Add(new TableRow(new TableCell(pageControl)) { ScaleHeight = true });
                dashboard.Rows.Add(new TableRow(new TableCell(new ShaleLogPanelView())));
                _dashboard = dashboard;

                _loginView = new ShaleLoginView();

                // The subscription comes after every field that OnAuthStateChanged uses has been
                // set, so the handler never sees a null header.
                ShaleSession.Instance.AuthStateChanged += OnAuthStateChanged;
                UpdateContent();
            }
            catch (Exception ex)
            {
                // Show the error in place of the panel rather than letting it escape.
                RhinoApp.WriteLine($"ShalePlugin: failed to build the Shale panel - {ex}");
                Content = new Label
                {
                    Text = "Shale panel failed to load:\n" + ex.Message,
                    TextColor = ShaleStyle.Colors.TextError,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Wrap = WrapMode.Word
                };
            }
        }

        private void UpdateContent()
        {
            // Both views stay alive the whole time. Switching only replaces Content, so each keeps
            // its controls and state when it is swapped out and back in.
            Content = ShaleSession.Instance.IsAuthenticated ? _dashboard : _loginView;
        }

        private void OnAuthStateChanged()
        {
            // The header is refreshed before the swap, so the dashboard shows up to date text when
            // it becomes visible.
            _dashboardHeader.RefreshWelcomeText();
            _dashboardHeader.RefreshBreadcrumb();
            UpdateContent();
        }

        /// <summary>
        /// Showing and hiding the panel do no work, and the session subscription stays attached
        /// while the panel is hidden.
        /// </summary>
        void IPanel.PanelShown(uint documentSerialNumber, ShowPanelReason reason) { }
        void IPanel.PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }

        void IPanel.PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            // The session singleton outlives this panel: detach from it and
            // stop any pending sign-in.
            ShaleSession.Instance.AuthStateChanged -= OnAuthStateChanged;
            // The session is also asked to cancel any sign-in still in progress, because the login
            // view waiting on it is going away with the panel.
            ShaleSession.Instance.CancelLogin();
        }
    }
}
