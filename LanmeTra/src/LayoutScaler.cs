/*
 * Rescales every control on a registered form in proportion to the form's client size. Register
 * records the design size and, for each descendant control, its bounds and font size at that
 * moment, then hooks Load and Resize to ApplyScale. ApplyScale derives separate horizontal and
 * vertical factors from the current client size and walks the control tree. Every pass starts from
 * the recorded originals, so repeated resizes don't accumulate rounding. The static dictionary
 * keeps each form's data until Unregister is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeTra
{
    internal static class LayoutScaler
    {
        /// <summary>
        /// Holds one DesignInfo per registered form. The form and its controls stay referenced as
        /// keys until Unregister removes the entry.
        /// </summary>
        private static readonly Dictionary<Form, DesignInfo> _designs = new Dictionary<Form, DesignInfo>();

        private sealed class DesignInfo
        {
            public int DesignWidth;
            public int DesignHeight;
            public Dictionary<Control, Rectangle> OriginalBounds = new Dictionary<Control, Rectangle>();
            public Dictionary<Control, float> OriginalFontSizes = new Dictionary<Control, float>();
            /// <summary>
            /// -1 means no splitter was recorded; splitters are moved only when this is above zero.
            /// </summary>
            public int OriginalSplitterDistance = -1;
        }

        /// <summary>
        /// Controls must already be created and placed when this is called, because their current
        /// bounds become the design originals. Controls added later have no entry and are never
        /// moved or resized.
        /// </summary>
        public static void Register(Form form, int designWidth, int designHeight)
        {
            if (form == null) return;
            DesignInfo info = new DesignInfo();
            info.DesignWidth = designWidth;
            info.DesignHeight = designHeight;
            SaveOriginalBounds(form, info);
            _designs[form] = info;
            form.Resize += delegate { ApplyScale(form); };
            form.Load += delegate { ApplyScale(form); };
        }

        /// <summary>
        /// Only one splitter distance is stored per form, and ApplyScale applies it to every
        /// SplitContainer it finds.
        /// </summary>
        public static void Register(Form form, int designWidth, int designHeight, SplitContainer split)
        {
            Register(form, designWidth, designHeight);
            DesignInfo info;
            if (_designs.TryGetValue(form, out info) && split != null)
            {
                info.OriginalSplitterDistance = split.SplitterDistance;
            }
        }

        private static void SaveOriginalBounds(Control parent, DesignInfo info)
        {
            foreach (Control c in parent.Controls)
            {
                info.OriginalBounds[c] = c.Bounds;
                if (c.Font != null) info.OriginalFontSizes[c] = c.Font.Size;
                // Recursing records nested controls too, such as those inside panels or split
                // panels.
                SaveOriginalBounds(c, info);
            }
        }

        public static void ApplyScale(Form form)
        {
            DesignInfo info;
            if (!_designs.TryGetValue(form, out info)) return;
            // Guards the divisions below against a zero or negative design size.
            if (info.DesignWidth <= 0 || info.DesignHeight <= 0) return;

            // With a design of 800x600 and a client area of 1200x600, scaleX is 1.5, scaleY is 1.0
            // and uniformScale is 1.0. Layout stretches horizontally while fonts keep their size.
            float scaleX = (float)form.ClientSize.Width / info.DesignWidth;
            float scaleY = (float)form.ClientSize.Height / info.DesignHeight;
            float uniformScale = Math.Min(scaleX, scaleY);

            ApplyScaleRecursive(form, info, uniformScale, scaleX, scaleY);
        }

        private static void ApplyScaleRecursive(Control parent, DesignInfo info, float uniformScale, float sx, float sy)
        {
            foreach (Control c in parent.Controls)
            {
                Rectangle orig;
                if (info.OriginalBounds.TryGetValue(c, out orig))
                {
                    int newX = (int)(orig.X * sx);
                    int newY = (int)(orig.Y * sy);
                    // Positions and sizes are truncated, and sizes never drop below 10 pixels, so
                    // controls don't vanish in very small windows.
                    int newW = Math.Max(10, (int)(orig.Width * sx));
                    int newH = Math.Max(10, (int)(orig.Height * sy));
                    c.SetBounds(newX, newY, newW, newH, BoundsSpecified.All);
                }

                float origSize;
                if (info.OriginalFontSizes.TryGetValue(c, out origSize) && origSize > 0f)
                {
                    // Fonts use the smaller factor so text fits both ways, with a floor of 5
                    // points; a 9-point font at factor 0.5 becomes 5, not 4.5.
                    float newSize = Math.Max(5, origSize * uniformScale);
                    // Changes of 0.3 points or less are skipped to avoid building a new Font on
                    // every small resize. The new font keeps the current family and style.
                    if (c.Font != null && Math.Abs(c.Font.Size - newSize) > 0.3f)
                    {
                        FontStyle style = c.Font.Style;
                        c.Font = new Font(c.Font.FontFamily, newSize, style);
                    }
                }

                // Scala anche la posizione dello splitter
                if (c is SplitContainer)
                {
                    SplitContainer sc = (SplitContainer)c;
                    if (info.OriginalSplitterDistance > 0)
                    {
                        // The stored distance is scaled by the vertical factor sy only.
                        sc.SplitterDistance = (int)(info.OriginalSplitterDistance * sy);
                    }
                }

                if (c.HasChildren)
                {
                    ApplyScaleRecursive(c, info, uniformScale, sx, sy);
                }
            }
        }

        /// <summary>
        /// The handlers added by Register stay attached, but ApplyScale then returns at once
        /// because the form is no longer found.
        /// </summary>
        public static void Unregister(Form form)
        {
            _designs.Remove(form);
        }
    }
}
