/*
 * Rescales the descendants of a Windows Forms form in proportion to its client size, measured
 * against a base size. The constructor walks the control tree once and records original sizes,
 * font sizes, margins, padding, list item heights, table row and column sizes, and split container
 * settings. Apply works out a clamped factor and rewrites the recorded values from those
 * originals, so repeated calls never compound rounding. Controls added after construction are not
 * tracked. A reentrancy flag makes any nested call to Apply during a rewrite return at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed class ResponsiveUiScaler
    {
        private sealed class ControlMetric
        {
            public Control Control;
            public int Width;
            public int Height;
            public float FontSize;
            public Padding Margin;
            public Padding Padding;
            public int ListItemHeight;
        }

        private sealed class TableMetric
        {
            public TableLayoutPanel Table;
            public float[] Rows;
            public float[] Columns;
        }

        private sealed class SplitMetric
        {
            public SplitContainer Split;
            public int SplitterDistance;
            public int Panel1MinSize;
            public int Panel2MinSize;
        }

        private readonly Form _form;
        private readonly int _baseWidth;
        private readonly int _baseHeight;
        private bool _applying;
        private readonly List<ControlMetric> _controls = new List<ControlMetric>();
        private readonly List<TableMetric> _tables = new List<TableMetric>();
        private readonly List<SplitMetric> _splits = new List<SplitMetric>();
        private float _scale = 1f;

        public ResponsiveUiScaler(Form form, int baseWidth, int baseHeight)
        {
            _form = form;
            // Clamping both base sizes to at least 1 keeps the divisions in Apply from dividing by
            // zero.
            _baseWidth = Math.Max(1, baseWidth);
            _baseHeight = Math.Max(1, baseHeight);
            Capture(form);
        }

        public float ScaleFactor { get { return _scale; } }

        /// <summary>
        /// Rounds to the nearest integer and never returns less than 1. For example, 10 at scale
        /// 0.38 gives 4, and 0 gives 1.
        /// </summary>
        public int Scale(int value)
        {
            return Math.Max(1, (int)Math.Round(value * _scale));
        }

        public void Apply()
        {
            // A minimized form is skipped so the scale is not recomputed from its minimized client
            // size.
            if (_applying || _form.IsDisposed || _form.WindowState == FormWindowState.Minimized)
                return;
            // The smaller ratio is used so content fits both dimensions. For example, base
            // 1000x700 at a client size of 800x700 gives min(0.8, 1.0) = 0.8.
            var raw = Math.Min(
                _form.ClientSize.Width / (float)_baseWidth,
                _form.ClientSize.Height / (float)_baseHeight);
            // The factor is clamped to 0.38–1.35, and changes under 0.015 return early, which
            // avoids rebuilding every font on small resizes.
            var next = Math.Max(0.38f, Math.Min(1.35f, raw));
            if (Math.Abs(next - _scale) < 0.015f)
                return;
            _applying = true;
            _scale = next;
            _form.SuspendLayout();
            try
            {
                foreach (var item in _tables)
                {
                    // Only Absolute row and column styles are scaled, each with a floor of 16.
                    // Both bounds are checked, so styles added since capture are left alone.
                    for (var i = 0; i < item.Rows.Length && i < item.Table.RowStyles.Count; i++)
                        if (item.Table.RowStyles[i].SizeType == SizeType.Absolute)
                            item.Table.RowStyles[i].Height = Math.Max(16, item.Rows[i] * next);
                    for (var i = 0; i < item.Columns.Length && i < item.Table.ColumnStyles.Count; i++)
                        if (item.Table.ColumnStyles[i].SizeType == SizeType.Absolute)
                            item.Table.ColumnStyles[i].Width = Math.Max(16, item.Columns[i] * next);
                }
                foreach (var metric in _splits)
                {
                    if (metric.Split.IsDisposed) continue;
                    // Minimum panel sizes never drop below 60 pixels, whatever the scale.
                    var panel1Min = Math.Max(60, (int)Math.Round(metric.Panel1MinSize * next));
                    var panel2Min = Math.Max(60, (int)Math.Round(metric.Panel2MinSize * next));
                    metric.Split.Panel1MinSize = panel1Min;
                    metric.Split.Panel2MinSize = panel2Min;
                    var axis = metric.Split.Orientation == Orientation.Vertical
                        ? metric.Split.Width : metric.Split.Height;
                    // The largest distance that still leaves panel 2 its minimum size. If the
                    // container is too small for that, it falls back to panel1Min. For example, a
                    // vertical split 500 wide with panel2Min 60 and a 4-pixel splitter gives 436,
                    // so a captured distance of 600 at 0.8 (480) is clamped to 436.
                    var maxDistance = Math.Max(panel1Min,
                        axis - panel2Min - metric.Split.SplitterWidth);
                    var distance = Math.Max(panel1Min, Math.Min(maxDistance,
                        (int)Math.Round(metric.SplitterDistance * next)));
                    // The setter can reject a distance the container cannot hold. Any exception
                    // here is caught, so the remaining splits and controls are still processed.
                    try { metric.Split.SplitterDistance = distance; }
                    catch { }
                }
                foreach (var item in _controls)
                {
                    var c = item.Control;
                    if (c.IsDisposed) continue;
                    c.Margin = ScalePadding(item.Margin, next);
                    c.Padding = ScalePadding(item.Padding, next);
                    // FontSize is 0 when no font was captured. Otherwise a new font keeps the
                    // current family and style, with a floor of 6.5 points.
                    if (item.FontSize > 0.1f)
                        c.Font = new Font(c.Font.FontFamily,
                            Math.Max(6.5f, item.FontSize * next), c.Font.Style);
                    // Width and height are set only for undocked controls or children of a
                    // FlowLayoutPanel, with floors of 18 and 16. For other docked controls,
                    // docking decides the size.
                    if (c.Parent is FlowLayoutPanel || c.Dock == DockStyle.None)
                    {
                        c.Width = Math.Max(18, (int)Math.Round(item.Width * next));
                        c.Height = Math.Max(16, (int)Math.Round(item.Height * next));
                    }
                    var list = c as ListBox;
                    if (list != null && item.ListItemHeight > 0)
                        list.ItemHeight = Math.Max(14, (int)Math.Round(item.ListItemHeight * next));
                }
                _form.PerformLayout();
            }
            finally
            {
                // Runs in finally, so layout resumes and the reentrancy flag clears even if
                // scaling throws.
                _form.ResumeLayout(true);
                _applying = false;
            }
        }

        /// <summary>
        /// Recurses depth first, recording each child before its own children. The root passed in
        /// is not recorded, only its descendants.
        /// </summary>
        private void Capture(Control root)
        {
            foreach (Control c in root.Controls)
            {
                _controls.Add(new ControlMetric
                {
                    Control = c,
                    Width = c.Width,
                    Height = c.Height,
                    FontSize = c.Font == null ? 0 : c.Font.Size,
                    Margin = c.Margin,
                    Padding = c.Padding,
                    ListItemHeight = c is ListBox ? ((ListBox)c).ItemHeight : 0
                });
                var table = c as TableLayoutPanel;
                if (table != null)
                {
                    var rows = new float[table.RowStyles.Count];
                    var columns = new float[table.ColumnStyles.Count];
                    for (var i = 0; i < rows.Length; i++) rows[i] = table.RowStyles[i].Height;
                    for (var i = 0; i < columns.Length; i++) columns[i] = table.ColumnStyles[i].Width;
                    _tables.Add(new TableMetric { Table = table, Rows = rows, Columns = columns });
                }
                var split = c as SplitContainer;
                if (split != null)
                {
                    _splits.Add(new SplitMetric
                    {
                        Split = split,
                        SplitterDistance = split.SplitterDistance,
                        Panel1MinSize = split.Panel1MinSize,
                        Panel2MinSize = split.Panel2MinSize
                    });
                }
                Capture(c);
            }
        }

        /// <summary>
        /// Each side is rounded separately and never goes below zero.
        /// </summary>
        private static Padding ScalePadding(Padding value, float scale)
        {
            return new Padding(
                Math.Max(0, (int)Math.Round(value.Left * scale)),
                Math.Max(0, (int)Math.Round(value.Top * scale)),
                Math.Max(0, (int)Math.Round(value.Right * scale)),
                Math.Max(0, (int)Math.Round(value.Bottom * scale)));
        }
    }
}
