/*
 * Builds the Eto panel that manages capture camera markers in the active Rhino document and runs
 * their render-and-upload export. Loose markers are tagged point objects on the cameras layer.
 * Grid and spline rigs own a document anchor or curve and regenerate their member point markers
 * whenever their settings or that object change. Markers and rigs live in the shared
 * ShaleCaptureSession cache, and its SessionChanged event calls Rebuild, which redraws the render
 * queue rows and the footer button from that cache. Viewport edits arrive through
 * RhinoDoc.ReplaceRhinoObject, are collected into pending fields and applied after a short
 * debounce, while export hands each selected marker to ShaleCaptureUploadRunner and a saved resume
 * state lets an interrupted upload continue later.
 */
using ShalePlugin.Auth;
using ShalePlugin.Core;
using ShalePlugin.Dashboard;
using ShalePlugin.Model;
using ShalePlugin.Projects;
using ShalePlugin.Upload;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using Color = Eto.Drawing.Color;
using SystemColor = System.Drawing.Color;

namespace ShalePlugin.Capture.Views;

/// <summary>
/// The view keeps only UI and run state of its own; markers and rigs are read back from
/// ShaleCaptureSession whenever it rebuilds.
/// </summary>
public class ShaleCaptureView : Panel
{
  /// <summary>
  /// Fixed pixel height of the scrollable render queue list, so extra rows scroll inside the list
  /// instead of growing the panel.
  /// </summary>
  private const int CameraListVisibleHeight = 150;

  /// <summary>
  /// The backend and the uploader are created once per view; the backend serves the model export
  /// step and the uploader serves both that step and the capture runner.
  /// </summary>
  private readonly IShaleProjectBackend _backend;
  private readonly IShaleVersionUpload _versionUpload;
  /// <summary>
  /// Holds per-asset resume state; RefreshRecoveryPanel reads it, and every upload runner built
  /// here receives it.
  /// </summary>
  private readonly ShaleCaptureResumeStore _resumeStore;
  private readonly Label _titleLabel;
  private readonly Label _emptyLabel;
  private readonly Panel _recoveryPanel;
  private readonly Label _recoveryLabel;
  private readonly Button _resumeUploadButton;
  private readonly Button _discardResumeButton;
  private readonly DropDown _resolutionDropDown;
  private readonly DropDown _exportFormatDropDown;
  /// <summary>
  /// Edge length in pixels of the create tile icons, also reused as the width of each row's preview
  /// and remove buttons.
  /// </summary>
  private const int CreateTileIconSize = 28;
  private const int CreateTileMinWidth = 120;
  /// <summary>
  /// The three inset values go to MakeFlowGrid for the create tiles, the marker display style row
  /// and the grid settings row respectively.
  /// </summary>
  private const int SectionBodyInset = 44;
  private const int MarkerDisplayInset = 78;
  private const int GridSettingsInset = 98;
  // Each create tile: {container card, title label, description label, icon view, icon,
  // icon shown while no asset is active}.
  private readonly (Control, Label, Label, ImageView, Icon, Icon)[] _createTiles;
  /// <summary>
  /// Mirrors whether an asset is active. Rebuild sets it, and each create tile's click handler
  /// checks it, so a tile does nothing while no asset is selected.
  /// </summary>
  private bool _hasActiveAssetForCreate;
  private readonly Panel _gridSettingsPanel;
  private readonly NumericStepper _gridCountXStepper;
  private readonly NumericStepper _gridCountYStepper;
  private readonly NumericStepper _gridCountZStepper;
  private readonly NumericStepper _gridSpacingStepper;
  private readonly Panel _splineSettingsPanel;
  private readonly NumericStepper _splineNodeCountStepper;
  private readonly Panel _gridDrawColorSwatch;
  private readonly Panel _splineDrawColorSwatch;
  private readonly Panel _gridSettingsSection;
  private readonly Panel _splineSettingsSection;
  private readonly ShaleCollapsibleSection _markerDisplaySection;
  private readonly ShaleCollapsibleSection _renderSettingsSection;
  private readonly Button _captureButton;

  /// <summary>
  /// Non-null while an export or a resume upload runs; UpdateCaptureButtonState and the button's
  /// click and hover handlers read it to switch between capture and cancel.
  /// </summary>
  private CancellationTokenSource? _captureCts;
  /// <summary>
  /// True only during the model export step that precedes capture. It keeps the capture button
  /// disabled then, because _captureCts is not yet set and the button would otherwise stay
  /// clickable.
  /// </summary>
  private bool _exportingModelsForCapture;
  private readonly Label _versionLabel;
  private readonly StackLayout _listContainer;
  private readonly Panel _renderQueueCountChipPanel;
  private readonly Label _renderQueueCountChipLabel;
  private readonly Control _selectAllControl;
  private readonly Label _selectAllLabel;
  /// <summary>
  /// Per-row render state (idle, rendering, rendered) that BuildRowStatusChip reads; it is cleared
  /// at the start and at the end of each export.
  /// </summary>
  private readonly ShaleCaptureRowRenderTracker _rowRenderTracker;
  /// <summary>
  /// Rig that the grid steppers and the grid color swatch edit. It is set when a grid is created,
  /// and Rebuild clears it once that rig is no longer in the session.
  /// </summary>
  private Guid? _activeGridRigId;
  /// <summary>
  /// Set while code writes stepper values, so OnGridSettingsChanged ignores those programmatic
  /// changes.
  /// </summary>
  private bool _suppressGridSettingsChanged;
  /// <summary>
  /// Spline counterpart of _activeGridRigId, edited by the node count stepper and the spline
  /// swatch.
  /// </summary>
  private Guid? _activeSplineRigId;
  private bool _suppressSplineSettingsChanged;
  /// <summary>
  /// Debounce timer for viewport edits. Each replace event restarts it, so pending work runs only
  /// after a quiet period with no further replace events.
  /// </summary>
  private readonly UITimer _liveEditTimer;

  /// <summary>
  /// Captured by <see cref="OnRhinoObjectReplaced"/> when a grid's anchor was just
  /// edited in the viewport. Drained by <see cref="OnLiveEditTimerElapsed"/> once
  /// edits pause, so the camera group follows the anchor without rebuilding for
  /// every intermediate replace event of a continuous drag.
  /// </summary>
  private RhinoDoc? _pendingAnchorRebuildDoc;
  private ShaleCaptureGridRig? _pendingAnchorRebuildRig;

  /// <summary>
  /// Spline counterpart of <see cref="_pendingAnchorRebuildDoc"/>/<see cref="_pendingAnchorRebuildRig"/>,
  /// captured by <see cref="OnRhinoObjectReplaced"/> when the rig's curve is replaced and
  /// drained on the same debounce.
  /// </summary>
  private RhinoDoc? _pendingSplineRebuildDoc;
  private ShaleCaptureSplineRig? _pendingSplineRebuildRig;

  /// <summary>
  /// Guards the spline curve's OWN replace event in <see cref="OnRhinoObjectReplaced"/>:
  /// <see cref="SyncSplineCurveToNodes"/> replaces the curve with one through the node
  /// positions, and without this guard that replace would schedule another rebuild.
  /// </summary>
  private bool _suppressSplineCurveReplaceReaction;

  /// <summary>
  /// Marker ids whose point objects were just replaced (moved) in the viewport; once
  /// edits pause their session positions are synced from the document, and any
  /// affected spline rig's curve is refitted through its nodes.
  /// </summary>
  private readonly HashSet<Guid> _pendingMarkerPositionSyncIds;

  /// <summary>
  /// Display conduit that draws rig wireframes. It is enabled at the end of the constructor, so a
  /// style change only needs a view redraw to show.
  /// </summary>
  private readonly ShaleCaptureRigWireframeConduit _rigWireframeConduit;
  private readonly NumericStepper _wireframeThicknessStepper;
  private readonly NumericStepper _wireframeMarkerSizeStepper;

  /// <summary>
  /// Resume state loaded for the active asset when resuming is valid. Null hides the recovery panel
  /// and makes the resume and discard handlers return early.
  /// </summary>
  private ShaleCaptureResumeState? _pendingResumeState;

  /// <summary>
  /// Builds every control before subscribing to session and document events, then loads markers
  /// from the document, checks for a resumable upload and runs Rebuild, so the first paint reflects
  /// the current state.
  /// </summary>
  public ShaleCaptureView()
  {
    // The project backend and the version uploader share the same upload transport from
    // ShaleHttpClient.
    _backend = new ShaleHttpProjectBackend(ShaleHttpClient.UploadTransport);
    _versionUpload = ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport);
    _resumeStore = new ShaleCaptureResumeStore();
    _rowRenderTracker = new ShaleCaptureRowRenderTracker();
    _pendingMarkerPositionSyncIds = new HashSet<Guid>();
    _rigWireframeConduit = new ShaleCaptureRigWireframeConduit();

    BackgroundColor = ShaleStyle.Colors.Background;

    _titleLabel = ShaleStyle.Cards.MakeContextTitle();

    _recoveryLabel = new Label
    {
      TextColor = ShaleStyle.Colors.V2.TextMuted,
      Font = ShaleStyle.Fonts.Regular(11),
      Wrap = WrapMode.Word
    };

    _resumeUploadButton = new Button { Text = "Resume Upload" };
    _resumeUploadButton.Click += OnResumeUploadClicked;
    ShaleStyle.Buttons.ApplyPrimaryButtonV2Style(_resumeUploadButton);

    _discardResumeButton = new Button { Text = "Discard" };
    _discardResumeButton.Click += OnDiscardResumeClicked;
    ShaleStyle.Buttons.ApplyNeutralButtonV2Style(_discardResumeButton);

    // Hidden by default; RefreshRecoveryPanel shows it only when a resumable upload exists for the
    // active asset.
    _recoveryPanel = new Panel
    {
      Visible = false,
      Content = new TableLayout
      {
        Spacing = new Size(0, 0),
        Rows =
        {
          new TableRow(ShaleStyle.Cards.MakeV2SectionHeader("RECOVERY")),
          new TableRow(new TableCell(ShaleStyle.Cards.WrapPadded(ShaleStyle.Cards.MakeHairlineCard(new TableLayout
          {
            Spacing = new Size(0, 8),
            Rows =
            {
              new TableRow(new TableCell(_recoveryLabel)),
              new TableRow(new TableCell(new TableLayout(new TableRow(new TableCell(_resumeUploadButton, true), new TableCell(_discardResumeButton))){ Spacing = new Size(8, 0) }))
            }
          }, new Padding(10, 8)), new Padding(12, 8))))
        }
      }
    };

    // Items are the enum values themselves and the text binding strips the Res prefix, so Res4K
    // shows as 4K. SelectedResolution falls back to Res4K when the selected value is not a
    // resolution.
    _resolutionDropDown = new DropDown
    {
      ItemTextBinding = Binding.Delegate<ShaleCaptureResolution, string>(r => r.ToString().Replace("Res", string.Empty)),
      DataStore = new object[] { ShaleCaptureResolution.Res2K, ShaleCaptureResolution.Res4K, ShaleCaptureResolution.Res8K },
      SelectedValue = ShaleCaptureResolution.Res4K
    };

    // Format names display in upper case, so Ktx2 shows as KTX2. KTX2 is preselected, and
    // SelectedExportFormat falls back to it in the same way.
    _exportFormatDropDown = new DropDown
    {
      ItemTextBinding = Binding.Delegate<ShaleCaptureExportFormat, string>(f => f.ToString().ToUpperInvariant()),
      DataStore = new object[] { ShaleCaptureExportFormat.Jpg, ShaleCaptureExportFormat.Exr, ShaleCaptureExportFormat.Ktx2 },
      SelectedValue = ShaleCaptureExportFormat.Ktx2
    };

    // The array order sets the tile order in the create row. Each tuple also keeps the labels, the
    // icon view and both icons, so Rebuild can dim a tile without rebuilding it.
    _createTiles = new[]
    {
      BuildCreateTile("shale-grid-capture.png", "Add Grid", "Array across bounds", OnCreateGridClicked),
      BuildCreateTile("shale-spline-capture.png", "Add Spline", "Along a drawn path", OnCreateSplineClicked),
      BuildCreateTile("shale-camera-viewport.png", "Camera at Viewport", "Match current view", OnCreateAtViewportClicked),
      BuildCreateTile("shale-camera-selection.png", "Camera at Selection", "Frame selected object", OnCreateAtSelectionClicked)
    };

    // Grid counts are limited to 1 to 8 per axis, so a grid rig has at most 8 × 8 × 8 = 512 nodes.
    // The defaults 3, 3, 1 match the counts CreateGridAt gives a new rig.
    _gridCountXStepper = new NumericStepper { MinValue = 1, MaxValue = 8, DecimalPlaces = 0, Width = 55, Value = 3 };
    _gridCountYStepper = new NumericStepper { MinValue = 1, MaxValue = 8, DecimalPlaces = 0, Width = 55, Value = 3 };
    _gridCountZStepper = new NumericStepper { MinValue = 1, MaxValue = 8, DecimalPlaces = 0, Width = 55, Value = 1 };
    // Spacing has a minimum of 0.01 and no explicit maximum. Every change to any grid stepper
    // rebuilds the active grid through OnGridSettingsChanged.
    _gridSpacingStepper = new NumericStepper { MinValue = 0.01, DecimalPlaces = 2, Increment = 0.1, Width = 70, Value = 2.0 };
    _gridCountXStepper.ValueChanged += OnGridSettingsChanged;
    _gridCountYStepper.ValueChanged += OnGridSettingsChanged;
    _gridCountZStepper.ValueChanged += OnGridSettingsChanged;
    _gridSpacingStepper.ValueChanged += OnGridSettingsChanged;
    // Eto's UITimer interval is in seconds, so 0.08 gives an 80 ms quiet period before pending
    // viewport edits are applied.
    _liveEditTimer = new UITimer { Interval = 0.08 };
    _liveEditTimer.Elapsed += OnLiveEditTimerElapsed;
    // The swatch starts at the default wireframe color and is refreshed from the active rig's
    // LineColor by UpdateGridDrawColorSwatch; a click opens a color dialog.
    _gridDrawColorSwatch = new Panel { BackgroundColor = SystemColorToEtoColor(ShaleCaptureRigWireframeStyle.DefaultLineColor), Height = 20, ToolTip = "Grid wireframe color" };
    _gridDrawColorSwatch.MouseUp += OnGridDrawColorClicked;

    _gridSettingsPanel = new Panel
    {
      BackgroundColor = ShaleStyle.Colors.Card,
      Content = new TableLayout
      {
        Padding = new Padding(10, 8),
        Spacing = new Size(0, 2),
        Rows =
        {
          new TableRow(new TableCell(ShaleStyle.Layouts.MakeFlowGrid(this, GridSettingsInset,
            new Control[]
            {
              ShaleStyle.Layouts.MakeLabelledControl("X", _gridCountXStepper),
              ShaleStyle.Layouts.MakeLabelledControl("Y", _gridCountYStepper),
              ShaleStyle.Layouts.MakeLabelledControl("Z", _gridCountZStepper),
              ShaleStyle.Layouts.MakeLabelledControl("Spacing", _gridSpacingStepper)
            },
            CreateTileMinWidth, 8, new[] { 4, 2, 1 }))),
          new TableRow(new TableCell(new TableLayout(new TableRow(
            new TableCell(ShaleStyle.Labels.Muted("Draw Color")),
            new TableCell(_gridDrawColorSwatch, true)))
          { Spacing = new Size(8, 0) }))
        }
      }
    };

    // Node count ranges from 2 to 64; the default 5 matches the node count CreateSplineAt gives a
    // new spline rig.
    _splineNodeCountStepper = new NumericStepper { MinValue = 2, MaxValue = 64, DecimalPlaces = 0, Width = 55, Value = 5 };
    _splineNodeCountStepper.ValueChanged += OnSplineSettingsChanged;
    _splineDrawColorSwatch = new Panel { BackgroundColor = SystemColorToEtoColor(ShaleCaptureRigWireframeStyle.DefaultLineColor), Height = 20, ToolTip = "Spline wireframe color" };
    _splineDrawColorSwatch.MouseUp += OnSplineDrawColorClicked;

    _splineSettingsPanel = new Panel
    {
      BackgroundColor = ShaleStyle.Colors.Card,
      Content = new TableLayout
      {
        Padding = new Padding(10, 8),
        Spacing = new Size(0, 2),
        Rows =
        {
          new TableRow(new TableCell(new TableLayout(new TableRow(
            new TableCell(ShaleStyle.Labels.Muted("Nodes")),
            new TableCell(_splineNodeCountStepper)))
          { Spacing = new Size(8, 0) })),
          new TableRow(new TableCell(new TableLayout(new TableRow(
            new TableCell(ShaleStyle.Labels.Muted("Draw Color")),
            new TableCell(_splineDrawColorSwatch, true)))
          { Spacing = new Size(8, 0) }))
        }
      }
    };

    // The chip stays hidden until Rebuild finds at least one selected marker.
    _renderQueueCountChipPanel = ShaleStyle.Cards.MakeCountChip(out _renderQueueCountChipLabel);
    _renderQueueCountChipPanel.Visible = false;

    _selectAllLabel = new Label
    {
      TextColor = ShaleStyle.Colors.TextMuted,
      Font = ShaleStyle.Fonts.Regular(10)
    };
    // The Select all / Clear all text sits in a hover-styled panel that is handed to the render
    // queue header; Rebuild sets the label text.
    var selectAllPanel = new Panel
    {
      Content = _selectAllLabel
    };
    ShaleStyle.Buttons.ApplyGalleryCellHoverStyle(selectAllPanel);
    selectAllPanel.MouseUp += OnSelectAllClicked;
    _selectAllControl = selectAllPanel;

    // Starts disabled; UpdateCaptureButtonState sets its text, enabled state and colors on the
    // first Rebuild.
    _captureButton = new Button { Enabled = false };
    ShaleStyle.Buttons.FitToText(_captureButton);
    // One button serves both actions: while a run holds a token source the click cancels it,
    // otherwise the click starts an export.
    _captureButton.Click += (sender, e) =>
    {
      if (_captureCts != null)
      {
        OnCancelClicked(sender, e);
      }
      else
      {
        OnCaptureClicked(sender, e);
      }
    };
    // Hover colors follow the same state. Cancel mode uses the neutral palette and capture mode
    // the primary one, matching what UpdateCaptureButtonState sets.
    _captureButton.MouseEnter += (sender, e) => _captureButton.BackgroundColor = _captureCts != null ? ShaleStyle.Colors.V2.InputOutline : ShaleStyle.Colors.V2.AccentOrange;
    _captureButton.MouseLeave += (sender, e) => _captureButton.BackgroundColor = _captureCts != null ? ShaleStyle.Colors.V2.NeutralBtnBg : ShaleStyle.Colors.V2.PrimaryBtnBg;

    _versionLabel = new Label
    {
      TextColor = ShaleStyle.Colors.V2.TextMuted,
      Font = ShaleStyle.Fonts.Regular(10)
    };

    // Centered, word-wrapped hint shown in place of rows when the render queue is empty.
    _emptyLabel = new Label
    {
      TextColor = ShaleStyle.Colors.TextMuted,
      TextAlignment = TextAlignment.Center,
      Font = ShaleStyle.Fonts.Regular(11),
      Wrap = WrapMode.Word
    };

    // Rows stack vertically and stretch to the full width; RebuildList clears and refills this
    // container.
    _listContainer = new StackLayout
    {
      Orientation = Orientation.Vertical,
      HorizontalContentAlignment = HorizontalAlignment.Stretch,
      Spacing = 8
    };

    // The style steppers start from the shared session style, so a reopened panel shows the
    // thickness and marker size already in use.
    var initialStyle = ShaleCaptureRigWireframeStyleSession.Instance.Style;
    _wireframeThicknessStepper = new NumericStepper
    {
      MinValue = 1,
      MaxValue = 10,
      DecimalPlaces = 0,
      Width = 55,
      Value = initialStyle.LineThicknessPixels
    };
    _wireframeMarkerSizeStepper = new NumericStepper
    {
      MinValue = 1,
      MaxValue = 30,
      DecimalPlaces = 0,
      Width = 55,
      Value = initialStyle.MarkerRadiusPixels
    };
    _wireframeThicknessStepper.ValueChanged += OnRigWireframeStyleChanged;
    _wireframeMarkerSizeStepper.ValueChanged += OnRigWireframeStyleChanged;

    // The grid and spline settings sections stay hidden until Rebuild finds an active rig of that
    // kind.
    _gridSettingsSection = new Panel
    {
      Visible = false,
      Content = new TableLayout
      {
        Spacing = new Size(0, 4),
        Rows =
        {
          new TableRow(new TableCell(BuildSubHeader("Grid"))),
          new TableRow(new TableCell(_gridSettingsPanel))
        }
      }
    };

    _splineSettingsSection = new Panel
    {
      Visible = false,
      Content = new TableLayout
      {
        Spacing = new Size(0, 4),
        Rows =
        {
          new TableRow(new TableCell(BuildSubHeader("Spline"))),
          new TableRow(new TableCell(_splineSettingsPanel))
        }
      }
    };

    // Each ShaleCollapsibleSection receives its body control and exposes a Header. The scroll
    // layout below places each header and its body as separate rows.
    var markerDisplaySectionContent = PadSectionBody(ShaleStyle.Cards.MakeHairlineCard(new TableLayout
    {
      Spacing = new Size(0, 10),
      Rows =
      {
        new TableRow(new TableCell(BuildRigWireframeStyleRow())),
        new TableRow(new TableCell(_gridSettingsSection)),
        new TableRow(new TableCell(_splineSettingsSection))
      }
    }, new Padding(16, 10)));
    _markerDisplaySection = new ShaleCollapsibleSection("MARKER DISPLAY", markerDisplaySectionContent, false);

    var renderSettingsContent = PadSectionBody(ShaleStyle.Cards.MakeHairlineCard(new TableLayout
    {
      Spacing = new Size(0, 8),
      Rows =
      {
        new TableRow(new TableCell(BuildResolutionRow())),
        new TableRow(new TableCell(BuildExportFormatRow()))
      }
    }, new Padding(16, 10)));
    _renderSettingsSection = new ShaleCollapsibleSection("RENDER SETTINGS", renderSettingsContent, false);
    // Changing either dropdown refreshes the render settings summary text right away.
    _resolutionDropDown.SelectedIndexChanged += (sender, e) => UpdateRenderSettingsSummary();
    _exportFormatDropDown.SelectedIndexChanged += (sender, e) => UpdateRenderSettingsSummary();

    var listScroll = new ShaleVerticalScrollable
    {
      Content = _listContainer,
      Height = CameraListVisibleHeight
    };

    var createTilesContent = PadSectionBody(BuildCreateTilesRow());
    var createHeader = new ShaleCollapsibleSection("CREATE", createTilesContent, true);

    var queueContent = new TableLayout
    {
      Rows =
      {
        new TableRow(new TableCell(PadSectionBody(_emptyLabel))),
        new TableRow(new TableCell(new TableLayout
        {
          Padding = new Padding(12, 8, 12, 0),
          Rows =
          {
            new TableRow(new TableCell(listScroll))
          }
        }))
      }
    };
    // The count chip and the select-all control are passed to the render queue section as extra
    // header controls.
    var renderQueueHeader = new ShaleCollapsibleSection("RENDER QUEUE", queueContent, true,
      _renderQueueCountChipPanel,
      _selectAllControl);

    // Everything except the footer sits in this scrollable column.
    var scrollContent = new ShaleVerticalScrollable();
    scrollContent.Content = new TableLayout
    {
      Padding = new Padding(0),
      Spacing = new Size(0, 0),
      Rows =
      {
        new TableRow(new TableCell(ShaleStyle.Cards.MakeContextBar(_titleLabel))),
        new TableRow(new TableCell(_recoveryPanel)),
        new TableRow(new TableCell(createHeader.Header)),
        new TableRow(new TableCell(createTilesContent)),
        new TableRow(new TableCell(renderQueueHeader.Header)),
        new TableRow(new TableCell(queueContent)),
        new TableRow(new TableCell(_markerDisplaySection.Header)),
        new TableRow(new TableCell(markerDisplaySectionContent)),
        new TableRow(new TableCell(_renderSettingsSection.Header)),
        new TableRow(new TableCell(renderSettingsContent)),
        new TableRow(new TableCell(new Panel { Height = 16 }))
      }
    };

    // Only the scroll row scales in height, so the footer with the version label and capture
    // button keeps its natural height at the bottom.
    Content = new TableLayout
    {
      Padding = new Padding(0),
      Spacing = new Size(0, 0),
      Rows =
      {
        new TableRow(new TableCell(scrollContent)) { ScaleHeight = true },
        new TableRow(new TableCell(ShaleStyle.Cards.MakeFooterBar(_versionLabel, _captureButton)))
      }
    };

    // Subscriptions come after the controls exist because each handler touches them.
    // RhinoDoc.ReplaceRhinoObject is a static event, which is why OnRhinoObjectReplaced works on
    // the active document.
    ShaleCaptureSession.Instance.SessionChanged += OnMarkersChanged;
    ShaleProjectSession.Instance.AssetsChanged += OnActiveAssetChanged;
    RhinoDoc.ReplaceRhinoObject += OnRhinoObjectReplaced;
    _rigWireframeConduit.Enabled = true;
    // RefreshFromDocument repopulates the session from tagged points, RefreshRecoveryPanel loads
    // any resume state, and Rebuild then draws everything from those.
    RefreshFromDocument();
    RefreshRecoveryPanel();
    Rebuild();
  }

  private static Control PadSectionBody(Control content) =>
    ShaleStyle.Cards.WrapPadded(content, new Padding(12, 8));

  private void UpdateMarkerDisplaySummary()
  {
    _markerDisplaySection.Summary.Text = $"LINE {(int) _wireframeThicknessStepper.Value} · MARKER {(int) _wireframeMarkerSizeStepper.Value}";
  }

  /// <summary>
  /// Produces summary text such as 4K · KTX2, using the same text conversions as the dropdown
  /// items.
  /// </summary>
  private void UpdateRenderSettingsSummary()
  {
    _renderSettingsSection.Summary.Text = $"{SelectedResolution.ToString().Replace("Res", string.Empty)} · {SelectedExportFormat.ToString().ToUpperInvariant()}";
  }

  private Control BuildResolutionRow() =>
    new TableLayout(
      new TableRow(
        new TableCell(ShaleStyle.Labels.Muted("Resolution")),
        new TableCell(_resolutionDropDown, true)))
    {
      Spacing = new Size(8, 0)
    };

  private Control BuildRigWireframeStyleRow() =>
    ShaleStyle.Layouts.MakeFlowGrid(this, MarkerDisplayInset,
      new Control[]
      {
        ShaleStyle.Layouts.MakeLabelledControl("Line thickness", _wireframeThicknessStepper),
        ShaleStyle.Layouts.MakeLabelledControl("Marker size", _wireframeMarkerSizeStepper)
      },
      150, 12, new[] { 2, 1 });

  /// <summary>
  /// Builds a new style from both steppers whenever either changes, passes null as the middle
  /// argument, and redraws the active document's views so the conduit shows the change.
  /// </summary>
  private void OnRigWireframeStyleChanged(object? sender, EventArgs e)
  {
    ShaleCaptureRigWireframeStyleSession.Instance.SetStyle(new ShaleCaptureRigWireframeStyle(
      (int) _wireframeThicknessStepper.Value,
      null,
      (float) _wireframeMarkerSizeStepper.Value));
    UpdateMarkerDisplaySummary();
    RhinoDoc.ActiveDoc?.Views?.Redraw();
  }

  /// <summary>
  /// Edits the line color of the rig selected in the grid settings; nothing changes when no grid
  /// rig is active or the dialog is not confirmed.
  /// </summary>
  private void OnGridDrawColorClicked(object? sender, MouseEventArgs e)
  {
    var rig = _activeGridRigId is { } selectedGridRigId
      ? ShaleCaptureSession.Instance.CachedGridRigs.FirstOrDefault(r => r.Id == selectedGridRigId)
      : null;
    if (rig == null)
    {
      return;
    }

    var dialog = new ColorDialog { Color = SystemColorToEtoColor(rig.LineColor) };
    if (dialog.ShowDialog(this) != DialogResult.Ok)
    {
      return;
    }

    // The chosen color is written straight onto the cached rig object, then the swatch and the
    // views are refreshed so the wireframe shows it.
    rig.LineColor = EtoColorToSystemColor(dialog.Color);
    UpdateGridDrawColorSwatch();
    RhinoDoc.ActiveDoc?.Views?.Redraw();
  }

  private void OnSplineDrawColorClicked(object? sender, MouseEventArgs e)
  {
    // Same flow as the grid color handler, applied to the active spline rig.
    var rig = _activeSplineRigId is { } selectedSplineRigId
      ? ShaleCaptureSession.Instance.CachedSplineRigs.FirstOrDefault(r => r.Id == selectedSplineRigId)
      : null;
    if (rig == null)
    {
      return;
    }

    var dialog = new ColorDialog { Color = SystemColorToEtoColor(rig.LineColor) };
    if (dialog.ShowDialog(this) != DialogResult.Ok)
    {
      return;
    }

    rig.LineColor = EtoColorToSystemColor(dialog.Color);
    UpdateSplineDrawColorSwatch();
    RhinoDoc.ActiveDoc?.Views?.Redraw();
  }

  /// <summary>
  /// Shows the active grid rig's line color, or the default wireframe color when no grid rig is
  /// active or the rig is gone.
  /// </summary>
  private void UpdateGridDrawColorSwatch()
  {
    var rig = _activeGridRigId is { } selectedGridRigId
      ? ShaleCaptureSession.Instance.CachedGridRigs.FirstOrDefault(r => r.Id == selectedGridRigId)
      : null;
    _gridDrawColorSwatch.BackgroundColor = SystemColorToEtoColor(rig?.LineColor ?? ShaleCaptureRigWireframeStyle.DefaultLineColor);
  }

  private void UpdateSplineDrawColorSwatch()
  {
    var rig = _activeSplineRigId is { } selectedSplineRigId
      ? ShaleCaptureSession.Instance.CachedSplineRigs.FirstOrDefault(r => r.Id == selectedSplineRigId)
      : null;
    _splineDrawColorSwatch.BackgroundColor = SystemColorToEtoColor(rig?.LineColor ?? ShaleCaptureRigWireframeStyle.DefaultLineColor);
  }

  /// <summary>
  /// Eto's FromArgb takes red, green, blue, alpha in that order, while System.Drawing's takes alpha
  /// first; these two helpers reorder the byte components so a color survives the round trip.
  /// </summary>
  private static Color SystemColorToEtoColor(SystemColor color) =>
    Color.FromArgb(color.R, color.G, color.B, color.A);

  private static SystemColor EtoColorToSystemColor(Color color) =>
    SystemColor.FromArgb(color.Ab, color.Rb, color.Gb, color.Bb);

  /// <summary>
  /// Centered label between two hairline dividers that share the remaining width.
  /// </summary>
  private static Control BuildSubHeader(string label) =>
    new TableLayout(
      new TableRow(
        new TableCell(ShaleStyle.Cards.MakeHairlineDivider(), true),
        new TableCell(new Label
        {
          Text = label,
          TextColor = ShaleStyle.Colors.V2.TextMutedDim,
          Font = ShaleStyle.Fonts.Bold(9),
          VerticalAlignment = VerticalAlignment.Center
        }, false),
        new TableCell(ShaleStyle.Cards.MakeHairlineDivider(), true)))
    {
      Spacing = new Size(10, 0)
    };

  /// <summary>
  /// Loads the icon and its dimmed variant once and returns both with the tile, so Rebuild can swap
  /// them without reloading.
  /// </summary>
  private (Control, Label, Label, ImageView, Icon, Icon) BuildCreateTile(string iconFile, string title, string description, EventHandler onClick)
  {
    var icon = ShaleStyle.Images.GetIcon(iconFile, CreateTileIconSize, false);
    var dimmedIcon = ShaleStyle.Images.GetIcon(iconFile, CreateTileIconSize, true);
    var iconView = new ImageView { Image = icon, Size = new Size(CreateTileIconSize, CreateTileIconSize) };

    var titleLabel = new Label
    {
      Text = title,
      TextColor = ShaleStyle.Colors.V2.TextPrimary,
      Font = ShaleStyle.Fonts.Bold(11),
      Wrap = WrapMode.Word
    };

    var descriptionLabel = new Label
    {
      Text = description,
      TextColor = ShaleStyle.Colors.V2.TextMutedDim,
      Font = ShaleStyle.Fonts.Regular(9),
      Wrap = WrapMode.Word
    };

    var tileLayout = new TableLayout
    {
      Spacing = new Size(0, 4),
      Rows =
      {
        new TableRow(new TableCell(new StackLayout(iconView) { Orientation = Orientation.Horizontal })),
        new TableRow(new TableCell(titleLabel)),
        new TableRow(new TableCell(descriptionLabel))
      }
    };

    var card = ShaleStyle.Cards.MakeHairlineCard(tileLayout, new Padding(12, 12));
    // Clicks are also gated on _hasActiveAssetForCreate besides the Enabled flag Rebuild sets, so
    // a tile runs its action only while an asset is selected.
    card.MouseUp += (sender, e) =>
    {
      if (_hasActiveAssetForCreate)
      {
        onClick(sender, e);
      }
    };

    return (card, titleLabel, descriptionLabel, iconView, icon, dimmedIcon);
  }

  /// <summary>
  /// Only the card control of each tile goes into the flow grid; the other tuple parts stay for
  /// Rebuild.
  /// </summary>
  private Control BuildCreateTilesRow() =>
    ShaleStyle.Layouts.MakeFlowGrid(this, SectionBodyInset,
      _createTiles.Select(tile => tile.Item1).ToArray(),
      CreateTileMinWidth, 12, new[] { 4, 2, 1 });

  private Control BuildExportFormatRow() =>
    new TableLayout(
      new TableRow(
        new TableCell(ShaleStyle.Labels.Muted("Tile Format")),
        new TableCell(_exportFormatDropDown, true)))
    {
      Spacing = new Size(8, 0)
    };

  /// <summary>
  /// The pattern match keeps the property typed; a null or unexpected selection yields Res4K.
  /// </summary>
  private ShaleCaptureResolution SelectedResolution =>
    _resolutionDropDown.SelectedValue is ShaleCaptureResolution r ? r : ShaleCaptureResolution.Res4K;

  private ShaleCaptureExportFormat SelectedExportFormat =>
    _exportFormatDropDown.SelectedValue is ShaleCaptureExportFormat f ? f : ShaleCaptureExportFormat.Ktx2;

  /// <summary>
  /// Recomputes all view state from the session and the active asset. Stale rig ids are pruned
  /// first so the settings sections and swatches below never refer to a removed rig, then tiles,
  /// labels, button, chip and summaries are updated, and the list rows are rebuilt last.
  /// </summary>
  private void Rebuild()
  {
    // Drop a selected rig id whose rig no longer exists in the session.
    if (_activeGridRigId is { } selectedGridRigId
        && !ShaleCaptureSession.Instance.CachedGridRigs.Any(r => r.Id == selectedGridRigId))
    {
      _activeGridRigId = null;
    }
    if (_activeSplineRigId is { } selectedSplineRigId
        && !ShaleCaptureSession.Instance.CachedSplineRigs.Any(r => r.Id == selectedSplineRigId))
    {
      _activeSplineRigId = null;
    }

    var activeAsset = ShaleProjectSession.Instance.ActiveAsset;
    // With an asset named Courtyard active, the title reads Capture · Courtyard.
    _titleLabel.Text = activeAsset != null ? $"Capture · {activeAsset.Name}" : "Capture";

    var hasAsset = activeAsset != null;
    _hasActiveAssetForCreate = hasAsset;
    // Tiles are restyled in place: while no asset is active they are disabled and show a dimmed
    // title color and the dimmed icon.
    foreach (var (tileControl, tileTitle, tileDesc, tileIcon, icon, dimmedIcon) in _createTiles)
    {
      tileControl.Enabled = hasAsset;

      tileTitle.TextColor = hasAsset ? ShaleStyle.Colors.V2.TextPrimary : ShaleStyle.Colors.V2.TextMutedDim;
      tileIcon.Image = hasAsset ? icon : dimmedIcon;
    }
    _resolutionDropDown.Enabled = hasAsset;
    _exportFormatDropDown.Enabled = hasAsset;

    var markers = ShaleCaptureSession.Instance.CachedMarkers;
    // The empty hint shows only when there are no markers, and its text depends on whether an
    // asset is active.
    _emptyLabel.Visible = markers.Count == 0;
    _emptyLabel.Text = hasAsset
      ? "No capture markers yet. Click \"Create at Viewport\" or \"Create at Selection\" to add one."
      : "Select an environment asset in the Project tab first.";

    var selectedCount = markers.Count(m => m.Selected);
    UpdateCaptureButtonState();
    _versionLabel.Text = BuildVersionLabelText(activeAsset);

    _renderQueueCountChipPanel.Visible = selectedCount > 0;
    _renderQueueCountChipLabel.Text = $"{selectedCount} selected";
    // The header toggle reads Clear all when every row is selected and Select all otherwise,
    // matching what OnSelectAllClicked does on the next click.
    _selectAllLabel.Text = ShaleCaptureRenderQueueRows.AllRowsSelected(markers)
      ? "Clear all"
      : "Select all";

    // Settings sections follow the rig ids pruned at the top of this method.
    _gridSettingsSection.Visible = _activeGridRigId.HasValue;
    _splineSettingsSection.Visible = _activeSplineRigId.HasValue;
    UpdateGridDrawColorSwatch();
    UpdateSplineDrawColorSwatch();
    UpdateMarkerDisplaySummary();
    UpdateRenderSettingsSummary();

    RebuildList();
  }

  /// <summary>
  /// Single source of truth for the export button's label (version number, camera
  /// count, and the mid-run "Cancel render" state) and its enabled state - called
  /// from both Rebuild() (full queue refresh) and OnCaptureClicked/OnCancelClicked
  /// (which only change _captureCts/_exportingModelsForCapture, not the queue
  /// itself, so they can't rely on Rebuild() to pick up the new state).
  /// </summary>
  private void UpdateCaptureButtonState()
  {
    // Cancel mode applies to both an export and a resume run, since both set _captureCts.
    if (_captureCts != null)
    {
      _captureButton.Text = "Cancel render";
      _captureButton.Enabled = true;
      _captureButton.BackgroundColor = ShaleStyle.Colors.V2.NeutralBtnBg;
      _captureButton.TextColor = ShaleStyle.Colors.V2.TextSecondary;
      return;
    }

    var activeAsset = ShaleProjectSession.Instance.ActiveAsset;
    var selectedCount = ShaleCaptureSession.Instance.CachedMarkers.Count(m => m.Selected);
    _captureButton.Text = BuildExportButtonText(activeAsset, selectedCount);
    // Enabled only with an active asset, at least one selected marker and no model export step in
    // progress.
    _captureButton.Enabled = activeAsset != null && selectedCount > 0 && !_exportingModelsForCapture;
    _captureButton.BackgroundColor = ShaleStyle.Colors.V2.PrimaryBtnBg;
    _captureButton.TextColor = Colors.White;
  }

  private static string BuildExportButtonText(ShaleAsset? activeAsset, int selectedCount)
  {
    // Shows the version the export will create: with LatestVersion 3 and five selected markers the
    // text is Export Version: 4 (5 cameras). With zero or one selected marker the camera count is
    // left out.
    if (activeAsset == null)
    {
      return selectedCount <= 1 ? "Export" : $"Export ({selectedCount} cameras)";
    }

    var versionNumber = activeAsset.LatestVersion + 1;
    return selectedCount <= 1
      ? $"Export Version: {versionNumber}"
      : $"Export Version: {versionNumber} ({selectedCount} cameras)";
  }

  /// <summary>The footer's version text, taken from the active asset's latest version number.</summary>
  private static string BuildVersionLabelText(ShaleAsset? activeAsset)
  {
    // Version 0 means never exported: LatestVersion 0 gives Not exported, and 2 gives Version: 2.
    if (activeAsset == null)
    {
      return "No asset linked";
    }

    return activeAsset.LatestVersion == 0 ? "Not exported" : $"Version: {activeAsset.LatestVersion}";
  }

  /// <summary>
  /// Recreates every row from the session cache: loose markers first in cache order, then one row
  /// per group in the order each group's first member appears.
  /// </summary>
  private void RebuildList()
  {
    _listContainer.Items.Clear();

    var markers = ShaleCaptureSession.Instance.CachedMarkers;

    foreach (var marker in markers.Where(m => m.GroupId == null))
    {
      _listContainer.Items.Add(BuildMarkerRow(marker));
    }

    foreach (var grouped in markers.Where(m => m.GroupId != null).GroupBy(m => m.GroupId!.Value))
    {
      var groupMarkers = grouped.ToList();
      // The first member's GroupType picks the row type for the whole group; a group whose type is
      // neither Grid nor Spline gets no row.
      switch (groupMarkers[0].GroupType)
      {
        case ShaleCaptureGroupType.Grid:
          _listContainer.Items.Add(BuildGridGroupRow(groupMarkers));
          break;
        case ShaleCaptureGroupType.Spline:
          _listContainer.Items.Add(BuildSplineGroupRow(groupMarkers));
          break;
      }
    }
  }

  private Control BuildMarkerRow(ShaleCaptureMarker marker)
  {
    // Each checkbox writes its new state straight to the session for this one marker.
    var checkbox = new CheckBox { Checked = marker.Selected };
    checkbox.CheckedChanged += (sender, e) =>
      ShaleCaptureSession.Instance.SetSelected(marker.Id, checkbox.Checked == true);

    var titleLabel = new Label
    {
      Text = marker.Name,
      TextColor = ShaleStyle.Colors.V2.ItemName,
      Font = ShaleStyle.Fonts.Bold(11)
    };

    var previewButton = CreatePreviewButton(marker.Position, "Snap viewport to this camera");

    // The ✕ button removes the marker's point from the document and the marker from the session.
    var removeButton = new Button { Text = "✕", Width = CreateTileIconSize };
    removeButton.Click += (sender, e) => RemoveMarker(marker);

    return BuildRenderQueueRow(marker.Id, checkbox, titleLabel, previewButton, removeButton);
  }

  /// <summary>
  /// Single source of truth for what every render queue row looks like - a loose
  /// camera marker and a grid/spline group alike (titleContent is the only thing
  /// that differs between the two: a plain name label vs a name + node count pair).
  /// </summary>
  private Control BuildRenderQueueRow(Guid rowId, CheckBox checkbox, Control titleContent, Button previewButton, Button removeButton)
  {
    // Reads the row's render state and whether it is rendering; a rendering row gets an orange
    // strip beneath it.
    var statusChip = BuildRowStatusChip(rowId, out var isRendering);

    var rowContent = new TableLayout(
      new TableRow(
        new TableCell(checkbox),
        new TableCell(titleContent, true),
        statusChip,
        new TableCell(previewButton),
        new TableCell(removeButton)))
    {
      Spacing = new Size(8, 0)
    };

    // A rendering row wraps its content in a two-row layout with a 3 px orange bar underneath;
    // other rows keep the plain layout.
    Control content = rowContent;
    if (isRendering)
    {
      content = new TableLayout
      {
        Spacing = new Size(0, 4),
        Rows =
        {
          new TableRow(new TableCell(rowContent)),
          new TableRow(new TableCell(new Panel { BackgroundColor = ShaleStyle.Colors.V2.AccentOrange, Height = 3 }))
        }
      };
    }

    return ShaleStyle.Cards.MakeHairlineCard(content, new Padding(10, 8));
  }

  /// <summary>
  /// Builds a small non-interactive status chip for a render queue row and reports
  /// whether it's currently the "Rendering" variant. <see cref="ShaleCaptureRowRenderState.Idle"/>
  /// returns an empty Panel so the row's status cell still exists while taking up
  /// no visible space.
  /// </summary>
  private Control BuildRowStatusChip(Guid rowId, out bool isRendering)
  {
    // Any state other than Idle and Rendering is shown as Rendered, with the OK status colors.
    var state = _rowRenderTracker.GetState(rowId);
    isRendering = state == ShaleCaptureRowRenderState.Rendering;
    if (state == ShaleCaptureRowRenderState.Idle)
    {
      return new Panel();
    }

    var background = isRendering ? ShaleStyle.Colors.V2.ChipBg : ShaleStyle.Colors.V2.StatusOkBg;
    var foreground = isRendering ? ShaleStyle.Colors.V2.ChipText : ShaleStyle.Colors.V2.StatusOkFg;
    var text = isRendering ? "Rendering" : "Rendered";

    return new Panel
    {
      BackgroundColor = background,
      Content = new TableLayout
      {
        Padding = new Padding(8, 3),
        Rows =
        {
          new TableRow(new TableCell(new Label
          {
            Text = text,
            TextColor = foreground,
            Font = ShaleStyle.Fonts.Bold(9)
          }))
        }
      }
    };
  }

  /// <summary>
  /// The position is captured when the row is built, so the button snaps to where the marker was at
  /// that rebuild.
  /// </summary>
  private static Button CreatePreviewButton(Point3d position, string tooltip)
  {
    var button = new Button { Text = "◎", Width = CreateTileIconSize, ToolTip = tooltip };
    button.Click += (sender, e) => PreviewMarker(position);
    return button;
  }

  private static void PreviewMarker(Point3d position)
  {
    var activeView = RhinoDoc.ActiveDoc?.Views?.ActiveView;
    if (activeView == null)
    {
      return;
    }

    // Moves the viewport camera to the marker's position; the true argument asks the viewport to
    // move its target as well.
    activeView.ActiveViewport.SetCameraLocation(position, true);
    activeView.Redraw();
  }

  private Control BuildGridGroupRow(IReadOnlyList<ShaleCaptureMarker> groupMarkers) =>
    BuildGroupRow(groupMarkers, "Grid");

  private Control BuildSplineGroupRow(IReadOnlyList<ShaleCaptureMarker> groupMarkers) =>
    BuildGroupRow(groupMarkers, "Spline");

  private Control BuildGroupRow(IReadOnlyList<ShaleCaptureMarker> groupMarkers, string kindLabel)
  {
    // The group checkbox shows checked when any member is selected. Toggling it sets every member
    // to the new value, so a partly selected group becomes fully selected or fully cleared.
    var checkbox = new CheckBox { Checked = groupMarkers.Any(m => m.Selected) };
    checkbox.CheckedChanged += (sender, e) =>
    {
      var newValue = checkbox.Checked == true;
      foreach (var marker in groupMarkers)
      {
        ShaleCaptureSession.Instance.SetSelected(marker.Id, newValue);
      }
    };

    var titleLabel = new Label
    {
      Text = groupMarkers[0].GroupName!,
      TextColor = ShaleStyle.Colors.V2.ItemName,
      Font = ShaleStyle.Fonts.Bold(11)
    };

    // Count text such as Grid · 9 nodes, in the singular for a one-member group.
    var countLabel = new Label
    {
      Text = $"{kindLabel} · {groupMarkers.Count} node{(groupMarkers.Count == 1 ? string.Empty : "s")}",
      TextColor = ShaleStyle.Colors.TextMuted,
      Font = ShaleStyle.Fonts.Regular(9)
    };

    var titleColumn = new TableLayout { Spacing = new Size(0, 2) };
    titleColumn.Rows.Add(new TableRow(new TableCell(titleLabel)));
    titleColumn.Rows.Add(new TableRow(new TableCell(countLabel)));

    // Groups preview and remove through their first member, whose position, group id and group
    // type stand for the whole group.
    var previewButton = CreatePreviewButton(groupMarkers[0].Position, "Snap viewport to this group's first camera");

    var removeButton = new Button { Text = "✕", Width = CreateTileIconSize };
    removeButton.Click += (sender, e) => RemoveGroup(groupMarkers[0].GroupId!.Value, groupMarkers[0].GroupType!.Value);

    return BuildRenderQueueRow(groupMarkers[0].GroupId!.Value, checkbox, titleColumn, previewButton, removeButton);
  }

  /// <summary>
  /// The point is looked up by its document object id and deleted quietly. The session entry is
  /// removed even when there is no active document or the point is already gone.
  /// </summary>
  private static void RemoveMarker(ShaleCaptureMarker marker)
  {
    var doc = RhinoDoc.ActiveDoc;
    if (doc != null)
    {
      var obj = doc.Objects.Find(marker.ObjectId);
      if (obj != null)
      {
        doc.Objects.Delete(obj, true);
      }
    }

    ShaleCaptureSession.Instance.Remove(marker.Id);
  }

  /// <summary>
  /// Grid and Spline share the same "delete member camera markers, delete the rig's
  /// own anchor/curve object from the doc, then remove the rig from the session cache"
  /// shape - only which rig cache and backing object differ - so both row types'
  /// ✕ buttons route through this one path.
  /// </summary>
  private static void RemoveGroup(Guid groupId, ShaleCaptureGroupType groupType)
  {
    // Without an active document nothing is removed, neither from the document nor from the
    // session.
    var doc = RhinoDoc.ActiveDoc;
    if (doc == null)
    {
      return;
    }

    // Member markers go first, then the rig's own document object, then the rig cache entry. A rig
    // missing from the cache still has its markers removed and its session removal called.
    RemoveGroupMarkers(doc, groupId);

    switch (groupType)
    {
      case ShaleCaptureGroupType.Grid:
        var gridRig = ShaleCaptureSession.Instance.CachedGridRigs.FirstOrDefault(r => r.Id == groupId);
        if (gridRig != null)
        {
          var anchor = doc.Objects.Find(gridRig.AnchorObjectId);
          if (anchor != null)
          {
            doc.Objects.Delete(anchor, true);
          }
        }

        ShaleCaptureSession.Instance.RemoveGridRig(groupId);
        break;
      case ShaleCaptureGroupType.Spline:
        var splineRig = ShaleCaptureSession.Instance.CachedSplineRigs.FirstOrDefault(r => r.Id == groupId);
        if (splineRig != null)
        {
          var curveObj = doc.Objects.Find(splineRig.CurveObjectId);
          if (curveObj != null)
          {
            doc.Objects.Delete(curveObj, true);
          }
        }

        ShaleCaptureSession.Instance.RemoveSplineRig(groupId);
        break;
    }

    doc.Views.Redraw();
  }

  /// <summary>
  /// ToList() snapshot first - removing markers from the session changes the cached
  /// list while it is being iterated.
  /// </summary>
  private static void RemoveGroupMarkers(RhinoDoc doc, Guid groupId)
  {
    foreach (var member in ShaleCaptureSession.Instance.CachedMarkers.Where(m => m.GroupId == groupId).ToList())
    {
      // Each member's point is deleted quietly if it is still in the document, and the marker
      // leaves the session either way.
      var obj = doc.Objects.Find(member.ObjectId);
      if (obj != null)
      {
        doc.Objects.Delete(obj, true);
      }

      ShaleCaptureSession.Instance.Remove(member.Id);
    }
  }

  /// <summary>
  /// Shared guard for the create actions that place things at the camera. It logs and returns false
  /// when there is no document or active view, so callers use the outputs with the null-forgiving
  /// operator only after a true result.
  /// </summary>
  private bool TryGetActiveViewport(out RhinoDoc? doc, out RhinoView? activeView)
  {
    doc = RhinoDoc.ActiveDoc;
    activeView = doc?.Views?.ActiveView;
    if (doc == null || activeView == null)
    {
      ShaleLogSession.Instance.Log("No active viewport.");
      return false;
    }

    return true;
  }

  private void OnCreateAtViewportClicked(object? sender, EventArgs e)
  {
    if (!TryGetActiveViewport(out var doc, out var activeView))
    {
      return;
    }

    // Places a loose marker at the active camera's location.
    CreateMarkerAt(doc!, activeView!.ActiveViewport.CameraLocation);
  }

  private void OnCreateAtSelectionClicked(object? sender, EventArgs e)
  {
    var doc = RhinoDoc.ActiveDoc;
    if (doc == null)
    {
      return;
    }

    // Lights and grips are excluded, and only the first selected object is used even when several
    // are selected.
    var selectedObjects = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false).ToList();
    if (selectedObjects.Count == 0)
    {
      ShaleLogSession.Instance.Log("Select an object in the viewport first.");
      return;
    }

    // The center of the first object's accurate bounding box becomes the marker position.
    var selectionBox = selectedObjects[0].Geometry.GetBoundingBox(accurate: true);
    CreateMarkerAt(doc, selectionBox.Center);
  }

  private void CreateMarkerAt(RhinoDoc doc, Point3d position)
  {
    // The cameras layer is created if missing before the point is added, so every marker lands on
    // the layer RefreshFromDocument scans.
    var layerIndex = EnsureCamerasLayer(doc);
    var name = GetNextMarkerName();

    var marker = CreatePointMarker(doc, layerIndex, name, position);
    // On failure nothing is added to the session and the problem is logged.
    if (marker == null)
    {
      ShaleLogSession.Instance.Log("Could not create capture marker.");
      return;
    }

    // Only the session cache changes here; the document point already exists.
    ShaleCaptureSession.Instance.AddMarker(marker);
  }

  /// <summary>
  /// Adds the point, stamps its identity tag, and returns the session-cache entry in
  /// one shot - Create at Viewport/at Selection use the defaults (no group/indices);
  /// grid/spline rig node creation passes group, indices and dimensions through so
  /// the same helper covers both.
  /// </summary>
  private static ShaleCaptureMarker? CreatePointMarker(
    RhinoDoc doc,
    int layerIndex,
    string name,
    Point3d position,
    Guid? groupId = null,
    ShaleCaptureGroupType? groupType = null,
    string? groupName = null,
    int? indiceU = null,
    int? indiceV = null,
    int? indiceW = null,
    int? groupDimensionU = null,
    int? groupDimensionV = null,
    int? groupDimensionW = null)
  {
    var attributes = new ObjectAttributes
    {
      LayerIndex = layerIndex,
      Name = name
    };

    var objectId = doc.Objects.AddPoint(position, attributes);
    // AddPoint returns Guid.Empty on failure, which callers see as a null marker.
    if (objectId == Guid.Empty)
    {
      return null;
    }

    var obj = doc.Objects.Find(objectId);
    // The marker id is a fresh Guid separate from the document object id: the object id locates
    // the point, while the tagged marker id is what RefreshFromDocument reads back to rebuild the
    // marker.
    var markerId = Guid.NewGuid();
    ShaleCaptureMarkerTagger.WriteTag(doc, obj, markerId, name, groupId, groupType, groupName, indiceU, indiceV, indiceW, groupDimensionU, groupDimensionV, groupDimensionW);

    return new ShaleCaptureMarker(markerId, objectId, name, position, groupId, groupType, groupName, indiceU, indiceV, indiceW, groupDimensionU, groupDimensionV, groupDimensionW);
  }

  /// <summary>
  /// Numbers from the total marker count, group nodes included: with nine grid nodes and no loose
  /// markers the next loose marker is Capture_010. The 000 format pads to at least three digits.
  /// </summary>
  private static string GetNextMarkerName() =>
    $"Capture_{ShaleCaptureSession.Instance.CachedMarkers.Count + 1:000}";

  /// <summary>
  /// Same count-plus-one naming for grid rigs, so the first grid is ShaleGrid_001.
  /// </summary>
  private static string GetNextGridName() =>
    $"ShaleGrid_{ShaleCaptureSession.Instance.CachedGridRigs.Count + 1:000}";

  private static int EnsureCamerasLayer(RhinoDoc doc) =>
    EnsureLayer(doc, ShaleCaptureMarkerTagger.CamerasLayerName);

  /// <summary>
  /// Returns the layer index for a full path, creating missing layers from the top down by
  /// recursing on the parent path.
  /// </summary>
  private static int EnsureLayer(RhinoDoc doc, string layerName)
  {
    // FindByFullPath returns the supplied -1 when no layer has this path.
    var existing = doc.Layers.FindByFullPath(layerName, -1);
    if (existing >= 0)
    {
      return existing;
    }

    // A layer's own name cannot hold the "::" path separator: "Shale::Cameras" is the layer
    // "Cameras" under the layer "Shale", which is ensured first.
    var separator = layerName.LastIndexOf("::", StringComparison.Ordinal);
    // For Shale::Cameras the separator sits at index 5 and the new layer is named Cameras; a name
    // without :: is used whole.
    var layer = new Layer { Name = layerName.Substring(separator < 0 ? 0 : separator + 2) };
    if (separator >= 0)
    {
      layer.ParentLayerId = doc.Layers[EnsureLayer(doc, layerName.Substring(0, separator))].Id;
    }

    // Layers.Add returns the new layer's index, which the recursion above uses to find the
    // parent's id.
    return doc.Layers.Add(layer);
  }

  /// <summary>
  /// Default grid node spacing: 2 m expressed in the document's model units.
  /// </summary>
  private static double GetDefaultGridSpacing(RhinoDoc doc) =>
    2.0 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

  private void OnCreateGridClicked(object? sender, EventArgs e)
  {
    if (!TryGetActiveViewport(out var doc, out var activeView))
    {
      return;
    }

    // The grid anchor is inserted at the active camera's location.
    CreateGridAt(doc!, activeView!.ActiveViewport.CameraLocation);
  }

  private void CreateGridAt(RhinoDoc doc, Point3d position)
  {
    // Grid anchors go on the rigs layer, created on demand in the same way as the cameras layer.
    var layerIndex = EnsureLayer(doc, ShaleCaptureMarkerTagger.RigsLayerName);
    var name = GetNextGridName();
    // Insert returns the anchor object's id, which links the rig to its document object for
    // replace events and removal.
    var anchorId = ShaleCaptureGridAnchor.Insert(doc, position, layerIndex, name);

    // The new rig starts at 3 × 3 × 1, nine nodes. GetDefaultGridSpacing scales 2 m into model
    // units with RhinoMath.UnitScale, giving 2000 in a millimeter document and 200 in a centimeter
    // one.
    var rig = new ShaleCaptureGridRig(Guid.NewGuid(), anchorId, name, GetDefaultGridSpacing(doc), countX: 3, countY: 3, countZ: 1);
    // The rig becomes the active grid before its nodes are built, so the settings steppers edit
    // this new rig.
    _activeGridRigId = rig.Id;
    ShaleCaptureSession.Instance.AddGridRig(rig);
    RebuildGridNodes(doc, rig);

    // Syncing the steppers to the new rig runs the same ValueChanged path a user edit
    // would - suppress it so the rig just built above isn't rebuilt a second time.
    _suppressGridSettingsChanged = true;
    _gridCountXStepper.Value = rig.CountX;
    _gridCountYStepper.Value = rig.CountY;
    _gridCountZStepper.Value = rig.CountZ;
    _gridSpacingStepper.Value = rig.Spacing;
    _suppressGridSettingsChanged = false;

    // Counts the nodes that were actually created, since CreatePointMarker can fail for individual
    // nodes.
    var cameraCount = ShaleCaptureSession.Instance.CachedMarkers.Count(m => m.GroupId == rig.Id);
    ShaleLogSession.Instance.Log($"Created {rig.Name} ({cameraCount} camera{(cameraCount == 1 ? string.Empty : "s")}).");
  }

  /// <summary>
  /// Copies all four stepper values onto the active rig and rebuilds it; returns early during
  /// programmatic syncs or when no document or grid rig is active.
  /// </summary>
  private void OnGridSettingsChanged(object? sender, EventArgs e)
  {
    if (_suppressGridSettingsChanged)
    {
      return;
    }

    var doc = RhinoDoc.ActiveDoc;
    var rig = _activeGridRigId is { } selectedId
      ? ShaleCaptureSession.Instance.CachedGridRigs.FirstOrDefault(r => r.Id == selectedId)
      : null;
    if (doc == null || rig == null)
    {
      return;
    }

    rig.CountX = (int) _gridCountXStepper.Value;
    rig.CountY = (int) _gridCountYStepper.Value;
    rig.CountZ = (int) _gridCountZStepper.Value;
    rig.Spacing = _gridSpacingStepper.Value;
    RebuildGridNodes(doc, rig);
  }

  /// <summary>
  /// Only records what a replace event affects, acting on none of it yet: a grid anchor, a spline
  /// curve or a marker point, and one object may match several. If anything matched, the debounce
  /// timer restarts.
  /// </summary>
  private void OnRhinoObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
  {
    var doc = RhinoDoc.ActiveDoc;
    if (doc == null)
    {
      return;
    }

    var reactionScheduled = false;

    var grid = ShaleCaptureSession.Instance.CachedGridRigs.FirstOrDefault(r => r.AnchorObjectId == e.ObjectId);
    if (grid != null)
    {
      _pendingAnchorRebuildDoc = doc;
      _pendingAnchorRebuildRig = grid;
      reactionScheduled = true;
    }

    // The suppress flag is true only while SyncSplineCurveToNodes replaces a curve, so that
    // replacement is not scheduled as a user edit.
    var spline = _suppressSplineCurveReplaceReaction
      ? null
      : ShaleCaptureSession.Instance.CachedSplineRigs.FirstOrDefault(r => r.CurveObjectId == e.ObjectId);
    if (spline != null)
    {
      _pendingSplineRebuildDoc = doc;
      _pendingSplineRebuildRig = spline;
      reactionScheduled = true;
    }

    var marker = ShaleCaptureSession.Instance.CachedMarkers.FirstOrDefault(m => m.ObjectId == e.ObjectId);
    if (marker != null)
    {
      // Keep the session's marker position in sync with a move of the marker's point.
      _pendingMarkerPositionSyncIds.Add(marker.Id);
      reactionScheduled = true;
    }

    if (!reactionScheduled)
    {
      return;
    }

    // Stop then Start restarts the interval, so a continuous drag keeps postponing the work until
    // events stop for 80 ms.
    _liveEditTimer.Stop();
    _liveEditTimer.Start();
  }

  /// <summary>
  /// Applies pending work in a fixed order: grid rebuild, spline rebuild, then marker position sync
  /// and spline curve refits. All pending state is cleared at the end.
  /// </summary>
  private void OnLiveEditTimerElapsed(object? sender, EventArgs e)
  {
    // Stopping first makes the timer fire once per quiet period instead of repeating.
    _liveEditTimer.Stop();

    if (_pendingAnchorRebuildDoc != null && _pendingAnchorRebuildRig != null)
    {
      RebuildGridNodes(_pendingAnchorRebuildDoc, _pendingAnchorRebuildRig);
    }

    if (_pendingSplineRebuildDoc != null && _pendingSplineRebuildRig != null)
    {
      RebuildSplineNodes(_pendingSplineRebuildDoc, _pendingSplineRebuildRig);
    }

    if (_pendingMarkerPositionSyncIds.Count > 0)
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc != null)
      {
        // Collects the spline rigs whose nodes moved so each curve is refitted once, even when
        // several of its nodes moved together.
        var affectedSplineRigIds = new HashSet<Guid>();
        foreach (var markerId in _pendingMarkerPositionSyncIds)
        {
          var syncMarker = ShaleCaptureSession.Instance.CachedMarkers.FirstOrDefault(m => m.Id == markerId);
          if (syncMarker != null)
          {
            var obj = doc.Objects.FindId(syncMarker.ObjectId);
            // Only point geometry updates a position; a marker whose object is gone or is not a
            // point is skipped.
            if (obj?.Geometry is Rhino.Geometry.Point point)
            {
              ShaleCaptureSession.Instance.SetMarkerPosition(markerId, point.Location);
              if (syncMarker.GroupId != null && syncMarker.GroupType == ShaleCaptureGroupType.Spline)
              {
                affectedSplineRigIds.Add(syncMarker.GroupId.Value);
              }
            }
          }
        }

        foreach (var splineRigId in affectedSplineRigIds)
        {
          var splineRig = ShaleCaptureSession.Instance.CachedSplineRigs.FirstOrDefault(r => r.Id == splineRigId);
          if (splineRig != null)
          {
            SyncSplineCurveToNodes(doc, splineRig);
          }
        }

        doc.Views.Redraw();
      }
    }

    // Cleared even when no document was active, so stale edits are not applied on a later tick.
    _pendingAnchorRebuildDoc = null;
    _pendingAnchorRebuildRig = null;
    _pendingSplineRebuildDoc = null;
    _pendingSplineRebuildRig = null;
    _pendingMarkerPositionSyncIds.Clear();
  }

  /// <summary>
  /// Deletes this grid's own member camera markers and rebuilds every node from
  /// scratch through <see cref="ShaleCaptureGridRigBuilder"/>, placed by the anchor's
  /// current transform, then redraws the views.
  /// </summary>
  private void RebuildGridNodes(RhinoDoc doc, ShaleCaptureGridRig rig)
  {
    ShaleCaptureGridAnchor.EnsureUpToDateBlockDefinition(doc);

    // Old nodes are removed first, so each rebuild leaves only the nodes for the current counts:
    // shrinking from 3 × 3 × 1 to 2 × 2 × 1 leaves four.
    RemoveGroupMarkers(doc, rig.Id);

    var layerIndex = EnsureCamerasLayer(doc);
    // Node offsets are computed from the counts and spacing, then moved by the anchor transform,
    // so moving or rotating the anchor carries the whole lattice with it.
    var anchorTransform = ShaleCaptureGridAnchor.ReadTransform(doc, rig.AnchorObjectId);
    var offsets = ShaleCaptureGridRigBuilder.ComputeNodeOffsets(rig.CountX, rig.CountY, rig.CountZ, rig.Spacing);
    foreach (var node in ShaleCaptureGridRigBuilder.ApplyAnchorTransform(offsets, anchorTransform))
    {
      // Node names carry the lattice indices, such as ShaleGrid_001_0_2_0, and each marker stores
      // its indices and the grid dimensions in both its tag and its session entry.
      var nodeName = $"{rig.Name}_{node.U}_{node.V}_{node.W}";
      var nodeMarker = CreatePointMarker(doc, layerIndex, nodeName, node.WorldPosition, rig.Id, ShaleCaptureGroupType.Grid, rig.Name, node.U, node.V, node.W, rig.CountX, rig.CountY, rig.CountZ);
      if (nodeMarker != null)
      {
        ShaleCaptureSession.Instance.AddMarker(nodeMarker);
      }
    }

    doc.Views.Redraw();
  }

  /// <summary>
  /// Same count-plus-one naming as grids, so the first spline is ShaleSpline_001.
  /// </summary>
  private static string GetNextSplineName() =>
    $"ShaleSpline_{ShaleCaptureSession.Instance.CachedSplineRigs.Count + 1:000}";

  /// <summary>
  /// Default half length of a new spline: 1 m each side (2 m end to end) in the
  /// document's model units.
  /// </summary>
  private static double GetDefaultSplineHalfLength(RhinoDoc doc) =>
    1.0 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

  private void OnCreateSplineClicked(object? sender, EventArgs e)
  {
    if (!TryGetActiveViewport(out var doc, out var activeView))
    {
      return;
    }

    CreateSplineAt(doc!, activeView!.ActiveViewport.CameraLocation);
  }

  private void CreateSplineAt(RhinoDoc doc, Point3d position)
  {
    var layerIndex = EnsureLayer(doc, ShaleCaptureMarkerTagger.RigsLayerName);
    var name = GetNextSplineName();
    // The half length is 1 m in model units, so a millimeter document gets 1000.
    var halfLength = GetDefaultSplineHalfLength(doc);
    // The initial curve is a straight line along world Y centered on the camera; with a half
    // length of 1000 it runs from y − 1000 to y + 1000.
    var curve = new LineCurve(position - new Vector3d(0, halfLength, 0), position + new Vector3d(0, halfLength, 0));

    var attributes = new ObjectAttributes
    {
      LayerIndex = layerIndex,
      Name = name
    };
    // The curve goes on the rigs layer, not the cameras layer, so RefreshFromDocument never reads
    // it as a marker.
    var curveId = doc.Objects.AddCurve(curve, attributes);

    // A new spline rig starts with five nodes; the stepper is then synced under suppression so the
    // rig is not rebuilt a second time.
    var rig = new ShaleCaptureSplineRig(Guid.NewGuid(), curveId, name, nodeCount: 5);
    _activeSplineRigId = rig.Id;
    ShaleCaptureSession.Instance.AddSplineRig(rig);
    RebuildSplineNodes(doc, rig);

    _suppressSplineSettingsChanged = true;
    _splineNodeCountStepper.Value = rig.NodeCount;
    _suppressSplineSettingsChanged = false;

    var cameraCount = ShaleCaptureSession.Instance.CachedMarkers.Count(m => m.GroupId == rig.Id);
    ShaleLogSession.Instance.Log($"Created {rig.Name} ({cameraCount} camera{(cameraCount == 1 ? string.Empty : "s")}).");
  }

  private void OnSplineSettingsChanged(object? sender, EventArgs e)
  {
    if (_suppressSplineSettingsChanged)
    {
      return;
    }

    var doc = RhinoDoc.ActiveDoc;
    var rig = _activeSplineRigId is { } selectedId
      ? ShaleCaptureSession.Instance.CachedSplineRigs.FirstOrDefault(r => r.Id == selectedId)
      : null;
    if (doc == null || rig == null)
    {
      return;
    }

    // The whole node set is rebuilt from the current curve on every node count change.
    rig.NodeCount = (int) _splineNodeCountStepper.Value;
    RebuildSplineNodes(doc, rig);
  }

  /// <summary>
  /// Mirror of <see cref="RebuildGridNodes"/> for a spline rig - same "delete all
  /// member markers, reposition every node from scratch" shape, driven by the
  /// curve's own current geometry instead of a grid lattice.
  /// </summary>
  private void RebuildSplineNodes(RhinoDoc doc, ShaleCaptureSplineRig rig)
  {
    RemoveGroupMarkers(doc, rig.Id);

    // Markers are removed before the curve check, so if the curve object is gone the rig is left
    // with no nodes.
    if (doc.Objects.Find(rig.CurveObjectId)?.Geometry is not Curve curve)
    {
      return;
    }

    var layerIndex = EnsureCamerasLayer(doc);
    // Positions come from resampling the curve into NodeCount points; nodes get names like
    // ShaleSpline_001_0 and no lattice indices.
    var positions = ShaleCaptureSplineRigBuilder.ResampleAlongCurve(curve, rig.NodeCount);
    for (var i = 0; i < positions.Count; i++)
    {
      var nodeName = $"{rig.Name}_{i}";
      var nodeMarker = CreatePointMarker(doc, layerIndex, nodeName, positions[i], rig.Id, ShaleCaptureGroupType.Spline, rig.Name);
      if (nodeMarker != null)
      {
        ShaleCaptureSession.Instance.AddMarker(nodeMarker);
      }
    }

    doc.Views.Redraw();
  }

  /// <summary>
  /// Replaces the rig's curve with a cubic interpolated through its node markers'
  /// current positions, so the curve follows dots moved in the viewport.
  /// </summary>
  private void SyncSplineCurveToNodes(RhinoDoc doc, ShaleCaptureSplineRig rig)
  {
    // Node order is the order of this rig's markers in the session cache, and that order sets the
    // sequence the new curve passes through.
    var nodePositions = ShaleCaptureSession.Instance.CachedMarkers
      .Where(m => m.GroupId == rig.Id)
      .Select(m => m.Position)
      .ToArray();
    // Fewer than 2 nodes - leave the existing curve geometry alone.
    if (nodePositions.Length < 2)
    {
      return;
    }

    // Degree 3 with uniform knots and unset end tangents; a null result leaves the existing curve
    // unchanged.
    var curve = Curve.CreateInterpolatedCurve(nodePositions, 3, CurveKnotStyle.Uniform, Vector3d.Unset, Vector3d.Unset);
    if (curve == null)
    {
      return;
    }

    // The flag must be set around Replace because the replace event fires during that call; the
    // finally clears it even if Replace throws.
    _suppressSplineCurveReplaceReaction = true;
    try
    {
      doc.Objects.Replace(rig.CurveObjectId, curve);
    }
    finally
    {
      _suppressSplineCurveReplaceReaction = false;
    }
  }

  /// <summary>
  /// Selects every marker unless all rows are already selected, in which case it clears them all.
  /// </summary>
  private void OnSelectAllClicked(object? sender, MouseEventArgs e)
  {
    var markers = ShaleCaptureSession.Instance.CachedMarkers;
    var selectAll = !ShaleCaptureRenderQueueRows.AllRowsSelected(markers);
    foreach (var marker in markers)
    {
      ShaleCaptureSession.Instance.SetSelected(marker.Id, selectAll);
    }
  }

  /// <summary>
  /// Rebuilds the session's marker list from the document: only point objects on the cameras layer
  /// that carry a marker tag count. Without that layer the session is emptied.
  /// </summary>
  private void RefreshFromDocument()
  {
    var doc = RhinoDoc.ActiveDoc;
    if (doc == null)
    {
      return;
    }

    // Looks up the cameras layer without creating it, so loading markers never adds layers.
    var layerIndex = doc.Layers.FindByFullPath(ShaleCaptureMarkerTagger.CamerasLayerName, -1);
    var layer = layerIndex < 0 ? null : doc.Layers[layerIndex];
    if (layer == null)
    {
      ShaleCaptureSession.Instance.SetMarkers(Array.Empty<ShaleCaptureMarker>());
      return;
    }

    var markers = new List<ShaleCaptureMarker>();
    foreach (var obj in doc.Objects.FindByLayer(layer))
    {
      var tag = ShaleCaptureMarkerTagger.ReadTag(obj);
      if (!tag.HasMarkerId)
      {
        continue;
      }

      if (obj.Geometry is not Rhino.Geometry.Point point)
      {
        continue;
      }

      // Group data is restored from the tag, which is what lets grid and spline rows reappear with
      // their names and indices.
      markers.Add(new ShaleCaptureMarker(tag.MarkerId, obj.Id, tag.Name, point.Location,
        tag.GroupId, tag.GroupType, tag.GroupName, tag.IndiceU, tag.IndiceV, tag.IndiceW,
        tag.GroupDimensionU, tag.GroupDimensionV, tag.GroupDimensionW));
    }

    ShaleCaptureSession.Instance.SetMarkers(markers);
  }

  /// <summary>
  /// Preconditions are a document, an active asset and project, and at least one selected marker;
  /// otherwise the handler returns without logging.
  /// </summary>
  private async void OnCaptureClicked(object? sender, EventArgs e)
  {
    var doc = RhinoDoc.ActiveDoc;
    var activeAsset = ShaleProjectSession.Instance.ActiveAsset;
    var activeProject = ShaleProjectSession.Instance.ActiveProject;
    // The selection is snapshotted here, and the runner works on this list.
    var selectedMarkers = ShaleCaptureSession.Instance.CachedMarkers.Where(m => m.Selected).ToList();
    if (doc == null || activeAsset == null || activeProject == null || selectedMarkers.Count == 0)
    {
      return;
    }

    // Format and resolution are read once, so dropdown changes during the run do not affect it.
    var captureExportFormat = SelectedExportFormat;
    var captureExportResolution = SelectedResolution;
    // Resolve the KTX2 encoder before the model export below, so a broken install
    // fails fast instead of after a possibly long model upload.
    var resolvedKtxExePath = captureExportFormat == ShaleCaptureExportFormat.Ktx2
      ? ShaleKtxEncoder.ResolveExePath()
      : null;
    if (captureExportFormat == ShaleCaptureExportFormat.Ktx2 && resolvedKtxExePath == null)
    {
      ShaleLogSession.Instance.Log("KTX2 encoder not found - the plugin may be installed incorrectly.");
      return;
    }

    // Models marked for upload are exported before any rendering; a failure stops the capture
    // before a token source is created.
    if (!await ExportMarkedModelsBeforeCaptureAsync(doc))
    {
      return;
    }

    var credentials = ShaleSession.Instance.Credentials;
    // markerIndex is captured by the node callback below and advanced on each call.
    var markerIndex = 0;

    ShaleLogSession.Instance.Log($"Exporting {selectedMarkers.Count} marker(s)...");

    // From here the button shows Cancel render, and the row tracker is cleared so no chip from a
    // previous run remains.
    _captureCts = new CancellationTokenSource();
    UpdateCaptureButtonState();
    _rowRenderTracker.Clear();

    try
    {
      var runner = new ShaleCaptureUploadRunner(
        _versionUpload,
        marker =>
        {
          // markerIndex only feeds the progress message, such as Exporting marker 2 of 5.
          var currentIndex = markerIndex++;
          // The row is marked rendering and the list rebuilt, so its chip and orange bar appear
          // before CaptureNode starts rendering.
          _rowRenderTracker.MarkRendering(ShaleCaptureRenderQueueRows.RowIdFor(marker));
          RebuildList();
          ShaleLogSession.Instance.Log($"Exporting marker {currentIndex + 1} of {selectedMarkers.Count}: {marker.Name}...");
          return CaptureNode(doc, marker, captureExportResolution, captureExportFormat, resolvedKtxExePath);
        },
        markers => CaptureMinimapResult(doc, markers),
        marker => CaptureCryptomatte(doc, marker, captureExportResolution),
        () => CollectModelTags(doc),
        _resumeStore);
      // The run uses the project name and id with the stored credentials and can be stopped
      // through the token.
      var result = await runner.CaptureAllAsync(
        selectedMarkers,
        activeAsset,
        activeProject.Name,
        credentials.ServerUrl,
        credentials.SessionId,
        activeProject.Id,
        _captureCts.Token,
        captureExportFormat);

      // A cancel logs how many outcomes completed and returns; the finally block still resets the
      // button, the list and the recovery panel.
      if (result.Cancelled)
      {
        ShaleLogSession.Instance.Log($"Export cancelled ({result.MarkerOutcomes.Count} of {selectedMarkers.Count} marker(s) completed).");
        return;
      }

      if (!result.Success)
      {
        ShaleLogSession.Instance.Log("Export failed: " + result.Error);
        return;
      }

      // The version can succeed while some markers fail. Each failure goes to the command line and
      // the log summarizes them, as in 4 of 5 markers uploaded.
      var failedOutcomes = result.MarkerOutcomes.Where(o => !o.Success).ToList();
      foreach (var failedOutcome in failedOutcomes)
      {
        // Written to the command line instead of a dialog per marker.
        RhinoApp.WriteLine("Shale Export: marker \"" + failedOutcome.Marker.Name + "\" failed - " + failedOutcome.Error);
      }

      var failedCount = failedOutcomes.Count;
      var uploadedOkCount = result.MarkerOutcomes.Count - failedCount;
      RhinoApp.WriteLine($"Shale Export: version {result.VersionId} created, {uploadedOkCount} of {result.MarkerOutcomes.Count} marker(s) uploaded.");
      ShaleLogSession.Instance.Log(failedCount > 0
        ? $"Export complete with {failedCount} failure(s) ({string.Join(", ", failedOutcomes.Select(o => o.Marker.Name))}): {uploadedOkCount} of {result.MarkerOutcomes.Count} markers uploaded (version {result.VersionId})."
        : $"Export complete: {uploadedOkCount} marker(s) uploaded (version {result.VersionId}).");
      if (result.Warning != null)
      {
        ShaleLogSession.Instance.Log(result.Warning);
      }
    }
    catch (Exception ex)
    {
      // Exceptions are logged rather than rethrown, since an async void handler has no caller to
      // observe them.
      ShaleLogSession.Instance.Log("Export failed: " + ex.Message);
    }
    finally
    {
      // Runs on every path: drops the token source, restores the capture button, clears render
      // chips and checks whether a resume state is now available to offer.
      _captureCts?.Dispose();
      _captureCts = null;
      UpdateCaptureButtonState();
      _rowRenderTracker.Clear();
      RebuildList();
      RefreshRecoveryPanel();
    }
  }

  /// <summary>
  /// Cancels an in-progress export's own <see cref="CancellationTokenSource"/>, the
  /// token passed to <see cref="ShaleCaptureUploadRunner"/>.
  /// </summary>
  private void OnCancelClicked(object? sender, EventArgs e)
  {
    // Disabling the button blocks repeated cancel clicks; the run's finally block re-enables it
    // through UpdateCaptureButtonState.
    if (_captureCts == null)
    {
      return;
    }

    ShaleLogSession.Instance.Log("Cancelling...");
    _captureButton.Enabled = false;
    _captureCts.Cancel();
  }

  /// <summary>
  /// Step before rendering/uploading: if any models are marked for upload, export
  /// them first and let that finish before capture begins. Returns true to continue,
  /// false if the model export failed (a top-level failure or the first failed
  /// entry). Returns true immediately when nothing is marked.
  /// </summary>
  private async Task<bool> ExportMarkedModelsBeforeCaptureAsync(RhinoDoc doc)
  {
    if (ShaleModelExportSession.Instance.MarkedEntries.Count == 0)
    {
      return true;
    }

    // While this flag is set the capture button stays disabled.
    _exportingModelsForCapture = true;
    UpdateCaptureButtonState();
    ShaleLogSession.Instance.Log("Exporting marked models before capture...");

    try
    {
      var result = await ShaleMarkedModelExport.ExportAsync(doc, _backend, _versionUpload);
      // A top-level failure reports its own error; otherwise the first failed entry's error stops
      // the capture, and null means every entry succeeded.
      var failure = result.Success
        ? result.EntryResults.FirstOrDefault(r => !r.Success)?.Error
        : result.Error;
      if (failure == null)
      {
        return true;
      }

      ShaleLogSession.Instance.Log("Capture stopped, model export failed: " + failure);
      return false;
    }
    catch (Exception ex)
    {
      ShaleLogSession.Instance.Log("Capture stopped, model export failed: " + ex.Message);
      return false;
    }
    finally
    {
      // Cleared on every path, exceptions included, so the button cannot stay disabled.
      _exportingModelsForCapture = false;
      UpdateCaptureButtonState();
    }
  }

  /// <summary>
  /// Pairs every document object id with its model tag's version id, which may be null; with no
  /// document an empty list is returned.
  /// </summary>
  private static IReadOnlyList<(Guid ObjectId, string? VersionId)> CollectModelTags(RhinoDoc? doc) =>
    doc == null
      ? Array.Empty<(Guid, string?)>()
      : doc.Objects.GetObjectList(ObjectType.AnyObject)
          .Select(obj => (obj.Id, ShaleModelObjectTagger.ReadTag(obj).VersionId))
          .ToList();

  private static ShaleCaptureNodeResult CaptureNode(RhinoDoc doc, ShaleCaptureMarker marker, ShaleCaptureResolution resolution, ShaleCaptureExportFormat format, string? ktxExePath)
  {
    try
    {
      // Cube faces are square at the equirect's height: for a 4096 × 2048 result each face is 2048
      // pixels, the RGBA buffer holds 4096 × 2048 × 4 = 33,554,432 bytes, and tiles are 4096 / 8 =
      // 512 pixels.
      var (stitchedWidth, stitchedHeight) = resolution.GetPixelDimensions();
      // Each cube face is square, sized to the equirect's height.
      var faceSize = stitchedHeight;

      // Six faces are rendered from the marker position, and their pixel arrays go to the stitcher
      // in the order returned.
      var sixFaces = ShaleCubeFaceRenderer.CaptureSixFaces(doc, marker.Position, faceSize);
      var faceRgbaBytes = sixFaces.Select(face => face.Pixels).ToArray();

      var equirectRgba = new byte[stitchedWidth * stitchedHeight * 4];
      ShaleCubeToEquirectStitcher.Stitch(faceRgbaBytes, faceSize, equirectRgba, stitchedWidth, stitchedHeight);

      var tileSize = stitchedWidth / 8;
      // The tiler also reports a hash of the tile set through its out parameter, which is stored
      // in the node result.
      var tileSet = ShaleCaptureTiler.BuildTileSetPreferringShaleLib(equirectRgba, stitchedWidth, stitchedHeight, format, ktxExePath, out var tileHash);

      return ShaleCaptureNodeResult.Ok(tileHash, tileSet, stitchedWidth, stitchedHeight, tileSize);
    }
    catch (Exception ex)
    {
      // Any exception becomes a failed node result carrying its message, so one marker's failure
      // is returned rather than thrown.
      return ShaleCaptureNodeResult.Fail(ex.Message);
    }
  }

  /// <summary>
  /// Renders the cryptomatte pass for a marker and writes it as EXR into a memory
  /// stream together with its hash/name manifest.
  /// </summary>
  private static ShaleCaptureCryptomatteFileResult CaptureCryptomatte(RhinoDoc doc, ShaleCaptureMarker marker, ShaleCaptureResolution resolution)
  {
    try
    {
      // The cryptomatte pass uses the same pixel size as the stitched image.
      var (width, height) = resolution.GetPixelDimensions();
      var cryptomatteRender = ShaleCaptureCryptomatteRenderer.Render(doc, marker.Position, width, height);
      var manifestJson = ShaleCaptureCryptomatteManifest.BuildHashNameManifestJson(cryptomatteRender.Manifest);

      // The stream is disposed when the method returns, and ToArray copies its bytes out before
      // that.
      using var stream = new MemoryStream();
      ShaleCryptomatteExrWriter.Write(stream, width, height, cryptomatteRender.HashR, cryptomatteRender.CoverageG, manifestJson);

      return ShaleCaptureCryptomatteFileResult.Ok(stream.ToArray(), cryptomatteRender.Manifest);
    }
    catch (Exception ex)
    {
      return ShaleCaptureCryptomatteFileResult.Fail(ex.Message);
    }
  }

  private static ShaleCaptureMinimapResult CaptureMinimapResult(RhinoDoc doc, IReadOnlyList<ShaleCaptureMarker> markers)
  {
    try
    {
      // The minimap frames every marker position in the run; its file name is the JPEG content
      // hash followed by _minimap.jpg, so identical images get identical names.
      var positions = markers.Select(m => m.Position).ToList();
      var minimapImage = ShaleCaptureMinimapRenderer.CaptureMinimap(doc, positions);
      var minimapJpgBytes = ShaleImageCodec.EncodeJpeg(minimapImage);
      // The padded bounds of the same positions are returned with the image.
      var bounds = ShaleCaptureMinimapRenderer.ComputePaddedBounds(positions);

      return ShaleCaptureMinimapResult.Ok(ShaleHash.ContentHash(minimapJpgBytes) + "_minimap.jpg", minimapJpgBytes, bounds);
    }
    catch (Exception ex)
    {
      return ShaleCaptureMinimapResult.Fail(ex.Message);
    }
  }

  private void OnMarkersChanged()
  {
    // Every session change rebuilds the whole view.
    Rebuild();
  }

  /// <summary>
  /// The project's assets changed - refresh the recovery panel for the current
  /// active asset and rebuild the view.
  /// </summary>
  private void OnActiveAssetChanged()
  {
    RefreshRecoveryPanel();
    Rebuild();
  }

  /// <summary>
  /// Shows the recovery panel iff the active asset has a saved, still-valid resume
  /// state, deleting any stale one (wrong stage or missing node files).
  /// </summary>
  private void RefreshRecoveryPanel()
  {
    var activeAsset = ShaleProjectSession.Instance.ActiveAsset;
    // Cleared up front so an asset change never keeps showing another asset's resume state.
    _pendingResumeState = null;

    if (activeAsset != null)
    {
      var state = _resumeStore.Load(activeAsset.Id);
      if (state != null)
      {
        // Only a state at the UploadPending stage whose node files still exist is kept; any other
        // saved state is deleted.
        if (state.Stage == ShaleCaptureResumeStage.UploadPending && _resumeStore.VerifyNodeFilesExist(state))
        {
          _pendingResumeState = state;
        }
        else
        {
          _resumeStore.Delete(activeAsset.Id);
        }
      }
    }

    _recoveryPanel.Visible = _pendingResumeState != null;
    if (_pendingResumeState != null)
    {
      // Text such as Previous KTX2 export was interrupted - 12 node(s) ready to resume uploading.
      _recoveryLabel.Text = $"Previous {_pendingResumeState.ExportFormat.ToString().ToUpperInvariant()} export was interrupted - {_pendingResumeState.Nodes.Count} node(s) ready to resume uploading.";
    }
  }

  private async void OnResumeUploadClicked(object? sender, EventArgs e)
  {
    // Uploads stored node results without rendering: every render callback given to the runner
    // below returns a failure.
    var activeAsset = ShaleProjectSession.Instance.ActiveAsset;
    var state = _pendingResumeState;
    // An export (its model step included) or a resume already running keeps its own token source.
    if (activeAsset == null || state == null || _captureCts != null || _exportingModelsForCapture)
    {
      return;
    }

    var credentials = ShaleSession.Instance.Credentials;

    // Both recovery buttons stay disabled during the run, and setting _captureCts puts the main
    // button into cancel mode, so Cancel render also stops a resume.
    _resumeUploadButton.Enabled = false;
    _discardResumeButton.Enabled = false;
    var formatName = state.ExportFormat.ToString().ToUpperInvariant();
    ShaleLogSession.Instance.Log($"Resuming {formatName} upload ({state.Nodes.Count} node(s))...");
    _captureCts = new CancellationTokenSource();
    UpdateCaptureButtonState();

    try
    {
      var runner = new ShaleCaptureUploadRunner(
        _versionUpload,
        _ => ShaleCaptureNodeResult.Fail("Resume does not render."),
        _ => ShaleCaptureMinimapResult.Fail("Resume does not render."),
        _ => ShaleCaptureCryptomatteFileResult.Fail("Resume does not render."),
        () => CollectModelTags(RhinoDoc.ActiveDoc),
        _resumeStore);
      var result = await runner.ResumeUploadAsync(
        state,
        activeAsset,
        credentials.ServerUrl,
        credentials.SessionId,
        _captureCts.Token);
      if (result.Cancelled)
      {
        ShaleLogSession.Instance.Log("Resume cancelled.");
      }
      else if (!result.Success)
      {
        ShaleLogSession.Instance.Log("Resume failed: " + result.Error);
      }
      else
      {
        ShaleLogSession.Instance.Log("Resume complete (version " + result.VersionId + ").");
        if (result.Warning != null)
        {
          ShaleLogSession.Instance.Log(result.Warning);
        }
      }
    }
    catch (Exception ex)
    {
      ShaleLogSession.Instance.Log("Resume failed: " + ex.Message);
    }
    finally
    {
      // Re-enables the recovery buttons, clears the token source, reloads the resume state, which
      // hides the panel if the saved state is gone, and rebuilds, which resets the capture button.
      _resumeUploadButton.Enabled = true;
      _discardResumeButton.Enabled = true;
      _captureCts?.Dispose();
      _captureCts = null;
      RefreshRecoveryPanel();
      Rebuild();
    }
  }

  private void OnDiscardResumeClicked(object? sender, EventArgs e)
  {
    // Deletes the saved resume state for the active asset and hides the panel; ignored when
    // nothing is pending.
    var activeAsset = ShaleProjectSession.Instance.ActiveAsset;
    if (activeAsset == null || _pendingResumeState == null)
    {
      return;
    }

    _resumeStore.Delete(activeAsset.Id);
    _pendingResumeState = null;
    _recoveryPanel.Visible = false;
  }
}
