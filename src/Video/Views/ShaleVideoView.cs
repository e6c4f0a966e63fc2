/*
 * Builds the Video panel, which gathers a camera move, render options and an output name, then
 * renders a fly-through to an MP4 and can upload it to the active Shale project. A click on the
 * render button validates the inputs and builds a ShaleVideoRenderSettings from the controls. It
 * then calls ShaleVideoRenderer.Render with a frame-progress callback and a cancel check. If
 * upload is ticked, it hands the file to ShaleVideoUploadRunner and deletes the local copy once
 * the upload succeeds. The flags _rendering and _cancelRequested are shared between clicks, so the
 * same button both starts and cancels a render. RebuildNamedViews runs at startup, on Refresh and
 * after a document opens; it rebuilds the view checkboxes and re-validates the chosen curve ids
 * against the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using ShalePlugin.Auth;
using ShalePlugin.Core;
using ShalePlugin.Dashboard;
using ShalePlugin.Projects;
using ShalePlugin.Upload;

namespace ShalePlugin.Video.Views
{
    /// <summary>
    /// The Video tab: build a camera fly-through and render it to an MP4, which can
    /// then be uploaded to the active Shale project as a video version.
    ///
    /// Named views follow the Upload panel: a hairline-bordered list of checkboxes
    /// with a smaller refresh button beside it.
    /// </summary>
    public class ShaleVideoView : Panel
    {
        // Resolution presets shown in the dropdown.
        static readonly (string Label, int Width, int Height)[] Resolutions =
        {
            ("1280 x 720", 1280, 720),
            ("1920 x 1080", 1920, 1080),
            ("2560 x 1440", 2560, 1440),
            ("3840 x 2160", 3840, 2160),
        };
        /// <summary>
        /// These arrays, like Resolutions, are indexed by their dropdown's SelectedIndex, because
        /// the items are added in array order; reordering one side without the other changes which
        /// value a selection produces.
        /// </summary>
        static readonly int[] FrameRates = { 24, 25, 30, 60 };
        static readonly int[] BitratesMbps = { 10, 20, 35, 50 };

        /// <summary>
        /// Both use the shared upload transport and are only used after a render, when
        /// ShaleVideoUploadRunner is created for the upload step.
        /// </summary>
        readonly IShaleProjectBackend _backend;
        readonly IShaleVersionUpload _versionUpload;

        readonly Label _titleLabel;

        // Camera path settings.
        readonly DropDown _cameraMoveDropDown;
        readonly Panel _cameraMovePanel;
        readonly Control _namedViewsContent;
        readonly Control _turntableContent;
        readonly Control _curveContent;
        readonly Label _cameraCurveLabel;
        readonly Label _targetCurveLabel;
        readonly StackLayout _namedViewList;
        readonly List<(string Name, CheckBox Check)> _namedViewChecks = new List<(string, CheckBox)>();
        readonly NumericStepper _durationStepper;

        /// <summary>
        /// Guid.Empty means no curve. PickSelectedCurve sets these ids, and SyncCurves clears or
        /// replaces them when the objects no longer exist as curves.
        /// </summary>
        Guid _cameraCurveId;
        Guid _targetCurveId;

        // Render settings.
        readonly DropDown _renderTypeDropDown;
        readonly DropDown _resolutionDropDown;
        readonly DropDown _frameRateDropDown;
        readonly DropDown _qualityDropDown;

        // Output.
        readonly TextBox _outputNameBox;
        readonly CheckBox _uploadCheckBox;

        readonly ShaleCollapsibleSection _optionsSection;

        readonly Label _statusLabel;
        readonly ProgressBar _progressBar;
        readonly Button _renderButton;

        /// <summary>
        /// While _rendering is true, the render button acts as Cancel. _cancelRequested is read by
        /// the renderer through a lambda and is reset by SetRendering both when a render starts and
        /// when it ends.
        /// </summary>
        bool _rendering;
        bool _cancelRequested;

        // Embedded-panel sizing: same convention as every other Shale section -
        // label column width, stacking breakpoint, and section body inset.
        const int LabelColumnWidth = 130;
        const int StackRowsBelowWidth = 300;
        const int SectionBodyInset = 52;

        public ShaleVideoView()
        {
            _backend = new ShaleHttpProjectBackend(ShaleHttpClient.UploadTransport);
            _versionUpload = ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport);

            BackgroundColor = ShaleStyle.Colors.Background;

            _titleLabel = ShaleStyle.Cards.MakeContextTitle();

            _namedViewList = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4 };

            // Seconds, from 1 to 600 with one decimal place and a default of 10; the value goes
            // unchanged into DurationSeconds.
            _durationStepper = new NumericStepper { MinValue = 1, MaxValue = 600, DecimalPlaces = 1, Increment = 1, Value = 10 };

            _renderTypeDropDown = new DropDown();
            _renderTypeDropDown.Items.Add("Viewport (fast)");
            _renderTypeDropDown.Items.Add("Rendered (render engine)");
            // Index 0 is Viewport and index 1 is Rendered. BuildSettings maps only index 1 to
            // Rendered, and UpdateOptionsSummary shows the first word of the item text.
            _renderTypeDropDown.SelectedIndex = 0;

            _resolutionDropDown = new DropDown();
            foreach (var preset in Resolutions) _resolutionDropDown.Items.Add(preset.Label);
            // The default indexes point into the preset arrays above, so changing an array's order
            // also changes the default.
            _resolutionDropDown.SelectedIndex = 1; // 1920 x 1080

            _frameRateDropDown = new DropDown();
            foreach (var fps in FrameRates) _frameRateDropDown.Items.Add($"{fps} fps");
            _frameRateDropDown.SelectedIndex = 2; // 30 fps

            _qualityDropDown = new DropDown();
            foreach (var mbps in BitratesMbps) _qualityDropDown.Items.Add($"{mbps} Mbps");
            _qualityDropDown.SelectedIndex = 1; // 20 Mbps

            _outputNameBox = new TextBox { PlaceholderText = "Video name" };
            // Ticked by default; with upload ticked, OnRenderClicked refuses to start unless a
            // project is active.
            _uploadCheckBox = new CheckBox { Text = "Upload to Shale when finished", Checked = true, TextColor = ShaleStyle.Colors.V2.TextSecondary };

            _statusLabel = new Label
            {
                TextColor = ShaleStyle.Colors.V2.TextMuted,
                Font = ShaleStyle.Fonts.Regular(10),
                Wrap = WrapMode.Word,
            };

            // Hidden until SetRendering(true) shows it; OnFrameRendered then sets its maximum and
            // value for each frame.
            _progressBar = new ProgressBar { Visible = false };

            _renderButton = new Button { Text = "Render Video" };
            ShaleStyle.Buttons.ApplyPrimaryButtonV2Style(_renderButton);
            // This one handler both starts a render and, while one is running, requests
            // cancellation.
            _renderButton.Click += OnRenderClicked;

            var refreshButton = new Button { Text = "↻ Refresh" };
            ShaleStyle.Buttons.ApplyNeutralButtonV2Style(refreshButton);
            // Refresh rebuilds the checkboxes, keeping existing ticks, and also re-syncs the curve
            // choices with the document.
            refreshButton.Click += (sender, e) => RebuildNamedViews();

            // --- Camera path section ---
            var namedViewsCaption = new TableLayout
            {
                Spacing = new Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(ShaleStyle.Labels.Muted("Tick two or more views - the camera glides between them, in order."), true),
                        refreshButton),
                },
            };
            // The named-views panel is shown first because the camera-move dropdown starts at
            // index 0.
            _namedViewsContent = new TableLayout
            {
                Spacing = new Size(0, 10),
                Rows =
                {
                    new TableRow((TableCell)namedViewsCaption),
                    // The list keeps a fixed height (never grows the panel down) and
                    // scrolls within itself when there are more views than fit.
                    new TableRow((TableCell)ShaleStyle.Cards.MakeHairlineCard(new ShaleVerticalScrollable { Content = _namedViewList, Height = 140 }, new Padding(10))),
                },
            };

            // Turntable has no settings of its own beyond the shared duration.
            _turntableContent = ShaleStyle.Labels.Muted("The camera orbits once around the active viewport's target, starting from the viewport as it is now.");

            _cameraCurveLabel = ShaleStyle.Labels.Muted(string.Empty);
            _targetCurveLabel = ShaleStyle.Labels.Muted(string.Empty);
            // The picker lambdas pass the fields by ref, so "Use selected" writes straight into
            // _cameraCurveId or _targetCurveId. The camera row passes no clear action, so it gets
            // no Clear button and can only be replaced.
            _curveContent = new TableLayout
            {
                Spacing = new Size(0, 10),
                Rows =
                {
                    new TableRow(ShaleStyle.Labels.Muted("Select a curve in the viewport, then Use selected. Rhino's animation camera and target paths are used when set.")),
                    new TableRow(LabelledRow("Camera curve", CurvePicker(_cameraCurveLabel, () => PickSelectedCurve(ref _cameraCurveId), null))),
                    // The look-at curve is optional - without it the camera faces the
                    // direction it is travelling in.
                    new TableRow(LabelledRow("Look at", CurvePicker(_targetCurveLabel, () => PickSelectedCurve(ref _targetCurveId), () =>
                    {
                        // Clear resets only the look-at id; the label then falls back to
                        // "Direction of travel".
                        _targetCurveId = Guid.Empty;
                        UpdateCurveLabels();
                    }))),
                },
            };

            // The item order must match the ShaleVideoCameraMove values, because
            // SelectedCameraMove casts the index directly to the enum.
            _cameraMoveDropDown = new DropDown();
            _cameraMoveDropDown.Items.Add("Through named views");
            _cameraMoveDropDown.Items.Add("Turntable (360° orbit)");
            _cameraMoveDropDown.Items.Add("Along a curve");
            _cameraMoveDropDown.SelectedIndex = 0;

            _cameraMovePanel = new Panel { Content = _namedViewsContent };
            // The three content panels are built once and swapped in and out, so ticked views and
            // curve labels survive switching between moves.
            _cameraMoveDropDown.SelectedIndexChanged += (sender, e) => _cameraMovePanel.Content = CameraMoveContent(SelectedCameraMove);

            var cameraPathBody = new TableLayout
            {
                Padding = new Padding(16, 12),
                Spacing = new Size(0, 10),
                Rows =
                {
                    new TableRow(LabelledRow("Camera move", _cameraMoveDropDown)),
                    new TableRow((TableCell)_cameraMovePanel),
                    new TableRow(LabelledRow("Duration (seconds)", _durationStepper)),
                },
            };

            // --- Output section ---
            var outputBody = new TableLayout
            {
                Padding = new Padding(16, 12),
                Spacing = new Size(0, 10),
                Rows =
                {
                    new TableRow(LabelledRow("Output name", _outputNameBox)),
                    new TableRow((TableCell)_uploadCheckBox),
                },
            };

            // --- Video options (collapsed by default) ---
            var optionsBody = new TableLayout
            {
                Padding = new Padding(16, 12),
                Spacing = new Size(0, 10),
                Rows =
                {
                    new TableRow(LabelledRow("Render type", _renderTypeDropDown)),
                    new TableRow(LabelledRow("Resolution", _resolutionDropDown)),
                    new TableRow(LabelledRow("Framerate", _frameRateDropDown)),
                    new TableRow(LabelledRow("Quality", _qualityDropDown)),
                },
            };

            // Only the options section starts collapsed; its header summary is filled by
            // UpdateOptionsSummary.
            var cameraPathSection = new ShaleCollapsibleSection("CAMERA PATH", cameraPathBody, expanded: true);
            var outputSection = new ShaleCollapsibleSection("OUTPUT", outputBody, expanded: true);
            _optionsSection = new ShaleCollapsibleSection("VIDEO OPTIONS", optionsBody, expanded: false);

            // Quality is not hooked up here because the summary does not show the bitrate.
            _renderTypeDropDown.SelectedIndexChanged += (sender, e) => UpdateOptionsSummary();
            _resolutionDropDown.SelectedIndexChanged += (sender, e) => UpdateOptionsSummary();
            _frameRateDropDown.SelectedIndexChanged += (sender, e) => UpdateOptionsSummary();

            var scroll = new ShaleVerticalScrollable
            {
                Content = new TableLayout
                {
                    Spacing = new Size(0, 0),
                    Rows =
                    {
                        new TableRow((TableCell)ShaleStyle.Cards.MakeContextBar(_titleLabel)),
                        new TableRow((TableCell)cameraPathSection.Header),
                        new TableRow((TableCell)cameraPathBody),
                        new TableRow((TableCell)outputSection.Header),
                        new TableRow((TableCell)outputBody),
                        new TableRow((TableCell)_optionsSection.Header),
                        new TableRow((TableCell)optionsBody),
                        new TableRow(new TableCell(new Panel { Height = 16 })),
                    },
                },
            };

            // Bottom bar, outside the scrollable area: the status line and a
            // progress bar sit beside the render button.
            var bottomBar = BuildBottomBar();

            // Status and Render stay pinned in the panel; every section above
            // scrolls, so growing sections (the named-view list, the curve
            // pickers) never push the primary action out of reach.
            Content = new TableLayout
            {
                Spacing = new Size(0, 0),
                Rows =
                {
                    new TableRow((TableCell)scroll) { ScaleHeight = true },
                    new TableRow((TableCell)bottomBar),
                },
            };

            // Both subscriptions are removed in Dispose.
            ShaleProjectSession.Instance.AssetsChanged += UpdateTitle;
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            UpdateTitle();
            UpdateOptionsSummary();
            // The first rebuild also adopts the document's animation camera and target paths when
            // no curve is chosen, and fills the output name from the document name.
            RebuildNamedViews();
        }

        /// <summary>
        /// Refreshes the video options header summary from the current dropdowns.
        /// </summary>
        void UpdateOptionsSummary()
        {
            // Math.Max(0, …) turns a SelectedIndex of -1 (no selection) into the first item. With
            // the defaults, "Viewport (fast)" splits to "Viewport", and the summary reads
            // "VIEWPORT · 1920×1080 · 30 FPS".
            var renderType = _renderTypeDropDown.Items[Math.Max(0, _renderTypeDropDown.SelectedIndex)].Text.Split(' ')[0];
            var resolution = Resolutions[Math.Max(0, _resolutionDropDown.SelectedIndex)];
            var fps = FrameRates[Math.Max(0, _frameRateDropDown.SelectedIndex)];
            // _optionsSection must exist before this runs, which is why the constructor calls this
            // only after the section is created.
            _optionsSection.Summary.Text = $"{renderType.ToUpperInvariant()} · {resolution.Width}×{resolution.Height} · {fps} FPS";
        }

        /// <summary>
        /// The pinned render bar: status on the left with the render button beside
        /// it, and the progress bar below.
        /// </summary>
        Control BuildBottomBar()
        {
            // The status cell scales to take the spare width while the button keeps its natural
            // size; the progress bar gets its own row underneath.
            var layout = new TableLayout
            {
                Spacing = new Size(8, 8),
                Rows =
                {
                    new TableRow(new TableCell(_statusLabel, true), _renderButton),
                    new TableRow(_progressBar),
                },
            };

            return ShaleStyle.Cards.MakeContextBar(layout);
        }

        /// <summary>
        /// A field row with a 130px muted label column. Small panels use the shared
        /// stacking breakpoint so the label sits above its full-width control
        /// instead of squeezing it.
        /// </summary>
        Control LabelledRow(string label, Control control)
        {
            var labelControl = ShaleStyle.Labels.Muted(label);
            labelControl.Width = LabelColumnWidth;
            // This panel is passed along with the inset and breakpoint so the row can switch
            // between side-by-side and stacked layouts as the panel's width changes.
            return ShaleStyle.Layouts.MakeStackingRow(this, SectionBodyInset, StackRowsBelowWidth, labelControl, control, spacing: 12);
        }

        /// <summary>
        /// A -1 index clamps to 0, the first item, which is "Through named views".
        /// </summary>
        ShaleVideoCameraMove SelectedCameraMove => (ShaleVideoCameraMove)Math.Max(0, _cameraMoveDropDown.SelectedIndex);

        /// <summary>
        /// Which panel configures each camera move.
        /// </summary>
        Control CameraMoveContent(ShaleVideoCameraMove move)
        {
            // The default branch covers NamedViews and any other value, so an unknown move falls
            // back to the named-views panel.
            switch (move)
            {
                case ShaleVideoCameraMove.Turntable:
                    return _turntableContent;
                case ShaleVideoCameraMove.Curve:
                    return _curveContent;
                default:
                    return _namedViewsContent;
            }
        }

        /// <summary>
        /// A row that picks up Rhino's currently selected curve, showing its name
        /// beside a button to use the selection and, optionally, one to clear it.
        /// </summary>
        static Control CurvePicker(Label nameLabel, Action useSelected, Action clear)
        {
            var useButton = new Button { Text = "Use selected" };
            ShaleStyle.Buttons.ApplyNeutralButtonV2Style(useButton);
            useButton.Click += (sender, e) => useSelected();

            var row = new TableRow(new TableCell(nameLabel, true), useButton);
            // A null clear action gives the camera-curve row its single-button form.
            if (clear != null)
            {
                var clearButton = new Button { Text = "Clear" };
                ShaleStyle.Buttons.ApplyNeutralButtonV2Style(clearButton);
                clearButton.Click += (sender, e) => clear();
                row.Cells.Add(clearButton);
            }

            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            return new TableLayout(row) { Spacing = new Size(8, 0) };
        }

        void PickSelectedCurve(ref Guid curveId)
        {
            var doc = RhinoDoc.ActiveDoc;
            // The curve is taken from whatever is currently selected in the
            // viewport rather than prompted for.
            var selected = doc?.Objects.GetSelectedObjects(false, false)
                .FirstOrDefault(o => o.Geometry is Curve);
            // This also covers having no active document, because the null-conditional leaves
            // selected as null.
            if (selected == null)
            {
                SetStatus("Select a curve in the viewport first.");
                return;
            }

            // The previous choice is replaced outright, and the status is cleared so an earlier
            // "select a curve" warning does not linger.
            curveId = selected.Id;
            SetStatus(string.Empty);
            UpdateCurveLabels();
        }

        /// <summary>
        /// Drops the curve selection if the chosen one has since been deleted, and
        /// falls back to the document's own animation paths when no camera curve
        /// is chosen.
        /// </summary>
        void SyncCurves(RhinoDoc doc)
        {
            // If there is no valid camera curve, because none was chosen or it was deleted, both
            // ids are reloaded from the document's animation paths, so a hand-picked look-at curve
            // is discarded too. Otherwise only the look-at curve is checked.
            if (FindCurveObject(doc, _cameraCurveId) == null)
            {
                var animation = doc?.AnimationProperties;
                // FindCurveObject returns null for an unset path or for an object that is not a
                // curve, and that null becomes Guid.Empty here.
                _cameraCurveId = FindCurveObject(doc, animation?.CameraPathId ?? Guid.Empty)?.Id ?? Guid.Empty;
                _targetCurveId = FindCurveObject(doc, animation?.TargetPathId ?? Guid.Empty)?.Id ?? Guid.Empty;
            }
            else if (FindCurveObject(doc, _targetCurveId) == null)
            {
                _targetCurveId = Guid.Empty;
            }

            UpdateCurveLabels();
        }

        void UpdateCurveLabels()
        {
            var doc = RhinoDoc.ActiveDoc;
            // The ids are looked up again, so a curve deleted since it was picked shows the
            // fallback text instead of a stale name.
            _cameraCurveLabel.Text = CurveName(FindCurveObject(doc, _cameraCurveId), "None chosen");
            _targetCurveLabel.Text = CurveName(FindCurveObject(doc, _targetCurveId), "Direction of travel");
        }

        static string CurveName(RhinoObject curve, string fallback)
        {
            if (curve == null) return fallback;
            return string.IsNullOrEmpty(curve.Attributes.Name) ? "Unnamed curve" : curve.Attributes.Name;
        }

        static RhinoObject FindCurveObject(RhinoDoc doc, Guid id)
        {
            // Returns early without searching when there is no document or no id.
            if (doc == null || id == Guid.Empty) return null;
            var rhinoObject = doc.Objects.FindId(id);
            // An id that resolves to a non-curve object is treated the same as a missing one.
            return rhinoObject?.Geometry is Curve ? rhinoObject : null;
        }

        /// <summary>
        /// Posts the rebuild to the Eto UI thread so it runs after the document-open event has
        /// finished, rather than inside it.
        /// </summary>
        void OnEndOpenDocument(object sender, DocumentOpenEventArgs e) => Application.Instance.AsyncInvoke(() => RebuildNamedViews());

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The project session and Rhino's document events outlive this view: detach, so
                // they stop rebuilding a disposed view.
                ShaleProjectSession.Instance.AssetsChanged -= UpdateTitle;
                RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            }

            base.Dispose(disposing);
        }

        void UpdateTitle()
        {
            var project = ShaleProjectSession.Instance.ActiveProject;
            // Runs on the session's AssetsChanged event as well as at startup, so the title
            // follows the active project.
            _titleLabel.Text = project != null ? $"Video · {project.Name}" : "Video";
        }

        void RebuildNamedViews()
        {
            // Remember which views were ticked before wiping the list, so a refresh
            // doesn't untick a selection the user has already built up.
            var previouslyTicked = new HashSet<string>(
                _namedViewChecks.Where(c => c.Check.Checked == true).Select(c => c.Name));

            _namedViewChecks.Clear();
            _namedViewList.Items.Clear();

            var doc = RhinoDoc.ActiveDoc;
            // Curves are re-synced on every rebuild, including when the document has no named
            // views.
            SyncCurves(doc);
            var names = doc == null
                ? new List<string>()
                : Enumerable.Range(0, doc.NamedViews.Count).Select(i => doc.NamedViews[i].Name).ToList();

            // Returning here also skips the output-name default further down, so a document
            // without named views leaves the name box unchanged.
            if (names.Count == 0)
            {
                _namedViewList.Items.Add(ShaleStyle.Labels.Muted("No named views yet. Save views with Rhino's NamedView command, then Refresh."));
                return;
            }

            foreach (var name in names)
            {
                var check = new CheckBox { Text = name, Checked = previouslyTicked.Contains(name), TextColor = ShaleStyle.Colors.V2.ItemName };
                _namedViewChecks.Add((name, check));
                _namedViewList.Items.Add(check);
            }

            // Default the output name to the document's when it is still empty.
            if (string.IsNullOrEmpty(_outputNameBox.Text) && doc != null && !string.IsNullOrEmpty(doc.Name))
            {
                // A document named "Tower.3dm", for example, gives the name "Tower".
                _outputNameBox.Text = System.IO.Path.GetFileNameWithoutExtension(doc.Name);
            }
        }

        async void OnRenderClicked(object sender, EventArgs e)
        {
            // A click during a render only raises the flag; the renderer sees it through the
            // lambda passed to Render, and the render button stays enabled for this purpose.
            if (_rendering)
            {
                _cancelRequested = true;
                SetStatus("Cancelling...");
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            var settings = BuildSettings();
            // A blank or whitespace-only name becomes "Rhino video"; other names are trimmed.
            var outputName = string.IsNullOrWhiteSpace(_outputNameBox.Text) ? "Rhino video" : _outputNameBox.Text.Trim();
            var upload = _uploadCheckBox.Checked == true;
            var project = ShaleProjectSession.Instance.ActiveProject;

            // The checks run in a fixed order: document, named-view count, camera curve, then
            // project. The first one that fails sets the status and returns before any folder or
            // file is touched.
            if (doc == null)
            {
                SetStatus("Open a document first.");
                return;
            }

            // Turntable needs no check; the look-at curve is optional for the curve move.
            if (settings.CameraMove == ShaleVideoCameraMove.NamedViews && settings.NamedViews.Count < 2)
            {
                SetStatus("Tick at least two named views for the camera to move between, or choose Turntable to orbit the current view.");
                return;
            }

            // FindCurveObject is used so that a camera curve deleted after it was picked also
            // fails here.
            if (settings.CameraMove == ShaleVideoCameraMove.Curve && FindCurveObject(doc, settings.CameraCurveId) == null)
            {
                SetStatus("Choose a curve for the camera to travel along.");
                return;
            }

            if (upload && project == null)
            {
                SetStatus("Select a project in the Project tab first, or untick upload.");
                return;
            }

            var outputDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Shale", "Videos");
            System.IO.Directory.CreateDirectory(outputDir);
            // Characters not allowed in file names become '_', and a yyyyMMdd_HHmmss timestamp is
            // added so repeated renders with the same name never overwrite each other.
            settings.OutputPath = System.IO.Path.Combine(outputDir,
                $"{SafeFileName(outputName)}_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
            // The thumbnail is only needed for uploads - skip the extra image when
            // the file is staying local.
            settings.ThumbnailPath = upload
                ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"shale-video-thumb-{Guid.NewGuid()}.jpg")
                : null;

            // Inputs are disabled and the button becomes Cancel here; the finally block always
            // reverses this, whatever the outcome.
            SetRendering(true);
            try
            {
                SetStatus("Rendering...");
                try
                {
                    // Render is called directly rather than awaited, and reports progress through
                    // OnFrameRendered. A cancel arrives as OperationCanceledException, which
                    // returns early; the finally block still cleans up the thumbnail.
                    ShaleVideoRenderer.Render(doc, settings, OnFrameRendered, () => _cancelRequested);
                }
                catch (OperationCanceledException)
                {
                    SetStatus("Video render cancelled.");
                    return;
                }

                if (!upload)
                {
                    // When not uploading, the MP4 stays in the local videos folder and its path is
                    // logged.
                    Log("Video render finished - saved to " + settings.OutputPath);
                    return;
                }

                SetStatus("Uploading '" + outputName + "' to Shale...");
                // Credentials and the project captured at the start are used, so switching project
                // during the render does not change the upload target.
                var credentials = ShaleSession.Instance.Credentials;
                // File.ReadAllBytes is passed in as the runner's way of reading the rendered
                // files.
                var runner = new ShaleVideoUploadRunner(_backend, _versionUpload, System.IO.File.ReadAllBytes);
                var result = await runner.UploadAsync(settings.OutputPath, settings.ThumbnailPath, outputName,
                    credentials.ServerUrl, credentials.SessionId, project.Id);

                if (!result.Success)
                {
                    // On a failed upload the MP4 is kept, and the log gives its path so the render
                    // is not lost.
                    Log(result.Error + " The rendered file was kept at " + settings.OutputPath);
                    return;
                }

                // The local MP4 is deleted only after a successful upload.
                System.IO.File.Delete(settings.OutputPath);
                Log("'" + outputName + "' uploaded to Shale.");
            }
            catch (Exception ex)
            {
                // This catches any other exception from rendering or uploading, including
                // exceptions raised inside the awaited upload.
                Log("Video render failed: " + ex.Message);
            }
            finally
            {
                // Runs on every path, including validation-free failures and cancellation;
                // ThumbnailPath is null when not uploading, so nothing is deleted then.
                if (settings.ThumbnailPath != null && System.IO.File.Exists(settings.ThumbnailPath))
                    System.IO.File.Delete(settings.ThumbnailPath);
                SetRendering(false);
            }
        }

        ShaleVideoRenderSettings BuildSettings()
        {
            // The same clamped index lookups as UpdateOptionsSummary, so the summary and the
            // actual render settings agree.
            var resolution = Resolutions[Math.Max(0, _resolutionDropDown.SelectedIndex)];
            return new ShaleVideoRenderSettings
            {
                CameraMove = SelectedCameraMove,
                NamedViews = _namedViewChecks.Where(c => c.Check.Checked == true).Select(c => c.Name).ToList(),
                CameraCurveId = _cameraCurveId,
                TargetCurveId = _targetCurveId,
                RenderType = _renderTypeDropDown.SelectedIndex == 1 ? ShaleVideoRenderType.Rendered : ShaleVideoRenderType.Viewport,
                Width = resolution.Width,
                Height = resolution.Height,
                FramesPerSecond = FrameRates[Math.Max(0, _frameRateDropDown.SelectedIndex)],
                BitrateMbps = BitratesMbps[Math.Max(0, _qualityDropDown.SelectedIndex)],
                DurationSeconds = _durationStepper.Value,
            };
        }

        void OnFrameRendered(int frame, int frameCount)
        {
            // The maximum is set on every frame, so the bar adapts to whatever frame count the
            // renderer reports.
            _progressBar.MaxValue = frameCount;
            _progressBar.Value = frame;
            SetStatus($"Rendering frame {frame} of {frameCount}...");
        }

        void SetRendering(bool rendering)
        {
            _rendering = rendering;
            // The cancel flag is cleared at both start and end, so a cancel from one run never
            // carries over into the next.
            _cancelRequested = false;
            _renderButton.Text = rendering ? "Cancel" : "Render Video";
            _progressBar.Visible = rendering;
            _progressBar.Value = 0;

            // _renderButton is left out of this list so it stays clickable as Cancel; disabling
            // _cameraMovePanel also disables the curve-picker buttons inside it.
            foreach (Control control in new Control[]
                 {
                     _cameraMoveDropDown, _cameraMovePanel, _durationStepper,
                     _renderTypeDropDown, _resolutionDropDown, _frameRateDropDown, _qualityDropDown,
                     _outputNameBox, _uploadCheckBox, _namedViewList,
                 })
            {
                control.Enabled = !rendering;
            }
        }

        void SetStatus(string message) => _statusLabel.Text = message;

        /// <summary>
        /// Sets the status line *and* records the line to the activity log, so the
        /// two can never drift apart.
        /// </summary>
        void Log(string message)
        {
            SetStatus(message);
            // Also sends the message to the shared activity log.
            ShaleLogSession.Instance.Log(message);
        }

        static string SafeFileName(string name)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            // Each invalid character is swapped one-for-one, so the length is unchanged; on
            // Windows "a?b" becomes "a_b".
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
