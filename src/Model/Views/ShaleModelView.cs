/*
 * Shows the geometry marked for export, lets the user add the current Rhino selection or remove
 * entries, and exports the marked entries to the active asset. Everything displayed is read from
 * the shared export and project sessions. A change to the marked entries or to the active asset
 * triggers Rebuild, which recomputes the title, count chip, footer summary, export button state
 * and the whole list card. Adding and removing only change the export session, so the view updates
 * through that same event path. Export runs asynchronously with a backend and an uploader built
 * once in the constructor. An _exporting flag keeps the button disabled until the run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using ShalePlugin.Auth;
using ShalePlugin.Capture;
using ShalePlugin.Core;
using ShalePlugin.Dashboard;
using ShalePlugin.Projects;
using ShalePlugin.Upload;

namespace ShalePlugin.Model.Views
{
    /// <summary>
    /// The Model tab — history-free list of geometry the user has marked for
    /// catalog export. Add-by-selection + per-row Remove; "Export Models"
    /// delegates to the shared upload pipeline (see <see cref="ShaleMarkedModelExport"/>).
    /// </summary>
    public class ShaleModelView : Panel
    {
        /// <summary>
        /// Created once per view over the upload transport and reused for every export run.
        /// </summary>
        private readonly IShaleProjectBackend _backend;
        private readonly IShaleVersionUpload _versionUpload;

        private readonly Label _titleLabel;
        private readonly Label _countChipLabel;
        private readonly Panel _countChipPanel;
        private readonly Panel _listCardWrapper;
        private readonly Label _summaryLabel;
        private readonly Button _exportButton;
        /// <summary>
        /// True while ExportAsync is in flight. Rebuild reads it, so a session change during an
        /// export cannot re-enable the button.
        /// </summary>
        private bool _exporting;

        public ShaleModelView()
        {
            _backend = new ShaleHttpProjectBackend(ShaleHttpClient.UploadTransport);
            _versionUpload = ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport);

            BackgroundColor = ShaleStyle.Colors.Background;

            _titleLabel = ShaleStyle.Cards.MakeContextTitle();
            _countChipPanel = ShaleStyle.Cards.MakeCountChip(out _countChipLabel);
            // Stays hidden until Rebuild finds at least one entry.
            _countChipPanel.Visible = false;

            // Placeholder whose Content Rebuild replaces on each call, leaving the surrounding
            // layout in place.
            _listCardWrapper = new Panel();
            _summaryLabel = new Label { TextColor = ShaleStyle.Colors.V2.TextMuted, Font = ShaleStyle.Fonts.Bold(9) };
            _exportButton = new Button { Text = "Export Models" };
            ShaleStyle.Buttons.ApplyPrimaryButtonV2Style(_exportButton);
            _exportButton.Click += OnExportClicked;

            var scrollable = new ShaleVerticalScrollable
            {
                Content = new TableLayout
                {
                    Padding = new Padding(0), Spacing = new Size(0, 0),
                    Rows =
                    {
                        new TableRow(ShaleStyle.Cards.MakeContextBar(_titleLabel)),
                        new TableRow(ShaleStyle.Cards.MakeSectionLabelWithChip("MARKED FOR EXPORT", _countChipPanel)),
                        new TableRow(ShaleStyle.Cards.WrapPadded(_listCardWrapper, new Padding(16, 12, 16, 0))),
                        new TableRow(ShaleStyle.Cards.WrapPadded(BuildAddRow(), new Padding(16, 12))),
                        new TableRow(new Panel { Height = 16 }),
                    },
                },
            };

            // The scrollable area takes all spare height, so the footer with the summary and the
            // export button stays pinned below the list.
            Content = new TableLayout
            {
                Padding = new Padding(0), Spacing = new Size(0, 0),
                Rows =
                {
                    new TableRow(scrollable) { ScaleHeight = true },
                    new TableRow(ShaleStyle.Cards.MakeFooterBar(_summaryLabel, _exportButton)),
                },
            };

            // Either session event re-runs Rebuild. The first Rebuild fills the view from whatever
            // state the sessions already hold.
            ShaleModelExportSession.Instance.MarkedEntriesChanged += OnMarkedEntriesChanged;
            ShaleProjectSession.Instance.AssetsChanged += OnActiveAssetChanged;
            Rebuild();
        }

        private Control BuildAddRow()
        {
            var plus = new Label { Text = "✚", TextColor = ShaleStyle.Colors.V2.AccentOrange, Font = ShaleStyle.Fonts.Regular(13) };
            var text = new Label { Text = "Add selection to export list", TextColor = ShaleStyle.Colors.V2.TextSecondary, Font = ShaleStyle.Fonts.Regular(11) };
            // The trailing scaled cell takes up the extra width, keeping the icon and text
            // left-aligned.
            var inner = new TableLayout
            {
                Padding = new Padding(16, 10), Spacing = new Size(8, 0),
                Rows = { new TableRow((TableCell)plus, (TableCell)text, new TableCell(null, true)) },
            };
            // The outline-coloured outer panel shows through the 1-pixel padding around the inner
            // panel, which draws a hairline border.
            var hairline = new Panel { BackgroundColor = ShaleStyle.Colors.V2.InputOutline };
            hairline.Content = new TableLayout
            {
                Padding = new Padding(1),
                Rows = { new TableRow(new Panel { BackgroundColor = ShaleStyle.Colors.V2.ContextBarBg, Content = inner }) },
            };
            // The row is a panel rather than a Button, so MouseUp on the whole bordered area
            // serves as the click.
            hairline.MouseUp += OnAddSelectionClicked;
            return hairline;
        }

        private void Rebuild()
        {
            ShaleAsset? asset = ShaleProjectSession.Instance.ActiveAsset;
            _titleLabel.Text = asset != null ? $"Model · {asset.Name}" : "Model";

            IReadOnlyList<ShaleMarkedExportEntry> entries = ShaleModelExportSession.Instance.MarkedEntries;
            _countChipPanel.Visible = entries.Count > 0;
            // The plural suffix is dropped only for exactly one: 1 gives "1 item", 3 gives "3
            // items", and 0 gives "0 items" while the chip is hidden.
            _countChipLabel.Text = $"{entries.Count} item{(entries.Count == 1 ? string.Empty : "s")}";
            _summaryLabel.Text = $"{entries.Count} MARKED FOR EXPORT";
            // Export needs at least one entry and an active asset, and no export already running;
            // OnExportClicked also requires an active project and document.
            _exportButton.Enabled = entries.Count > 0 && asset != null && !_exporting;

            // The list card is rebuilt from scratch on every call, so each row and its remove
            // handler are recreated from the current entries.
            _listCardWrapper.Content = ShaleStyle.Cards.MakeHairlineCard(BuildListCardContent(entries), new Padding(0));
        }

        private static Control BuildListCardContent(IReadOnlyList<ShaleMarkedExportEntry> entries)
        {
            // An empty list shows instructions instead of rows, so the card never collapses to
            // nothing.
            if (entries.Count == 0)
                return new TableLayout
                {
                    Padding = new Padding(16, 12),
                    Rows =
                    {
                        new TableRow(new Label
                        {
                            Text = "Select one or more objects in the Rhino viewport, then click \"Add selection to export list\".",
                            TextColor = ShaleStyle.Colors.V2.TextMuted,
                            Font = ShaleStyle.Fonts.Regular(10),
                            Wrap = WrapMode.Word,
                        }),
                    },
                };

            var rows = new TableLayout { Spacing = new Size(0, 0) };
            for (int i = 0; i < entries.Count; i++)
            {
                // Dividers go only between rows; for example, three entries give three rows and
                // two dividers.
                if (i > 0) rows.Rows.Add(new TableRow(ShaleStyle.Cards.MakeHairlineDivider()));
                rows.Rows.Add(new TableRow(BuildEntryRow(entries[i])));
            }
            return rows;
        }

        private static Control BuildEntryRow(ShaleMarkedExportEntry entry)
        {
            // Every row is tagged "MESH", whatever the entry holds.
            var tag = new Label { Text = "MESH", Width = 42, TextColor = ShaleStyle.Colors.V2.MetaTag, Font = ShaleStyle.Fonts.Bold(9) };
            var name = new Label { Text = entry.DisplayName, TextColor = ShaleStyle.Colors.V2.ItemName, Font = ShaleStyle.Fonts.Regular(12) };
            Control nameArea = name;
            // A non-empty LastError stacks a wrapped failure line under the name in the same cell.
            if (!string.IsNullOrEmpty(entry.LastError))
            {
                var error = new Label
                {
                    Text = "Failed: " + entry.LastError,
                    TextColor = ShaleStyle.Colors.TextError,
                    Font = ShaleStyle.Fonts.Regular(9),
                    Wrap = WrapMode.Word,
                };
                nameArea = new TableLayout
                {
                    Spacing = new Size(0, 2),
                    Rows = { new TableRow(name), new TableRow(error) },
                };
            }

            var removeButton = new Button { Text = "✕", Width = 28 };
            // Captures the entry's Id. The click removes it from the session, and the session's
            // change event then rebuilds the list without this row.
            removeButton.Click += (sender, e) => ShaleModelExportSession.Instance.Remove(entry.Id);

            return new TableLayout
            {
                Padding = new Padding(16, 10),
                Spacing = new Size(12, 0),
                Rows = { new TableRow((TableCell)tag, new TableCell(nameArea, true), (TableCell)removeButton) },
            };
        }

        private void OnAddSelectionClicked(object? sender, EventArgs e)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            // The two false arguments leave lights and grips out of the selection.
            var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
            if (selected.Count == 0)
            {
                ShaleLogSession.Instance.Log("Select one or more objects in the viewport first.");
                return;
            }
            // One name covers the whole selection: the first object's name plus a count of the
            // rest. Four objects with the first named "Roof" give "Roof (+3 more)".
            string displayName = ShaleCaptureCryptomatteRenderer.ResolveDisplayName(selected[0]);
            if (selected.Count > 1) displayName += $" (+{selected.Count - 1} more)";
            // All selected object Ids go into the session together, under that single name.
            ShaleModelExportSession.Instance.AddFromSelection(selected.Select(o => o.Id).ToList(), displayName);
        }

        private async void OnExportClicked(object? sender, EventArgs e)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            // Returns silently when no document, asset or project is active. Without an asset,
            // Rebuild has already disabled the button.
            if (doc == null || ShaleProjectSession.Instance.ActiveAsset == null || ShaleProjectSession.Instance.ActiveProject == null) return;
            // Disabled while the export runs to block a second click, also through a Rebuild
            // meanwhile; Rebuild in finally re-derives Enabled rather than forcing it back on.
            _exporting = true;
            _exportButton.Enabled = false;
            ShaleLogSession.Instance.Log("Exporting...");
            try
            {
                // Exceptions from the export are logged here, so they do not escape this async
                // void handler.
                await ShaleMarkedModelExport.ExportAsync(doc, _backend, _versionUpload);
            }
            catch (Exception ex)
            {
                ShaleLogSession.Instance.Log("Model export failed: " + ex.Message);
            }
            finally
            {
                // The flag is cleared before Rebuild, so Rebuild can enable the button again if
                // entries and an asset remain.
                _exporting = false;
                Rebuild();
            }
        }

        private void OnMarkedEntriesChanged() => Rebuild();
        private void OnActiveAssetChanged() => Rebuild();
    }
}
