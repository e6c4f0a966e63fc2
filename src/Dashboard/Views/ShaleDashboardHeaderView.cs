/*
 * Builds the dashboard's top strip and keeps its two text labels in sync with the shared auth and
 * project sessions. The constructor creates every control once and hands them to a
 * ShaleResponsivePanel. Its layout callback only rearranges those same instances into a stacked or
 * an inline table, depending on the width. The welcome text is read from the current credentials
 * at construction and again whenever RefreshWelcomeText is called. The breadcrumb refreshes from
 * the project session's change events, which Dispose detaches. Sign-out asks for confirmation
 * before the session logout runs.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using ShalePlugin.Auth;
using ShalePlugin.Core;
using ShalePlugin.Projects;

namespace ShalePlugin.Dashboard.Views
{
    /// <summary>
    /// Top strip of the tabbed dashboard — minimal nav with welcome text on
    /// the left, breadcrumb (Project › Asset), help and sign-out buttons on
    /// the right. Sits above the per-tab content area.
    /// </summary>
    public class ShaleDashboardHeaderView : Panel
    {
        private readonly Label _welcomeLabel;
        private readonly Label _breadcrumbLabel;

        public ShaleDashboardHeaderView()
        {
            BackgroundColor = ShaleStyle.Colors.Section;
            Padding = ShaleStyle.Spacing.HeaderPadding;

            var logo = new ImageView
            {
                Image = ShaleStyle.Images.GetPrimaryLogo(80, 28),
            };

            _welcomeLabel = new Label
            {
                TextColor = ShaleStyle.Colors.TextMuted,
                Font = ShaleStyle.Fonts.Regular(11),
            };
            _breadcrumbLabel = new Label
            {
                TextColor = ShaleStyle.Colors.Accent,
                Font = ShaleStyle.Fonts.Regular(11),
                Visible = false,
            };

            var signOutButton = MakeHeaderIconButton("⏻", "Sign Out", OnSignOutClicked);
            var helpButton = MakeHeaderIconButton("?", "Help", (sender, e) => ShaleHelpWindow.ShowHelp());

            // A width below 460 selects mode 1 (stacked) and anything else selects 0 (inline); for
            // example, 400 gives 1 and 600 gives 0. The callback returns a new TableLayout for the
            // chosen mode, and initialMode 0 starts inline.
            Content = new ShaleResponsivePanel(
                this,
                Padding.Horizontal,
                new Control[] { logo, _welcomeLabel, _breadcrumbLabel, helpButton, signOutButton },
                width => width < 460 ? 1 : 0,
                stacked =>
                {
                    // Only the stacked layout lets the labels wrap; inline, they stay on one line
                    // beside the buttons.
                    _welcomeLabel.Wrap = _breadcrumbLabel.Wrap = stacked == 1 ? WrapMode.Word : WrapMode.None;

                    // Stacked: welcome + breadcrumb share the middle cell as a vertical stack; inline they each get their own cell.
                    var titleCell = stacked == 1
                        ? new TableCell(new TableLayout { Spacing = new Size(0, 2), Rows = { new TableRow(_welcomeLabel), new TableRow(_breadcrumbLabel) } }, true)
                        : new TableCell(_welcomeLabel, true);

                    var row = new TableRow(logo, titleCell);
                    // Inline, the breadcrumb gets its own cell after the title. Stacked, it
                    // already sits inside titleCell, so it is added only once.
                    if (stacked == 0) row.Cells.Add(_breadcrumbLabel);
                    row.Cells.Add(helpButton);
                    row.Cells.Add(signOutButton);
                    return new TableLayout { Spacing = new Size(10, 0), Rows = { row } };
                },
                initialMode: 0);

            // Fills both labels at construction. This class subscribes to no credentials event, so
            // later welcome changes depend on callers invoking RefreshWelcomeText.
            RefreshWelcomeText();
            RefreshBreadcrumb();

            // Project changes and asset changes both lead to the same breadcrumb refresh.
            ShaleProjectSession.Instance.ProjectsChanged += OnProjectSelectionChanged;
            ShaleProjectSession.Instance.AssetsChanged += OnProjectSelectionChanged;
        }

        public void RefreshWelcomeText()
        {
            ShaleCredentials creds = ShaleSession.Instance.Credentials;
            // Falls back to the email when there is no display name. If both are empty, the label
            // is blank instead of showing a bare "Welcome, ".
            string displayName = string.IsNullOrEmpty(creds.DisplayName) ? creds.Email : creds.DisplayName;
            _welcomeLabel.Text = string.IsNullOrEmpty(displayName) ? string.Empty : $"Welcome, {displayName}";
        }

        public void RefreshBreadcrumb()
        {
            ShaleProjectSession session = ShaleProjectSession.Instance;
            ShaleProject? project = session.ActiveProject;
            ShaleAsset? asset = session.ActiveAsset;
            // With no active project, the breadcrumb is hidden entirely, even if an asset is still
            // set.
            if (project == null)
            {
                _breadcrumbLabel.Text = string.Empty;
                _breadcrumbLabel.Visible = false;
                return;
            }
            // A project "Site A" with asset "Tower" shows "Site A › Tower"; with no asset, it
            // shows "Site A" only.
            _breadcrumbLabel.Text = asset == null ? project.Name : $"{project.Name} › {asset.Name}";
            _breadcrumbLabel.Visible = true;
        }

        private void OnProjectSelectionChanged() => RefreshBreadcrumb();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The project session outlives this header: detach, so it stops refreshing a
                // disposed view.
                ShaleProjectSession.Instance.ProjectsChanged -= OnProjectSelectionChanged;
                ShaleProjectSession.Instance.AssetsChanged -= OnProjectSelectionChanged;
            }

            base.Dispose(disposing);
        }

        private static Button MakeHeaderIconButton(string glyph, string toolTip, EventHandler<EventArgs> onClick)
        {
            var button = new Button
            {
                Text = glyph,
                Size = new Size(28, 28),
                ToolTip = toolTip,
                TextColor = ShaleStyle.Colors.Accent,
            };
            ShaleStyle.Buttons.FitToText(button);
            ShaleStyle.Buttons.ApplyGalleryCellHoverStyle(button);
            button.Click += onClick;
            return button;
        }

        private async void OnSignOutClicked(object? sender, EventArgs e)
        {
            // The modal dialog blocks until it is answered. Logout is awaited only when the dialog
            // returns true, so cancelling leaves the session untouched.
            bool confirmed = new ShaleSignOutConfirmDialog().ShowModal(this);
            if (!confirmed) return;
            await ShaleSession.Instance.LogoutAsync();
        }
    }
}
