using System.Reflection;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;

namespace ShalePlugin.Core;

// Shared look of the Shale panels: colours, fonts, control treatments, icons
// and layout helpers, kept in one place so a colour or layout decision is
// made once and applies everywhere.
public static class ShaleStyle
{
    // Embedded resource name of the premade Shale panel icon (256x256 .ico).
    public const string PanelIconResourceName = "ShalePlugin.EmbeddedResources.plugin-utility.ico";

    // Opens the premade Shale panel icon. Returns a new stream each call so
    // the caller can dispose it independently of other consumers.
    public static Stream GetIconStream()
    {
        // GetManifestResourceStream returns null when no resource has exactly this name. Throwing
        // here makes a renamed or unembedded icon fail at first use instead of as a null stream
        // later.
        var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(PanelIconResourceName);
        if (stream is null)
            throw new InvalidOperationException(
                $"Embedded resource '{PanelIconResourceName}' was not found.");
        return stream;
    }

    public static class Colors
    {
        // Surfaces, step by step from the panel background (shallowest) to the
        // divider.
        public static Color Background => Color.FromRgb(0x272727);
        public static Color Section => Color.FromRgb(0x383838);
        public static Color Card => Color.FromRgb(0x303030);
        public static Color Border => Color.FromRgb(0x505050);
        public static Color Divider => Color.FromRgb(0x595959);

        // The single brand accent and its hover state.
        public static Color Accent => Color.FromRgb(0xD4451A);
        public static Color AccentHover => Color.FromRgb(0xE55527);

        // Text: muted (fields, secondary lines), label (captions), error.
        public static Color TextMuted => Color.FromRgb(0x909090);
        public static Color TextLabel => Color.FromRgb(0xC4C4C4);
        public static Color TextError => Color.FromRgb(0xFFA6A6);

        // Capture status and bubbles.
        public static Color StatusResolved => Color.FromRgb(0x5BBD80);
        public static Color BubbleOther => Color.FromRgb(0x2F2F2F);

        // Shale V2 palette. Callers opt in explicitly; the colours above stay
        // in use everywhere else.
        public static class V2
        {
            // Surfaces and hairlines.
            public static Color PanelBg => Color.FromRgb(0x1E1E1E);
            public static Color ContextBarBg => Color.FromRgb(0x232221);
            public static Color SectionBg => Color.FromRgb(0x3A3937);
            public static Color SectionLabel => Color.FromRgb(0xE9E9E9);
            public static Color CardBg => Color.FromRgb(0x333230);
            public static Color CardHairline => Color.FromRgb(0x3F3E3C);
            public static Color InputOutline => Color.FromRgb(0x4C4B4A);
            public static Color NeutralBtnBg => Color.FromRgb(0x4A4948);

            // Text, from primary down to micro-type.
            public static Color TextPrimary => Color.FromRgb(0xF0F0F0);
            public static Color TextSecondary => Color.FromRgb(0xDCDCDC);
            public static Color TextMuted => Color.FromRgb(0x9B9B9B);
            public static Color TextMutedDim => Color.FromRgb(0x8E8E8E);
            public static Color MetaTag => Color.FromRgb(0x7D7D7D);

            public static Color AccentOrange => Color.FromRgb(0xE04A1E);
            public static Color PrimaryBtnBg => Color.FromRgb(0xD8451B);
            // Count chips on section bars: orange on a brown-dark fill.
            public static Color ChipBg => Color.FromRgb(0x5A2116);
            public static Color ChipText => Color.FromRgb(0xFF5A2B);

            // Confirmation label and its pill; destructive action text.
            public static Color StatusOkFg => Color.FromRgb(0x8FD48F);
            public static Color StatusOkBg => Color.FromRgb(0x2F4A2F);
            public static Color Destructive => Color.FromRgb(0xD9534F);

            // List-row title text.
            public static Color ItemName => Color.FromRgb(0xECECEC);
            // The item-context bar's leading dot.
            public static Color ContextDot => Color.FromRgb(0x6D6D6D);
        }
    }

    public static class Fonts
    {
        public static Font Regular(float size) => Eto.Drawing.Fonts.Sans(size);
        public static Font Bold(float size) =>
            Eto.Drawing.Fonts.Sans(size, FontStyle.Bold);

        // The item-context bar's title: bold 12pt.
        public static Font ContextTitle => Bold(12);
    }

    // Button and hover treatments.
    public static class Buttons
    {
        // A button exactly as wide as its text: clearing the minimum size
        // drops the platform's default minimum button size.
        public static void FitToText(Button button) =>
            button.MinimumSize = Size.Empty;

        // Primary: orange fill, white text, brighter orange on hover.
        public static void ApplyPrimaryButtonV2Style(Button button)
        {
            button.TextColor = Eto.Drawing.Colors.White;
            FitToText(button);
            // Also sets the resting fill right away, so the button never shows the platform's
            // default background before the first hover.
            ApplyHoverBackground(
                button, ShaleStyle.Colors.V2.PrimaryBtnBg, ShaleStyle.Colors.V2.AccentOrange);
        }

        // Neutral: grey fill, secondary text.
        public static void ApplyNeutralButtonV2Style(Button button)
        {
            button.TextColor = ShaleStyle.Colors.V2.TextSecondary;
            FitToText(button);
            ApplyHoverBackground(
                button, ShaleStyle.Colors.V2.NeutralBtnBg, ShaleStyle.Colors.V2.InputOutline);
        }

        // Icon-gallery cell hover: transparent to faint white wash.
        public static void ApplyGalleryCellHoverStyle(Control control) =>
            ApplyHoverBackground(
                control, Eto.Drawing.Colors.Transparent, new Color(1f, 1f, 1f, 0.06f));

        // Flat button treatment: the accent brightens on hover.
        public static void ApplyFlatButtonStyle(Button button)
        {
            button.TextColor = Eto.Drawing.Colors.White;
            FitToText(button);
            ApplyHoverBackground(button, ShaleStyle.Colors.Accent,
                ShaleStyle.Colors.AccentHover);
        }

        // Gives a normal-colour background a cheap hover treatment by
        // swapping it on mouse enter and leave.
        public static void ApplyHoverBackground(Control control, Color normal, Color hover)
        {
            // The resting colour is applied now, not on first MouseLeave. If this runs twice on
            // one control, both pairs of handlers stay attached. The later pair runs last, so its
            // colours win.
            control.BackgroundColor = normal;
            control.MouseEnter += (_, _) => control.BackgroundColor = hover;
            control.MouseLeave += (_, _) => control.BackgroundColor = normal;
        }
    }

    // V2 content cards/dividers. These consume the same ShaleStyle.Colors.V2
    // palette as ShaleStyle.Buttons.
    public static class Cards
    {
        // Card: a 1px hairline frame around a padded card fill.
        public static Control MakeHairlineCard(Control content, Padding innerPadding)
        {
            // The outer fill shows only through the 1px padding below, so it reads as the border.
            // The inner CardBg panel covers everything else.
            var frame = new Panel { BackgroundColor = ShaleStyle.Colors.V2.CardHairline };
            frame.Content = new TableLayout
            {
                Padding = new Padding(1),
                Rows =
                {
                    new TableRow(new TableCell(new Panel
                    {
                        BackgroundColor = ShaleStyle.Colors.V2.CardBg,
                        Content = new TableLayout { Padding = innerPadding,
                            Rows = { new TableRow(new TableCell(content)) } }
                    })),
                },
            };
            return frame;
        }

        // Section header: bold 10pt label on the section bar. For bars that
        // carry a count chip or trailing action, use MakeSectionLabelWithChip.
        public static Control MakeV2SectionHeader(string text) =>
            MakeSectionLabelWithChip(text, chip: null);

        // Section bar with an optional chip after the label and an optional
        // trailing control. Chip first, then the stretching gap, then the
        // trailing control, which always sits at the bar's trailing edge.
        public static Control MakeSectionLabelWithChip(
            string text, Control chip, Control trailing = null)
        {
            var label = new Label
            {
                Text = text,
                TextColor = ShaleStyle.Colors.V2.SectionLabel,
                Font = ShaleStyle.Fonts.Bold(10),
                VerticalAlignment = VerticalAlignment.Top,
            };

            // Cell order is label, optional chip, stretching gap, optional trailing. Without a
            // chip, the gap follows the label directly.
            var row = new TableRow(new TableCell(label));
            if (chip is not null)
                row.Cells.Add(chip);
            // This is the only scaled cell, so it takes all spare width. That keeps the label and
            // chip at their natural widths and pushes the trailing control to the right edge.
            row.Cells.Add(new TableCell(null, true));
            if (trailing is not null)
                row.Cells.Add(trailing);

            var bar = new Panel { BackgroundColor = ShaleStyle.Colors.V2.SectionBg };
            // The 12px spacing separates each pair of cells horizontally.
            bar.Content = new TableLayout(row) { Padding = ShaleStyle.Spacing.HeaderPadding, Spacing = new Size(12, 0) };
            return bar;
        }

        // Title label for the context bar: bold 12pt primary text, word-wrapped.
        public static Label MakeContextTitle()
        {
            return new Label
            {
                TextColor = ShaleStyle.Colors.V2.TextPrimary,
                Font = ShaleStyle.Fonts.ContextTitle,
                VerticalAlignment = VerticalAlignment.Top,
                Wrap = WrapMode.Word,
            };
        }

        // The context bar: dark fill, 20/14 padding, content from the caller.
        public static Control MakeContextBar(Control content) =>
            new Panel
            {
                BackgroundColor = ShaleStyle.Colors.V2.ContextBarBg,
                Content = new TableLayout
                {
                    Padding = new Padding(20, 14),
                    Rows = { new TableRow(new TableCell(content)) },
                },
            };

        // Sticky summary + primary action. The summary takes the left stretch
        // (wrapping if the line is long); the action stays parked at the
        // trailing edge.
        public static Control MakeFooterBar(Label summary, Control action)
        {
            // This changes the caller's label in place, so any Wrap or alignment set on it before
            // this call is overwritten.
            summary.Wrap = WrapMode.Word;
            summary.VerticalAlignment = VerticalAlignment.Top;

            return MakeContextBar(new TableLayout
            {
                Spacing = new Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(summary, true),
                        new TableCell(action)),
                },
            });
        }

        // Count chip: orange count text on a brown-dark fill. The label is
        // handed out so callers can keep updating the count in place.
        public static Panel MakeCountChip(out Label countLabel)
        {
            var count = new Label
            {
                TextColor = ShaleStyle.Colors.V2.ChipText,
                Font = ShaleStyle.Fonts.Bold(9),
            };
            // The same Label instance sits inside the chip. Setting countLabel.Text later updates
            // the chip without rebuilding it.
            countLabel = count;
            return new Panel
            {
                BackgroundColor = ShaleStyle.Colors.V2.ChipBg,
                Content = new TableLayout
                {
                    Padding = new Padding(8, 3),
                    Rows = { new TableRow(new TableCell(count)) },
                },
            };
        }

        // Applies the standard section gutter to a simple wrapped control.
        public static Control WrapPadded(Control content, Padding padding) =>
            new TableLayout
            {
                Padding = padding,
                Rows = { new TableRow(new TableCell(content)) },
            };

        // A 1px hairline divider.
        public static Control MakeHairlineDivider() =>
            new Panel { BackgroundColor = ShaleStyle.Colors.V2.CardHairline, Height = 1 };
    }

    public static class Images
    {
        // The panel's primary logo ships as an embedded resource rather than a
        // loose file.
        public const string PrimaryLogoResourceName =
            "ShalePlugin.Resources.Logos.ShalePrimaryLogo-Color-DarkMode.png";

        public const string GridCaptureIcon = "shale-grid-capture.png";
        public const string SplineCaptureIcon = "shale-spline-capture.png";
        public const string CameraAtViewportIcon = "shale-camera-viewport.png";
        public const string CameraAtSelectionIcon = "shale-camera-selection.png";

        private const string LogosResourcePrefix = "ShalePlugin.Resources.Logos.";

        // Opacity of a dimmed icon.
        private const float DimmedOpacity = 0.35f;

        // Loads the primary logo already resampled for the current screen --
        // use this for icons drawn at a fixed size, which blur otherwise.
        public static Icon GetPrimaryLogo(int width, int height)
        {
            // The bitmap is built at physical pixels, and the Icon is told the scale, so it still
            // lays out at width x height logical units. Example: 24x24 at scale 1.5 gives a 36x36
            // bitmap.
            var scale = ScreenScale;
            return new Icon(scale, ResampleForScreen(PrimaryLogoResourceName, width, height, scale));
        }

        // The assembly resource name under which a Logo embeds `fileName`.
        public static string GetLogosResourceName(string fileName) =>
            $"{LogosResourcePrefix}{fileName}";

        // Loads a logos file resampled for the current screen (the same sharp
        // downscale GetPrimaryLogo does), dimmed when asked.
        public static Icon GetIcon(string fileName, int size, bool dimmed = false)
        {
            var scale = ScreenScale;
            var bitmap = ResampleForScreen(
                GetLogosResourceName(fileName), size, size, scale);
            if (dimmed)
                Fade(bitmap, DimmedOpacity);
            return new Icon(scale, bitmap);
        }

        // Bitmaps are scaled down to their target pixel size up front, since
        // a widget resizing a raw high-resolution bitmap itself comes out
        // visibly blurrier.
        private static float ScreenScale =>
            Math.Max(1, Screen.PrimaryScreen.LogicalPixelSize);

        /// <summary>
        /// Ceiling rounds partial pixels up. Example: 25 at scale 1.25 is 31.25, which becomes 32.
        /// </summary>
        private static Bitmap ResampleForScreen(
            string resourceName, int width, int height, float scale) =>
            Resample(resourceName,
                (int)Math.Ceiling(width * scale),
                (int)Math.Ceiling(height * scale));

        // Scales the bitmap's existing alpha channel down uniformly, making
        // the whole icon read as lighter/more transparent.
        private static void Fade(Bitmap bitmap, float opacity)
        {
            // One lock covers the whole pass. Only alpha changes; colour channels stay as they
            // are.
            using var data = bitmap.Lock();
            for (var y = 0; y < bitmap.Height; y++)
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var pixel = data.GetPixel(x, y);
                    // Alpha is a 0..1 float. Opaque 1.0 becomes 0.35, fully transparent stays 0.
                    // Fading the same bitmap twice compounds: 0.35 × 0.35 ≈ 0.12.
                    pixel.A *= opacity;
                    data.SetPixel(x, y, pixel);
                }
        }

        private static Bitmap Resample(string resourceName, int width, int height)
        {
            // The stream and the source bitmap are disposed on return. The resized bitmap built
            // from them is returned, so only that one outlives this method.
            using var stream = GetResourceStream(resourceName);
            using var source = new Bitmap(stream);
            return new Bitmap(source, width, height, ImageInterpolation.High);
        }

        private static Stream GetResourceStream(string resourceName)
        {
            var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(resourceName);
            if (stream is null)
                throw new InvalidOperationException(
                    $"Embedded resource '{resourceName}' was not found.");
            return stream;
        }
    }

    public static class Labels
    {
        // A small, greyed-out label.
        public static Label Muted(string text) =>
            new()
            {
                Text = text,
                TextColor = ShaleStyle.Colors.TextMuted,
                Font = ShaleStyle.Fonts.Regular(9),
                VerticalAlignment = VerticalAlignment.Top,
            };
    }

    public static class Layouts
    {
        // Width reserved for a vertical scrollbar: the stock ~17px desktop
        // scrollbar plus a small cushion.
        public const int ScrollbarAllowance = 20;

        // Flows items across the widest row they can actually fill, given
        // the panel's current width. Re-fits whenever that width changes, so
        // cells widen/narrow and join/leave columns rather than merely
        // stretching into dead space on a wide panel.
        //
        // horizontalInset is the section's own left+right padding from
        // whatever container widthSource belongs to — included here so
        // columns measure against the space cells actually get, not the
        // wider raw panel width.
        public static Control MakeFlowGrid(
            Control widthSource,
            int horizontalInset,
            IReadOnlyList<Control> items,
            int minItemWidth,
            int spacing,
            params int[] columnOptions)
            => new ShaleResponsivePanel(
                widthSource,
                horizontalInset,
                items,
                width => ShaleFlowColumns.Fit(width, minItemWidth, spacing, columnOptions),
                columns => BuildGrid(items, columns, spacing),
                initialMode: columnOptions.Max());

        // Lays out a label, a field and an optional trailing control on one
        // row, moving the field onto its own row underneath once the panel is
        // narrower than stackBelowWidth.
        public static Control MakeStackingRow(
            Control widthSource,
            int horizontalInset,
            int stackBelowWidth,
            Control label,
            Control field,
            Control trailing = null,
            int spacing = 12)
        {
            var items = trailing is null ? new[] { label, field } : new[] { label, field, trailing };
            // The fit maps width to 1 (stacked) or 0 (inline). Example: with stackBelowWidth 320,
            // width 319 stacks and 320 stays inline. The fallback of 0 shows the inline row.
            return new ShaleResponsivePanel(
                widthSource,
                horizontalInset,
                items,
                width => width < stackBelowWidth ? 1 : 0,
                stacked => stacked == 1
                    ? BuildStackedRow(label, field, trailing, spacing)
                    : BuildInlineRow(label, field, trailing, spacing),
                initialMode: 0);
        }

        /// <summary>
        /// The empty scaled cell takes the spare width, so the label and control stay at their
        /// natural widths on the left.
        /// </summary>
        public static Control MakeLabelledControl(string label, Control control) =>
            new TableLayout
            {
                Spacing = new Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(ShaleStyle.Labels.Muted(label)),
                        new TableCell(control),
                        new TableCell(null, true)),
                },
            };

        /// <summary>
        /// Example: 5 items in 3 columns gives rows [a,b,c] and [d,e,empty]. Empty cells are scaled
        /// too, so the last row's cells keep the same widths as the rows above. columns must be at
        /// least 1; with 0 the row loop never advances.
        /// </summary>
        private static Control BuildGrid(
            IReadOnlyList<Control> items, int columns, int spacing)
        {
            var layout = new TableLayout { Spacing = new Size(spacing, spacing) };
            for (var start = 0; start < items.Count; start += columns)
            {
                var row = new TableRow();
                for (var column = 0; column < columns; column++)
                {
                    var index = start + column;
                    row.Cells.Add(new TableCell(index < items.Count ? items[index] : null, true));
                }
                layout.Rows.Add(row);
            }
            return layout;
        }

        private static Control BuildInlineRow(
            Control label, Control field, Control trailing, int spacing)
        {
            // Only the field stretches; the label and trailing control keep their natural widths.
            var rowItems = new List<TableCell> { label, new TableCell(field, true) };
            if (trailing is not null)
                rowItems.Add(trailing);
            return new TableLayout(new TableRow(rowItems))
            {
                Spacing = new Size(spacing, 0),
            };
        }

        private static Control BuildStackedRow(
            Control label, Control field, Control trailing, int spacing)
        {
            // The scaled label pushes the trailing control to the right of the top row. The field
            // gets its own row underneath, 4px lower.
            var topItems = new List<TableCell> { new(label, true) };
            if (trailing is not null)
                topItems.Add(trailing);

            return new TableLayout
            {
                Spacing = new Size(0, 4),
                Rows =
                {
                    new TableRow(new TableCell(
                        new TableLayout(new TableRow(topItems))
                        {
                            Spacing = new Size(spacing, 0),
                        })),
                    new TableRow(new TableCell(field)),
                },
            };
        }
    }

    public static class Spacing
    {
        public const int XXS = 2;
        public const int XS = 4;
        public const int S = 8;
        public const int M = 10;
        public const int L = 12;
        public const int XL = 16;

        /// <summary>
        /// Horizontal 16, vertical 10, the same as the section bar padding.
        /// </summary>
        public static Padding HeaderPadding => new(XL, M);
    }

    public static class Windows
    {
        /// <summary>
        /// DWMWINDOWATTRIBUTE ids passed straight to DwmSetWindowAttribute.
        /// </summary>
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaCaptionColor = 35;
        private const int DwmwaTextColor = 36;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            nint hwnd, int attribute, ref int value, int size);

        // Makes a window's title bar background and text follow ShaleStyle's
        // palette rather than the OS default. DWMWA_CAPTION_COLOR/TEXT_COLOR
        // only exist on Windows 11 -- on older Windows the caption call fails
        // and we fall back to the widely-supported dark-title-bar attribute
        // instead, which at least gets a dark caption.
        public static void ApplyDarkTitleBar(nint windowHandle)
        {
            // Skipping non-Windows means dwmapi.dll is never loaded on platforms that lack it.
            if (windowHandle == nint.Zero || !ShalePlatform.IsWindows)
                return;

            try
            {
                var captionColor = ToColorRef(ShaleStyle.Colors.Background);
                // A return of 0 (S_OK) means the caption colour took. In that case only the text
                // colour follows, and the dark-mode attribute is skipped.
                if (DwmSetWindowAttribute(windowHandle, DwmwaCaptionColor, ref captionColor,
                        sizeof(int))
                    == 0)
                {
                    var textColor = ToColorRef(Eto.Drawing.Colors.White);
                    DwmSetWindowAttribute(windowHandle, DwmwaTextColor, ref textColor, sizeof(int));
                    return;
                }

                // Reached only when the caption call returned a failure code.
                var useDarkMode = 1;
                DwmSetWindowAttribute(windowHandle, DwmwaUseImmersiveDarkMode, ref useDarkMode,
                    sizeof(int));
            }
            catch (Exception)
            {
                // DWM attributes are cosmetic; never fail window setup over them.
            }
        }

        // DWM expects COLORREF byte order (0x00BBGGRR), not RGB.
        private static int ToColorRef(Color color)
        {
            // The channels are 0..1 floats. Red goes in the low byte, blue in bits 16-23. Example:
            // white is 0x00FFFFFF.
            var red = (int)(color.R * 255);
            var green = (int)(color.G * 255);
            var blue = (int)(color.B * 255);
            return (blue << 16) | (green << 8) | red;
        }
    }
}
