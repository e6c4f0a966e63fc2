/*
 * A panel whose content is rebuilt when another control changes size. The source width minus the
 * inset is mapped to an integer mode, and only when the mode changes are the shared item controls
 * detached and passed to the layout builder for new content.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;

namespace ShalePlugin.Core
{
    public class ShaleResponsivePanel : Panel
    {
        private readonly Control _widthSource;
        private readonly int _horizontalInset;
        private readonly IReadOnlyList<Control> _items;
        private readonly Func<int, int> _modeForWidth;
        private readonly Func<int, Control> _buildLayout;
        /// <summary>
        /// Starts at int.MinValue so the constructor's ApplyMode(initialMode) always builds a
        /// layout, unless initialMode is int.MinValue itself.
        /// </summary>
        private int _mode = int.MinValue;

        public ShaleResponsivePanel(Control widthSource, int horizontalInset, IReadOnlyList<Control> items, Func<int, int> modeForWidth, Func<int, Control> buildLayout, int initialMode)
        {
            _widthSource = widthSource;
            _horizontalInset = horizontalInset;
            _items = items;
            _modeForWidth = modeForWidth;
            _buildLayout = buildLayout;
            ApplyMode(initialMode);
            widthSource.SizeChanged += (sender, e) => Refresh();
        }

        private void Refresh()
        {
            // A zero or negative width, as before layout, is ignored so the mode is not chosen
            // from a meaningless size.
            if (_widthSource.Width <= 0)
            {
                return;
            }
            ApplyMode(_modeForWidth(_widthSource.Width - _horizontalInset));
        }

        private void ApplyMode(int mode)
        {
            if (mode == _mode)
            {
                return;
            }
            _mode = mode;
            foreach (Control item in _items)
            {
                // The same item instances are reused by every layout, so each is detached from its
                // old parent before the builder places it again.
                item.Detach();
            }
            Content = _buildLayout(mode);
        }
    }
}
