namespace ShalePlugin.Notes.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using global::ShalePlugin.Auth;
using global::ShalePlugin.Core;
using global::ShalePlugin.Projects;

/// <summary>
/// The Notes tab: the notes of the active asset and of its project's models and images, in their
/// camera, model and image groups, narrowed by the session's filters. A note's title opens its
/// detail in place of the list; Back returns to the list. The first view also starts the
/// viewport markers.
/// </summary>
public class ShaleNotesView : Panel
{
    /// <summary>The viewer mode and sidecar mode used for a camera note's node.</summary>
    private const string PanoramaMode = "panorama";

    /// <summary>
    /// One for every document's panel, so the markers are drawn once.
    /// </summary>
    private static NoteMarkersConduit? _markersConduit;

    private readonly ShaleNotePanoramaFetcher _panoramaFetcher =
        new(new ShaleHttpClient(ShaleHttpClient.SharedTransport).FetchStorageBytesAsync);

    private readonly Label _titleLabel;
    private readonly Label _statusLabel;
    private readonly Panel _listWrapper;
    private readonly Control _listPage;
    private ShaleNoteDetailView? _detail;

    public ShaleNotesView()
    {
        BackgroundColor = ShaleStyle.Colors.Background;

        _titleLabel = ShaleStyle.Cards.MakeContextTitle();
        _statusLabel = new Label { TextColor = ShaleStyle.Colors.TextError, Wrap = WrapMode.Word, Visible = false };
        _listWrapper = new Panel();

        var searchBox = new SearchBox { PlaceholderText = "Search notes" };
        searchBox.TextChanged += (sender, e) => ShaleNoteSession.Instance.SetSearchQuery(searchBox.Text);
        var refreshButton = new Button { Text = "Refresh" };
        ShaleStyle.Buttons.FitToText(refreshButton);
        refreshButton.Click += OnRefreshClicked;
        var showResolved = new CheckBox { Text = "Show resolved", TextColor = ShaleStyle.Colors.V2.TextSecondary };
        showResolved.CheckedChanged += (sender, e) => ShaleNoteSession.Instance.SetShowResolved(showResolved.Checked == true);
        var assignedToMe = new CheckBox { Text = "Assigned to me", TextColor = ShaleStyle.Colors.V2.TextSecondary };
        assignedToMe.CheckedChanged += (sender, e) => ShaleNoteSession.Instance.SetAssignedToMeOnly(assignedToMe.Checked == true);

        var filters = new TableLayout
        {
            Spacing = new Size(0, 8),
            Rows =
            {
                new TableRow(new TableLayout(new TableRow(new TableCell(searchBox, true), refreshButton)) { Spacing = new Size(8, 0) }),
                new TableRow(new TableLayout(new TableRow(showResolved, assignedToMe, null)) { Spacing = new Size(12, 0) }),
            },
        };

        _listPage = new ShaleVerticalScrollable
        {
            Content = new TableLayout
            {
                Padding = new Padding(0), Spacing = new Size(0, 0),
                Rows =
                {
                    new TableRow(ShaleStyle.Cards.MakeContextBar(_titleLabel)),
                    new TableRow(ShaleStyle.Cards.WrapPadded(filters, new Padding(16, 12))),
                    new TableRow(ShaleStyle.Cards.WrapPadded(_statusLabel, new Padding(16, 0))),
                    new TableRow(_listWrapper),
                    new TableRow(new Panel { Height = 16 }),
                },
            },
        };
        Content = _listPage;

        // Reading the instance starts the session: it follows the active asset from here on.
        ShaleNoteSession.Instance.NotesChanged += Rebuild;
        ShaleNoteSession.Instance.StatusMessage += OnStatusMessage;
        ShaleProjectSession.Instance.AssetsChanged += Rebuild;
        if (_markersConduit == null)
        {
            ShaleNoteMarkerSession.Instance.MarkersChanged += () => RhinoDoc.ActiveDoc?.Views.Redraw();
            _markersConduit = new NoteMarkersConduit { Enabled = true };
        }
        Rebuild();
    }

    /// <summary>
    /// Opens a camera note's node in the Shale Viewer: the node's first frame as the asset and the
    /// note as its sidecar. Returns the message to show, or null once the viewer has started.
    /// </summary>
    public static async Task<string?> OpenPanoramaAsync(ShaleNotePanoramaFetcher fetcher, ShaleProjectSession projectSession,
        ShaleCredentials credentials, ShaleNote note)
    {
        var asset = projectSession.ActiveAsset;
        if (asset == null) return "Select an asset first.";
        // Storage fetches throw on network errors, so every failure ends here as a message.
        try
        {
            var versions = await projectSession.GetAssetVersionsAsync(asset.Id);
            var panorama = await fetcher.FetchNodeAsync(credentials.ServerUrl, credentials.SessionId, asset, versions, note);
            if (panorama == null) return "No captured panorama was found for this note.";

            var image = ShaleImageCodec.Decode(panorama.ImageBytes);
            var previewPath = ShaleViewerLauncher.WritePreviewFile(PanoramaMode + ".jpg", panorama.ImageBytes);
            var sidecarPath = ShaleViewerLauncher.GetSidecarPath(PanoramaMode);
            if (!ShaleLib.BuildSidecarFile(note.RawJson, ShaleLibSidecarMode.Panorama, image.Width, image.Height,
                    credentials.DisplayName, sidecarPath, out var error))
            {
                return error;
            }
            return ShaleViewerLauncher.Launch(PanoramaMode, previewPath, sidecarPath, null);
        }
        catch (Exception ex)
        {
            return "Could not open the panorama: " + ex.Message;
        }
    }

    /// <summary>Rebuilt from the session on every change; row controls are never reused.</summary>
    private void Rebuild()
    {
        var asset = ShaleProjectSession.Instance.ActiveAsset;
        _titleLabel.Text = asset != null ? $"Notes · {asset.Name}" : "Notes";

        var session = ShaleNoteSession.Instance;
        var sections = new TableLayout { Spacing = new Size(0, 0) };
        AddSection(sections, "CAMERA NOTES", session.CameraGroups.Select(g => (g.NodeId, g.Notes)), isCamera: true);
        AddSection(sections, "MODEL NOTES", session.ModelNoteGroups.Select(g => (g.SceneObjectName, g.Notes)), isCamera: false);
        AddSection(sections, "IMAGE NOTES", session.ImageNoteGroups.Select(g => (g.AssetName, g.Notes)), isCamera: false);
        if (sections.Rows.Count == 0)
        {
            sections.Rows.Add(new TableRow(ShaleStyle.Cards.WrapPadded(ShaleStyle.Labels.Muted("No notes to show."), new Padding(16, 12))));
        }
        _listWrapper.Content = sections;
    }

    /// <summary>A section header, then one card per group: the group's name over its notes. Empty sections are left out.</summary>
    private void AddSection(TableLayout sections, string title, IEnumerable<(string Name, IReadOnlyList<ShaleNote> Notes)> groups, bool isCamera)
    {
        var groupList = groups.ToList();
        if (groupList.Count == 0) return;

        sections.Rows.Add(new TableRow(ShaleStyle.Cards.MakeV2SectionHeader(title)));
        foreach (var (name, notes) in groupList)
        {
            var rows = new TableLayout { Spacing = new Size(0, 0) };
            rows.Rows.Add(new TableRow(ShaleStyle.Cards.WrapPadded(
                new Label { Text = name, TextColor = ShaleStyle.Colors.V2.MetaTag, Font = ShaleStyle.Fonts.Bold(9) }, new Padding(16, 8, 16, 0))));
            foreach (var note in notes)
            {
                rows.Rows.Add(new TableRow(BuildNoteRow(note, isCamera)));
            }
            sections.Rows.Add(new TableRow(ShaleStyle.Cards.WrapPadded(
                ShaleStyle.Cards.MakeHairlineCard(rows, new Padding(0)), new Padding(16, 8))));
        }
    }

    private Control BuildNoteRow(ShaleNote note, bool isCamera)
    {
        var title = new LinkButton { Text = note.DisplayTitle };
        title.Click += (sender, e) => ShowDetail(note);
        var meta = new Label
        {
            Text = $"{note.AuthorName} · {ShaleNoteVersion.GetVersionLabel(note)}",
            TextColor = ShaleStyle.Colors.V2.TextMuted,
            Font = ShaleStyle.Fonts.Regular(9),
        };

        var row = new TableRow(new TableCell(new TableLayout(new TableRow(title), new TableRow(meta)) { Spacing = new Size(0, 2) }, true));
        if (note.Status == "resolved")
        {
            row.Cells.Add(new Label { Text = "Resolved", TextColor = ShaleStyle.Colors.StatusResolved, Font = ShaleStyle.Fonts.Bold(9) });
        }
        if (isCamera)
        {
            var panoramaButton = new Button { Text = "Panorama" };
            ShaleStyle.Buttons.FitToText(panoramaButton);
            panoramaButton.Click += async (sender, e) => OnStatusMessage(
                await OpenPanoramaAsync(_panoramaFetcher, ShaleProjectSession.Instance, ShaleSession.Instance.Credentials, note) ?? string.Empty);
            row.Cells.Add(panoramaButton);
        }
        return new TableLayout(row) { Padding = new Padding(16, 8), Spacing = new Size(12, 0) };
    }

    private void ShowDetail(ShaleNote note)
    {
        _detail = new ShaleNoteDetailView(note);
        _detail.BackRequested += OnDetailBack;
        Content = _detail;
    }

    /// <summary>The detail view holds session subscriptions until it is disposed.</summary>
    private void OnDetailBack()
    {
        Content = _listPage;
        _detail?.Dispose();
        _detail = null;
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        // Nothing awaits an async void handler, so a failure is shown here.
        try
        {
            await ShaleNoteSession.Instance.RefreshAsync();
        }
        catch (Exception ex)
        {
            OnStatusMessage("Failed to refresh notes: " + ex.Message);
        }
    }

    private void OnStatusMessage(string message)
    {
        _statusLabel.Text = message;
        // An empty message hides the label, clearing an earlier error.
        _statusLabel.Visible = !string.IsNullOrEmpty(message);
    }

    /// <summary>
    /// Draws each marker as a coin of the style's pixel radius, and its label as text of the
    /// style's height facing the camera, the style's offset away from the marker: along the surface
    /// normal where the marker has one, else straight up.
    /// </summary>
    private sealed class NoteMarkersConduit : DisplayConduit
    {
        private static readonly System.Drawing.Color CoinColor = System.Drawing.Color.FromArgb(0xF2, 0x8C, 0x28);
        private static readonly System.Drawing.Color LabelColor = System.Drawing.Color.White;

        protected override void DrawForeground(DrawEventArgs e)
        {
            var style = ShaleNoteMarkerStyleSession.Instance.Style;
            foreach (var marker in ShaleNoteMarkerSession.Instance.CachedMarkers)
            {
                e.Display.DrawPoint(marker.Position, PointStyle.RoundSimple, style.CoinRadiusPixels, CoinColor);
                var labelOrigin = marker.Position + ((marker.SurfaceNormal ?? Vector3d.ZAxis) * style.LabelWorldOffset);
                var textPlane = new Plane(labelOrigin, e.Viewport.CameraX, e.Viewport.CameraY);
                e.Display.Draw3dText(marker.Label, LabelColor, textPlane, style.LabelTextHeight, "Arial");
            }
        }
    }
}
