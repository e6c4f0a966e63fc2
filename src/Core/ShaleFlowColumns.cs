namespace ShalePlugin.Core
{
    /// <summary>
    /// Responsive grid math for a flow of items: picks a column count from a
    /// set of discrete options and a shared item width for it.
    /// </summary>
    public static class ShaleFlowColumns
    {
        // The widest candidate that fits at the minimum item width; fall back to
        // the narrowest candidate when none fits.
        public static int Fit(int availableWidth, int minItemWidth, int spacing, params int[] columnOptions)
        {
            // For example, width 500, min 150, spacing 10, options {2,3,4}: 3 needs 470 and fits,
            // 4 needs 630 and doesn't, so the result is 3. With no options, int.MaxValue is
            // returned.
            var narrowest = int.MaxValue;
            var best = 0;
            foreach (var columns in columnOptions)
            {
                narrowest = System.Math.Min(narrowest, columns);
                if (columns > best && RequiredWidth(columns, minItemWidth, spacing) <= availableWidth)
                    best = columns;
            }

            return best > 0 ? best : narrowest;
        }

        public static int RequiredWidth(int columns, int itemWidth, int spacing) =>
            columns * itemWidth + (columns - 1) * spacing;

        // One shared width so flows never leave a ragged right edge.
        public static int ItemWidth(int availableWidth, int columns, int spacing, int minItemWidth, int maxItemWidth)
        {
            // Max(1, columns) avoids division by zero. Integer division floors, so for example
            // (500 - 20) / 3 = 160, with any remainder left at the right. The clamp can give more
            // than fits when minItemWidth exceeds the computed width.
            var width = (availableWidth - (columns - 1) * spacing) / System.Math.Max(1, columns);
            return System.Math.Max(minItemWidth, System.Math.Min(maxItemWidth, width));
        }
    }
}
