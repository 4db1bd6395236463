using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// A button whose only content is a transport glyph, drawn in ForeColor and scaled to the
    /// client size. Back10 and Forward10 add "10" in the button's Font.
    /// </summary>
    internal sealed class IconButton : Button
    {
        private readonly PlayerIcon _icon;

        public IconButton(PlayerIcon icon)
        {
            _icon = icon;
            // The caption stays empty so the base paint draws only the button face and the glyph
            // is the whole content.
            Text = "";
            Size = new Size(42, 28);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The glyph box is half the shorter client side and never under 6 px. For the default
            // 42 x 28 button that is 14 px, so half is 7.
            float size = Math.Max(6f, Math.Min(ClientSize.Width, ClientSize.Height) * 0.5f);
            float cx = ClientSize.Width / 2f;
            float cy = ClientSize.Height / 2f;
            float half = size / 2f;
            using (SolidBrush brush = new SolidBrush(Enabled ? ForeColor : SystemColors.GrayText))
            {
                switch (_icon)
                {
                    case PlayerIcon.Play:
                        // The triangle runs from its flat side to 1.8 x half past it, so shifting
                        // the flat side 0.8 x half left spans cx - 0.8h to cx + h and centres it.
                        g.FillPolygon(brush, Triangle(cx - half * 0.8f, cy, half, true));
                        break;
                    case PlayerIcon.Pause:
                        g.FillRectangle(brush, cx - half, cy - half, size * 0.35f, size);
                        g.FillRectangle(brush, cx + half - size * 0.35f, cy - half, size * 0.35f, size);
                        break;
                    case PlayerIcon.Stop:
                        g.FillRectangle(brush, cx - half, cy - half, size, size);
                        break;
                    case PlayerIcon.Restart:
                        g.FillRectangle(brush, cx - half, cy - half, size * 0.2f, size);
                        g.FillPolygon(brush, Triangle(cx + half, cy, half, false));
                        break;
                    case PlayerIcon.Back10:
                    case PlayerIcon.Forward10:
                        bool forward = _icon == PlayerIcon.Forward10;
                        SizeF text = g.MeasureString("10", Font);
                        // The pair is laid out as an arrow slot of half, a 2 px gap and the
                        // measured "10", and the whole run is centred on cx.
                        float total = half + 2 + text.Width;
                        float left = cx - total / 2f;
                        // Forward puts the text first and the right-pointing arrow after it. Back
                        // puts the left-pointing arrow first, with its flat side half in from the
                        // left edge.
                        float arrowX = forward ? left + text.Width + 2 : left + half;
                        float textX = forward ? left : left + half + 2;
                        g.FillPolygon(brush, Triangle(arrowX, cy, half * 0.9f, forward));
                        g.DrawString("10", Font, brush, textX, cy - text.Height / 2f);
                        break;
                }
            }
        }

        /// <summary>
        /// A triangle with its flat side at x, pointing right or left over a length of 2 x half.
        /// </summary>
        private static PointF[] Triangle(float x, float cy, float half, bool right)
        {
            // The tip sits 1.8 x half from the flat side, a little shorter than the 2 x half
            // height.
            float tip = right ? x + half * 1.8f : x - half * 1.8f;
            return new[] { new PointF(x, cy - half), new PointF(tip, cy), new PointF(x, cy + half) };
        }
    }
}
