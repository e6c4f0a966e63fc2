/*
 * Shows the active workspace, project and asset as a breadcrumb, lets the user pick a workspace
 * and project from dropdowns, creates projects and assets through a small modal dialog, and
 * browses assets as a paged row of cards. The current selections and cached lists live in the
 * ShaleProjectSession and ShaleSession singletons. The constructor subscribes to their change
 * events, and each event leads to Rebuild, which copies session state into the controls and then
 * redraws the card row. Paging position and cards per page are held in a ShaleAssetCardRowLayout,
 * which the resize handler and the pager buttons update before calling RebuildCardRow. User picks
 * go back to the session through its async setters, and a suppress flag stops Rebuild's own
 * assignments from being treated as user picks.
 */
using Eto.Drawing;
using Eto.Forms;
using ShalePlugin.Auth;
using ShalePlugin.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;

namespace ShalePlugin.Projects.Views;

public class ShaleProjectView : Panel
{
    /// <summary>
    /// CardWidthPx is both the widest card and the reference width for thumbnail scaling, where a
    /// 300-wide card gets a 170-high thumbnail.
    /// </summary>
    private const int CardWidthPx = 300;
    private const int ThumbnailHeightPx = 170;
    private const int AssetCardMinWidth = 240;
    private const int AssetCardNarrowestWidth = 140;
    /// <summary>
    /// Computed card widths are rounded down to a multiple of this step, so small resizes often
    /// land on the same width and skip a rebuild.
    /// </summary>
    private const int CardWidthStep = 10;

    /// <summary>
    /// Horizontal space subtracted from the view width, or handed to the responsive helpers, for
    /// each region's padding and chrome.
    /// </summary>
    private const int DestinationBarInset = 60;
    private const int CardRowInset = 52;
    private const int SelectorRowInset = 86;

    private static readonly Color ThumbnailBackground = Color.FromRgb(0x101010);
    private static readonly Color BreadcrumbMuted = Color.FromRgb(0xA9A9A9);
    private static readonly Color PagerBg = Color.FromRgb(0x2B2A29);

    private readonly ShaleAssetThumbnailCache _thumbnailCache;
    private readonly ShaleAssetCardRowLayout _cardRowLayout;

    private readonly DropDown _workspaceCombo;
    private readonly DropDown _projectCombo;
    private readonly Label _workspaceKindLabel;
    private readonly Label _orgSegmentLabel;
    private readonly Label _projectSegmentLabel;
    private readonly Label _assetSegmentLabel;
    private readonly Label _connectedLabel;
    private readonly Label _assetsCountChipLabel;
    private readonly Panel _assetsCountChipPanel;
    private readonly Panel _cardRowPanel;
    /// <summary>
    /// Current card width. It starts at CardWidthPx and is changed only by OnSizeChanged;
    /// ThumbnailSize derives from it.
    /// </summary>
    private int _cardWidth;
    private readonly Panel _pagerPanel;
    private readonly Button _prevButton;
    private readonly Button _nextButton;
    private readonly Label _pagerReadoutLabel;
    private readonly Label _statusLabel;
    /// <summary>
    /// True only while Rebuild assigns DataStore and SelectedValue on the dropdowns, so their
    /// SelectedIndexChanged handlers do not call back into the session.
    /// </summary>
    private bool _suppressSelectionEvents;

    public ShaleProjectView()
    {
        _cardRowLayout = new ShaleAssetCardRowLayout();
        _cardWidth = CardWidthPx;
        BackgroundColor = ShaleStyle.Colors.Background;
        // Every card's thumbnail request goes through this one cache.
        _thumbnailCache = new ShaleAssetThumbnailCache(new HttpClient());
        _workspaceCombo = new DropDown
        {
            ItemTextBinding = Binding.Property<ShaleOrganisation, string>(o => o.Name),
        };
        _workspaceCombo.SelectedIndexChanged += OnWorkspaceSelectedIndexChanged;
        _workspaceKindLabel = new Label { TextColor = ShaleStyle.Colors.V2.MetaTag, Font = ShaleStyle.Fonts.Regular(10) };
        _projectCombo = new DropDown
        {
            ItemTextBinding = Binding.Property<ShaleProject, string>(p => p.Name),
        };
        _projectCombo.SelectedIndexChanged += OnProjectSelectedIndexChanged;
        _orgSegmentLabel = new Label { TextColor = BreadcrumbMuted, Font = ShaleStyle.Fonts.Regular(12) };
        _projectSegmentLabel = new Label { TextColor = Colors.White, Font = ShaleStyle.Fonts.Bold(12) };
        _assetSegmentLabel = new Label { TextColor = ShaleStyle.Colors.V2.AccentOrange, Font = ShaleStyle.Fonts.Bold(12) };
        _connectedLabel = new Label { Font = ShaleStyle.Fonts.Regular(9) };
        // The chip panel is placed in the section header, and the label handed back through out is
        // where RebuildCardRow writes the asset count.
        _assetsCountChipPanel = ShaleStyle.Cards.MakeCountChip(out _assetsCountChipLabel);
        _cardRowPanel = new Panel();
        _prevButton = new Button { Text = "‹  Prev" };
        ShaleStyle.Buttons.FitToText(_prevButton);
        _prevButton.Click += OnPrevClicked;
        _nextButton = new Button { Text = "Next  ›" };
        ShaleStyle.Buttons.FitToText(_nextButton);
        _nextButton.Click += OnNextClicked;
        _pagerReadoutLabel = new Label { TextAlignment = TextAlignment.Center, Font = ShaleStyle.Fonts.Regular(9), TextColor = ShaleStyle.Colors.V2.TextMuted };
        _pagerPanel = new Panel
        {
            BackgroundColor = PagerBg,
            Content = new TableLayout(new[] { new TableRow(_prevButton, new TableCell(_pagerReadoutLabel, true), _nextButton) })
            {
                Padding = new Padding(12, 10),
                Spacing = new Size(12, 0),
            },
        };
        _statusLabel = new Label
        {
            TextColor = ShaleStyle.Colors.TextError,
            TextAlignment = TextAlignment.Center,
            Wrap = WrapMode.Word,
            Visible = false,
        };
        // Built only after every field above exists, because BuildLayout places those controls
        // into its rows.
        Content = new ShaleVerticalScrollable { Content = BuildLayout() };
        SizeChanged += OnSizeChanged;

        // Workspace, project and auth changes redraw everything, while asset list changes go
        // through OnAssetsChanged so paging is reset first.
        var session = ShaleProjectSession.Instance;
        session.OrganisationsChanged += Rebuild;
        session.ProjectsChanged += Rebuild;
        session.AssetsChanged += OnAssetsChanged;
        session.StatusMessage += OnStatusMessage;
        ShaleSession.Instance.AuthStateChanged += Rebuild;

        // Fills the controls from whatever the session already holds, instead of waiting for its
        // first change event.
        Rebuild();
    }

    private Control BuildLayout()
    {
        var layout = new TableLayout
        {
            Padding = new Padding(0),
            Spacing = new Size(0, 0),
        };

        layout.Rows.Add(new TableRow(BuildDestinationBar()));
        layout.Rows.Add(new TableRow(ShaleStyle.Cards.WrapPadded(BuildSelectorCard(), new Padding(16, 16, 16, 16))));
        layout.Rows.Add(new TableRow(BuildAssetsSectionHeader()));
        layout.Rows.Add(new TableRow(ShaleStyle.Cards.WrapPadded(_cardRowPanel, new Padding(16, 12, 16, 0))));
        layout.Rows.Add(new TableRow(ShaleStyle.Cards.WrapPadded(_pagerPanel, new Padding(16, 12, 16, 0))));
        layout.Rows.Add(new TableRow(ShaleStyle.Cards.WrapPadded(_statusLabel, new Padding(16, 12))));
        return layout;
    }

    private Control BuildDestinationBar()
    {
        // Both chevrons are created once and shared by every breadcrumb mode, so each mode
        // re-arranges the same label instances.
        var chevrons = new[] { MakeChevron(), MakeChevron() };
        var segments = new Control[] { _orgSegmentLabel, chevrons[0], _projectSegmentLabel, chevrons[1], _assetSegmentLabel, _connectedLabel };
        // The selector maps a width to a mode: 520 or more gives mode 0, 300 to 519 gives mode 1,
        // and anything narrower gives mode 2. For example, a width of 400 gives mode 1.
        var responsive = new ShaleResponsivePanel(
            this,
            DestinationBarInset,
            segments,
            width => width >= 520 ? 0 : width >= 300 ? 1 : 2,
            mode => BuildBreadcrumb(mode, chevrons[0], chevrons[1]),
            0
        );
        return ShaleStyle.Cards.MakeContextBar(responsive);
    }

    /// <summary>
    /// Mode 0 is one line with the connection label pushed right by an expanding empty cell. Mode 1
    /// keeps the path on one line and moves the connection label below it. Mode 2 stacks workspace,
    /// chevron plus project, and chevron plus asset on separate lines above the connection label.
    /// </summary>
    private Control BuildBreadcrumb(int mode, Label firstChevron, Label secondChevron)
    {
        if (mode == 0)
        {
            return MakeBreadcrumbLine(
                _orgSegmentLabel,
                firstChevron,
                _projectSegmentLabel,
                secondChevron,
                _assetSegmentLabel,
                new TableCell(null, true),
                _connectedLabel
            );
        }
        var lines = new TableLayout { Spacing = new Size(0, 4) };
        if (mode == 1)
        {
            lines.Rows.Add(new TableRow(MakeBreadcrumbLine(
                _orgSegmentLabel,
                firstChevron,
                _projectSegmentLabel,
                secondChevron,
                _assetSegmentLabel,
                new TableCell(null, true)
            )));
        }
        else
        {
            lines.Rows.Add(new TableRow(_orgSegmentLabel));
            lines.Rows.Add(new TableRow(MakeBreadcrumbLine(firstChevron, _projectSegmentLabel, new TableCell(null, true))));
            lines.Rows.Add(new TableRow(MakeBreadcrumbLine(secondChevron, _assetSegmentLabel, new TableCell(null, true))));
        }
        lines.Rows.Add(new TableRow(_connectedLabel));
        return lines;
    }

    /// <summary>
    /// The Control arguments at the call sites become TableCells through Eto's implicit conversion,
    /// so labels and empty cells can be mixed freely.
    /// </summary>
    private static TableLayout MakeBreadcrumbLine(params TableCell[] cells)
    {
        return new TableLayout(new TableRow(cells))
        {
            Spacing = new Size(10, 0),
        };
    }

    private static Label MakeChevron() => new()
    {
        Text = "›",
        TextColor = ShaleStyle.Colors.V2.ContextDot,
        Font = ShaleStyle.Fonts.Regular(12),
    };

    private Control BuildSelectorCard()
    {
        // The "+ New" link sits in the trailing slot of the Project row.
        var newAction = MakeLinkAction("+ New", OnNewProjectClicked);

        var layout = new TableLayout { Spacing = new Size(0, 0) };
        layout.Rows.Add(new TableRow(ShaleStyle.Cards.WrapPadded(BuildFieldRow("Workspace", _workspaceCombo, _workspaceKindLabel), new Padding(16, 12))));
        layout.Rows.Add(new TableRow(ShaleStyle.Cards.MakeHairlineDivider()));
        layout.Rows.Add(new TableRow(ShaleStyle.Cards.WrapPadded(BuildFieldRow("Project", _projectCombo, newAction), new Padding(16, 12))));
        return ShaleStyle.Cards.MakeHairlineCard(layout, new Padding(0));
    }

    private Control BuildFieldRow(string label, Control field, Control trailing)
    {
        // This width threshold and SelectorRowInset go to MakeStackingRow, which decides when the
        // label chip and field stop sharing one line.
        int stackBelowWidth = 340;
        var labelChip = new Panel
        {
            Width = 80,
            Content = new Label
            {
                Text = label,
                TextColor = ShaleStyle.Colors.V2.TextMuted,
                Font = ShaleStyle.Fonts.Regular(11),
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The trailing slot is fixed at 76 wide, with an expanding empty cell before it so its
        // control sits at the right edge.
        return ShaleStyle.Layouts.MakeStackingRow(
            this,
            SelectorRowInset,
            stackBelowWidth,
            labelChip,
            field,
            new TableLayout(new TableRow(new TableCell(null, true), trailing)) { Width = 76 },
            16
        );
    }

    /// <summary>
    /// Wraps the label in a Panel and listens for MouseUp on it, so the action fires when the mouse
    /// button is released over the text.
    /// </summary>
    private static Control MakeLinkAction(string text, EventHandler<MouseEventArgs> onClick)
    {
        var holder = new Panel
        {
            Content = new Label { Text = text, TextColor = ShaleStyle.Colors.V2.AccentOrange, Font = ShaleStyle.Fonts.Regular(11) },
        };
        holder.MouseUp += onClick;
        return holder;
    }

    private Control BuildAssetsSectionHeader()
    {
        var createAssetButton = new Button { Text = "+ New asset" };
        ShaleStyle.Buttons.ApplyPrimaryButtonV2Style(createAssetButton);
        createAssetButton.Click += (_, _) => ShowCreateAssetDialog();
        return ShaleStyle.Cards.MakeSectionLabelWithChip("ASSETS", _assetsCountChipPanel, createAssetButton);
    }

    /// <summary>
    /// Until the view has a positive width there is nothing to measure, so the handler returns
    /// without changing paging.
    /// </summary>
    private void OnSizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0)
        {
            return;
        }

        int availableWidth = Width - CardRowInset;
        // Picks cards per page from the candidates 3, 2 and 1, with a 240 minimum card width and a
        // 12 gap. ItemWidth then gets 140 and 300 as bounds for the card width.
        int newPageSize = ShaleFlowColumns.Fit(availableWidth, AssetCardMinWidth, 12, new[] { 3, 2, 1 });
        int newCardWidth = ShaleFlowColumns.ItemWidth(availableWidth, newPageSize, 12, AssetCardNarrowestWidth, CardWidthPx);
        // Rounds down to the step; for example 287 becomes 280.
        newCardWidth -= newCardWidth % CardWidthStep;
        // Returning here avoids regenerating every card and restarting thumbnail loads when
        // neither the page size nor the width changed.
        if (newPageSize == _cardRowLayout.CardsPerPage && newCardWidth == _cardWidth)
        {
            return;
        }

        _cardRowLayout.SetCardsPerPage(newPageSize);
        _cardWidth = newCardWidth;
        RebuildCardRow();
    }

    /// <summary>
    /// Multiplies before dividing to keep integer precision. For width 280, 170 * 280 = 47600, and
    /// 47600 / 300 = 158 after truncation.
    /// </summary>
    private Size ThumbnailSize => new(_cardWidth, ThumbnailHeightPx * _cardWidth / CardWidthPx);

    private void Rebuild()
    {
        var session = ShaleProjectSession.Instance;
        var auth = ShaleSession.Instance;

        // The flag is cleared in finally so an exception while binding cannot leave the dropdowns
        // ignoring later user picks.
        _suppressSelectionEvents = true;
        try
        {
            _workspaceCombo.DataStore = session.CachedOrganisations;
            _workspaceCombo.SelectedValue = session.ActiveOrganisation;
            _projectCombo.DataStore = session.CachedProjects;
            _projectCombo.SelectedValue = session.ActiveProject;
        }
        finally
        {
            _suppressSelectionEvents = false;
        }

        // Each breadcrumb segment falls back to a prompt when the session has no active item at
        // that level.
        _orgSegmentLabel.Text = session.ActiveOrganisation?.Name ?? "Select workspace…";
        _projectSegmentLabel.Text = session.ActiveProject?.Name ?? "Select project…";
        _assetSegmentLabel.Text = session.ActiveAsset?.Name ?? "Select asset…";
        _connectedLabel.Text = auth.IsAuthenticated ? "● CONNECTED" : "● DISCONNECTED";
        _connectedLabel.TextColor = auth.IsAuthenticated ? ShaleStyle.Colors.V2.StatusOkFg : ShaleStyle.Colors.V2.Destructive;
        _workspaceKindLabel.Text = GetWorkspaceKindTag(session.ActiveOrganisation);

        RebuildCardRow();
    }

    private void OnAssetsChanged()
    {
        // Paging state is reset before the redraw so the visible range is computed against the new
        // list, not the old page position.
        _cardRowLayout.ResetForNewAssetList();
        Rebuild();
    }

    private static string GetWorkspaceKindTag(ShaleOrganisation? organisation)
    {
        if (organisation == null)
        {
            return string.Empty;
        }
        // A workspace whose name ends in "'s Workspace", in any letter case, is tagged PERSONAL;
        // any other workspace is SHARED, and no workspace gives an empty tag.
        return organisation.Name.EndsWith("'s Workspace", StringComparison.OrdinalIgnoreCase) ? "PERSONAL" : "SHARED";
    }

    private void RebuildCardRow()
    {
        IReadOnlyList<ShaleAsset> assets = ShaleProjectSession.Instance.CachedAssets;
        // The count chip is updated before the empty check, so it reads 0 when there are no
        // assets.
        _assetsCountChipLabel.Text = assets.Count.ToString(CultureInfo.InvariantCulture);

        if (assets.Count == 0)
        {
            _cardRowPanel.Content = new Label
            {
                Text = "No assets yet. Click \"+ New asset\" to create one.",
                TextColor = ShaleStyle.Colors.V2.TextMutedDim,
                Font = ShaleStyle.Fonts.Regular(11),
                TextAlignment = TextAlignment.Center,
            };
        }
        else
        {
            (int start, int end) = _cardRowLayout.GetVisibleRange(assets.Count);
            var cells = new List<TableCell>();
            for (int i = start; i < end; i++)
            {
                cells.Add(new TableCell(GenerateAssetCard(assets[i])));
            }
            _cardRowPanel.Content = new TableLayout(new TableRow(cells.ToArray())) { Spacing = new Size(12, 0) };
        }

        // Pager visibility, readout and button states are recomputed on every redraw, so they
        // follow both resizes and list changes.
        _pagerPanel.Visible = _cardRowLayout.IsPagerVisible(assets.Count);
        _pagerReadoutLabel.Text = _cardRowLayout.GetReadoutText(assets.Count);
        UpdatePagerButtonState(_prevButton, _cardRowLayout.CanGoPrev());
        UpdatePagerButtonState(_nextButton, _cardRowLayout.CanGoNext(assets.Count));
    }

    private static void UpdatePagerButtonState(Button button, bool enabled)
    {
        button.Enabled = enabled;
        // A disabled button is also recoloured, so its state is visible and not only its
        // clickability.
        button.BackgroundColor = enabled ? ShaleStyle.Colors.V2.NeutralBtnBg : ShaleStyle.Colors.V2.SectionBg;
        button.TextColor = enabled ? ShaleStyle.Colors.V2.TextPrimary : ShaleStyle.Colors.V2.ContextDot;
    }

    private void OnPrevClicked(object? sender, EventArgs e)
    {
        _cardRowLayout.GoPrev();
        RebuildCardRow();
    }

    private void OnNextClicked(object? sender, EventArgs e)
    {
        // GoNext gets the asset count so the layout can bound the page. Both pager handlers
        // regenerate the cards for the new page.
        _cardRowLayout.GoNext(ShaleProjectSession.Instance.CachedAssets.Count);
        RebuildCardRow();
    }

    private Control GenerateAssetCard(ShaleAsset asset)
    {
        // Active status is decided by comparing Ids, so a different ShaleAsset instance with the
        // same Id still counts as the target.
        bool isActive = ShaleProjectSession.Instance.ActiveAsset?.Id == asset.Id;

        var thumbnailContainer = new Panel
        {
            BackgroundColor = ThumbnailBackground,
            Size = ThumbnailSize,
            Content = new Label
            {
                Text = "THUMBNAIL",
                TextColor = ShaleStyle.Colors.V2.MetaTag,
                Font = ShaleStyle.Fonts.Bold(8),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The thumbnail size is captured now, so the loaded image matches this card even if a
        // later resize changes _cardWidth.
        LoadThumbnailAsync(thumbnailContainer, ThumbnailSize, ShaleSession.Instance.Credentials, asset);

        var nameLabel = new Label
        {
            Text = asset.Name,
            ToolTip = asset.Name,
            TextColor = isActive ? Colors.White : ShaleStyle.Colors.V2.ItemName,
            Font = ShaleStyle.Fonts.Bold(12),
            Wrap = WrapMode.Word,
        };

        var metaLabel = new Label
        {
            Text = BuildAssetMetaText(asset),
            TextColor = ShaleStyle.Colors.V2.TextMuted,
            Font = ShaleStyle.Fonts.Regular(10),
        };

        var targetLabel = new Label
        {
            Text = isActive ? "TARGET" : "Set target",
            TextColor = isActive ? ShaleStyle.Colors.V2.AccentOrange : ShaleStyle.Colors.V2.TextMutedDim,
            Font = isActive ? ShaleStyle.Fonts.Bold(9) : ShaleStyle.Fonts.Regular(10),
        };

        var footer = new TableLayout(new TableRow(new TableCell(metaLabel, true), targetLabel))
        {
            Spacing = new Size(8, 0),
        };

        var content = new TableLayout
        {
            Padding = new Padding(16, 12),
            Spacing = new Size(0, 8),
            Rows =
            {
                new TableRow(nameLabel),
                new TableRow(footer),
            },
        };

        var inner = new TableLayout
        {
            Spacing = new Size(0, 0),
            Rows =
            {
                new TableRow(thumbnailContainer),
                new TableRow(content),
            },
        };

        // The outer panel's background shows through its padding as a border: 2 px accent for the
        // active card, 1 px hairline otherwise.
        Color borderColor = isActive ? ShaleStyle.Colors.V2.AccentOrange : ShaleStyle.Colors.V2.CardHairline;
        int pad = isActive ? 2 : 1;

        var card = new Panel
        {
            Width = _cardWidth,
            BackgroundColor = borderColor,
            Content = new TableLayout
            {
                Padding = new Padding(pad),
                Rows = { new TableRow(new Panel { BackgroundColor = ShaleStyle.Colors.V2.CardBg, Content = inner }) },
            },
        };
        // The returned task is not awaited here. The card's highlight changes only when the view
        // is rebuilt after the session changes.
        card.MouseUp += (_, _) => ShaleProjectSession.Instance.SetActiveAssetAsync(asset);

        return card;
    }

    private static string BuildAssetMetaText(ShaleAsset asset)
    {
        // LatestVersion is shown as the render count. For example, 0 gives "0 renders" with no
        // date, and 1 with a parsable date gives "1 render · Mar 4".
        int renders = asset.LatestVersion;
        string renderText = $"{renders} render{(renders == 1 ? string.Empty : "s")}";
        if (renders == 0)
        {
            return renderText;
        }
        string dateText = FormatShortDate(asset.DateModified);
        // When the date cannot be formatted, only the render count is shown, without a dangling
        // separator.
        return string.IsNullOrEmpty(dateText) ? renderText : renderText + " · " + dateText;
    }

    private static string FormatShortDate(string iso)
    {
        // Parsing uses the invariant culture; on failure an empty string is returned, and the
        // caller takes that as no date.
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            return string.Empty;
        }
        // The "MMM d" pattern with the invariant culture gives English month abbreviations
        // whatever the user's locale.
        return dt.ToString("MMM d", CultureInfo.InvariantCulture);
    }

    private async void LoadThumbnailAsync(Panel container, Size size, ShaleCredentials credentials, ShaleAsset asset)
    {
        // Awaits the cache and then marshals back through AsyncInvoke, because the container must
        // be changed on the UI thread. Whatever the cache returns replaces the placeholder.
        Bitmap? bitmap = await _thumbnailCache.GetThumbnailAsync(credentials.ServerUrl, credentials.SessionId, asset);

        Application.Instance.AsyncInvoke(() =>
        {
            container.Content = new ImageView { Image = bitmap, Size = size };
        });
    }

    private void OnNewProjectClicked(object? sender, MouseEventArgs e) => ShowCreateProjectDialog();

    private void ShowCreateProjectDialog()
    {
        ShowCreateDialog(
            "New Project",
            "Project name",
            "New project name…",
            ShaleProjectSession.Instance.CreateProjectAsync
        );
    }

    private void ShowCreateAssetDialog()
    {
        ShowCreateDialog(
            "New Asset",
            "Asset name",
            "New asset name…",
            ShaleProjectSession.Instance.CreateAssetAsync
        );
    }

    /// <summary>
    /// Shared by the project and asset flows; only the texts and the create delegate differ.
    /// </summary>
    private void ShowCreateDialog(string title, string promptLabel, string hint, Func<string, Task<(bool ok, string message)>> create)
    {
        var nameBox = new TextBox { PlaceholderText = hint };
        var dialog = new Dialog
        {
            Title = title,
            BackgroundColor = ShaleStyle.Colors.Background,
            ClientSize = new Size(360, 160),
            Resizable = false,
            ShowInTaskbar = false,
        };
        // The dark title bar is applied on Shown, when the dialog has a native handle to pass.
        dialog.Shown += (_, _) => ShaleStyle.Windows.ApplyDarkTitleBar(dialog.NativeHandle!);
        // Both Enter and the Create button end here. A blank or whitespace-only name closes the
        // dialog without creating anything. Otherwise creation starts without being awaited and
        // the dialog closes at once, so any failure appears later in the status label.
        void Submit()
        {
            string? name = nameBox.Text?.Trim();
            if (!string.IsNullOrEmpty(name))
            {
                _ = SubmitCreateAsync(name!, create);
            }
            dialog.Close();
        }

        nameBox.KeyDown += (_, e) =>
        {
            if (e.Key == Keys.Enter)
            {
                // Marked handled so the TextBox does not also act on the Enter key.
                e.Handled = true;
                Submit();
            }
        };

        var cancelButton = new Button { Text = "Cancel" };
        ShaleStyle.Buttons.ApplyNeutralButtonV2Style(cancelButton);
        cancelButton.Click += (_, _) => dialog.Close();

        var okButton = new Button { Text = "Create" };
        ShaleStyle.Buttons.ApplyPrimaryButtonV2Style(okButton);
        okButton.Click += (_, _) => Submit();

        // ScaleHeight on the top cell absorbs the spare height, which keeps the button strip at
        // the bottom of the dialog.
        dialog.Content = new TableLayout
        {
            Padding = new Padding(0),
            Spacing = new Size(0, 0),
            Rows =
            {
                new TableRow(new TableCell(new TableLayout
                {
                    Padding = new Padding(16, 12),
                    Spacing = new Size(0, 8),
                    Rows =
                    {
                        new TableRow(new Label { Text = promptLabel, TextColor = ShaleStyle.Colors.V2.TextMuted, Font = ShaleStyle.Fonts.Regular(11) }),
                        new TableRow(nameBox),
                    },
                })) { ScaleHeight = true },
                new TableRow(new TableCell(new Panel
                {
                    BackgroundColor = ShaleStyle.Colors.V2.SectionBg,
                    Content = new TableLayout(new TableRow(new TableCell(null, true), cancelButton, okButton))
                    {
                        Padding = new Padding(16, 12),
                        Spacing = new Size(8, 0),
                    },
                })),
            },
        };
        // Modal and owned by this view; the call blocks until Cancel, Submit or the window closes
        // it.
        dialog.ShowModal(this);
    }

    private async Task SubmitCreateAsync(string name, Func<string, Task<(bool ok, string message)>> create)
    {
        // Only a failure is reported here, through the status label; success shows up through the
        // session's change events.
        var (ok, message) = await create(name);
        if (!ok)
        {
            OnStatusMessage(message);
        }
    }

    /// <summary>
    /// Ignores changes made by Rebuild, and does nothing when SelectedValue is not a
    /// ShaleOrganisation, for example when nothing is selected.
    /// </summary>
    private async void OnWorkspaceSelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_suppressSelectionEvents)
        {
            return;
        }
        if (_workspaceCombo.SelectedValue is ShaleOrganisation organisation)
        {
            await ShaleProjectSession.Instance.SetActiveOrganisationAsync(organisation);
        }
    }

    /// <summary>
    /// Same guard as the workspace handler, applied to project selection.
    /// </summary>
    private async void OnProjectSelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_suppressSelectionEvents)
        {
            return;
        }
        if (_projectCombo.SelectedValue is ShaleProject project)
        {
            await ShaleProjectSession.Instance.SetActiveProjectAsync(project);
        }
    }

    private void OnStatusMessage(string message)
    {
        // An empty message hides the label, which clears an earlier error.
        _statusLabel.Text = message;
        _statusLabel.Visible = !string.IsNullOrEmpty(message);
    }
}
