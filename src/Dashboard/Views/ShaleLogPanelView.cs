using Eto.Drawing;
using Eto.Forms;
using ShalePlugin.Core;

namespace ShalePlugin.Dashboard.Views
{
    /// <summary>
    /// The log strip at the bottom of the panel. Collapsed by default - only
    /// the header row is visible, with an expand caret.
    /// </summary>
    public class ShaleLogPanelView : Panel
    {
        /// <summary>
        /// Collapsed, the strip is only tall enough for the header row. Expanded, it also holds the
        /// scrollable lines.
        /// </summary>
        private const int CollapsedHeight = 26;
        private const int ExpandedHeight = 150;

        private readonly Button _toggleButton;
        private readonly StackLayout _linesStack;
        private readonly Scrollable _linesScrollable;
        private bool _expanded;

        public ShaleLogPanelView()
        {
            BackgroundColor = ShaleStyle.Colors.V2.PanelBg;
            // Starts collapsed to match _expanded's default of false.
            Height = CollapsedHeight;

            var titleLabel = new Label
            {
                Text = "LOG",
                Font = ShaleStyle.Fonts.Bold(9),
                TextColor = ShaleStyle.Colors.V2.MetaTag
            };
            // "▲" means "expand" while collapsed. ToggleExpanded swaps it to "▼" when expanded.
            _toggleButton = new Button
            {
                Text = "▲",
                Width = 24,
                ToolTip = "Expand log"
            };

            ShaleStyle.Buttons.ApplyGalleryCellHoverStyle(_toggleButton);
            _toggleButton.Click += (sender, e) => ToggleExpanded();

            var headerRow = new Panel
            {
                BackgroundColor = ShaleStyle.Colors.V2.ContextBarBg,
                Padding = new Padding(8, 4),
                Content = new TableLayout(new TableRow(
                    new TableCell(titleLabel, true),
                    new TableCell(_toggleButton)))
            };

            _linesStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 2,
                Padding = new Padding(8, 4)
            };

            // Hidden until expanded, so the collapsed height holds only the header row.
            _linesScrollable = new ShaleVerticalScrollable
            {
                BackgroundColor = ShaleStyle.Colors.V2.PanelBg,
                Content = _linesStack,
                Visible = false
            };

            var layout = new TableLayout();
            layout.Rows.Add(new TableRow(new TableCell(headerRow)));
            // The lines take all the height left under the header.
            layout.Rows.Add(new TableRow(new TableCell(_linesScrollable)) { ScaleHeight = true });
            Content = layout;

            // Attach first, then prime the list: the reverse order would leave
            // lines that arrived between the two steps out until the next one.
            ShaleLogSession.Instance.LinesChanged += RefreshLines;
            RefreshLines();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The log session outlives this panel: detach, so it stops rebuilding a disposed
                // panel's lines.
                ShaleLogSession.Instance.LinesChanged -= RefreshLines;
            }

            base.Dispose(disposing);
        }

        private void ToggleExpanded()
        {
            _expanded = !_expanded;
            // Height and the lines' visibility change together, so a collapsed strip never shows a
            // clipped list.
            Height = _expanded ? ExpandedHeight : CollapsedHeight;
            _linesScrollable.Visible = _expanded;
            _toggleButton.Text = _expanded ? "▼" : "▲";
            _toggleButton.ToolTip = _expanded ? "Collapse log" : "Expand log";
        }

        private void RefreshLines()
        {
            // The whole list is rebuilt on every change, so the cost grows with the number of
            // lines held by the session.
            _linesStack.Items.Clear();
            foreach (var line in ShaleLogSession.Instance.Lines)
                _linesStack.Items.Add(new Label
                {
                    Text = line,
                    Font = ShaleStyle.Fonts.Regular(9),
                    TextColor = ShaleStyle.Colors.V2.TextMutedDim,
                    Wrap = WrapMode.Word
                });
            // Scrolls until the newest line - the last one added - is inside view.
            _linesScrollable.ScrollPosition = new Point(0, int.MaxValue);
        }
    }
}
