/*
 * Builds a collapsible section as two separate pieces: the Header control, which the owner places
 * in its own layout, and the caller's body control, which the section only shows or hides. A click
 * on the header's toggle area flips Expanded, which sets the caret glyph and the body's visibility
 * together, and then raises Toggled with the new state. Setting Expanded from code changes the
 * caret and visibility the same way but does not raise Toggled.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace ShalePlugin.Core
{
    /// <summary>
    /// A flat, no-border expander: a header row (chevron + title + the
    /// owner's accessory controls + summary) toggling a body.
    /// </summary>
    public class ShaleCollapsibleSection
    {
        /// <summary>
        /// Its text always matches _expanded, because only the Expanded setter writes it.
        /// </summary>
        private readonly Label _caret;
        /// <summary>
        /// The section never adds this control to a layout; the owner places it, and the section
        /// only switches its Visible flag.
        /// </summary>
        private readonly Control _body;
        private bool _expanded;

        public ShaleCollapsibleSection(
            string title,
            Control body,
            bool expanded,
            Control titleAccessory = null,
            Control trailing = null)
        {
            _body = body;
            _caret = new Label
            {
                TextColor = ShaleStyle.Colors.TextMuted,
                Font = ShaleStyle.Fonts.Regular(8),
                VerticalAlignment = VerticalAlignment.Top
            };
            Summary = new Label
            {
                TextColor = ShaleStyle.Colors.V2.TextMutedDim,
                Font = ShaleStyle.Fonts.Regular(9),
                VerticalAlignment = VerticalAlignment.Top
            };

            // The inner row holds the caret, the title, the optional accessory, an empty scaling
            // cell and the summary. The scaling cell takes the spare width, so the summary sits at
            // the right edge.
            var header = new TableRow(
                new TableCell(_caret),
                new TableCell(new Label
                {
                    Text = title,
                    TextColor = ShaleStyle.Colors.V2.SectionLabel,
                    Font = ShaleStyle.Fonts.Bold(10)
                }));
            if (titleAccessory != null)
                header.Cells.Add(titleAccessory);
            header.Cells.Add(new TableCell(null, true));
            header.Cells.Add(Summary);

            // Only this panel has the click handler, so a trailing control in the outer row can be
            // clicked without toggling the section.
            var toggleArea = new Panel
            {
                BackgroundColor = ShaleStyle.Colors.V2.SectionBg,
                Cursor = Cursors.Pointer,
                // The whole header row toggles; the caret is just the indicator.
                Content = new TableLayout(header)
                {
                    Spacing = new Size(8, 0)
                }
            };
            toggleArea.MouseUp += (sender, e) => Toggle();

            var headerRow = new TableRow(new TableCell(toggleArea, scaleWidth: true));
            if (trailing != null)
                headerRow.Cells.Add(trailing);
            Header = new Panel
            {
                BackgroundColor = ShaleStyle.Colors.V2.SectionBg,
                Content = new TableLayout(headerRow)
                {
                    Padding = ShaleStyle.Spacing.HeaderPadding,
                    Spacing = new Size(8, 0)
                }
            };

            // Assigning through the setter, rather than to _expanded, gives the caret its first
            // glyph and sets the body's visibility. Assigning the field alone would leave the
            // caret empty.
            Expanded = expanded;
        }

        public Control Header { get; }

        /// <summary>
        /// The right-aligned summary label in the header row. Callers set Text.
        /// </summary>
        public Label Summary { get; }

        /// <summary>
        /// Fires with the new state after a header click toggles the section.
        /// </summary>
        public event Action<bool> Toggled;

        public bool Expanded
        {
            get => _expanded;
            set
            {
                _expanded = value;
                _caret.Text = value ? "▼" : "▶";
                _body.Visible = value;
            }
        }

        private void Toggle()
        {
            // The state changes before Toggled fires, so a handler that reads Expanded sees the
            // same value as its argument.
            Expanded = !Expanded;
            Toggled?.Invoke(Expanded);
        }
    }
}
