/*
 * Shows a read-only mock-up of a saved player layout. LayoutPreviewFile.Load reads a
 * pipe-separated text file into a template name, a canvas size and a list of LayoutPreviewItem
 * records. The form's constructor then builds one WinForms control per record on a panel the size
 * of the canvas. ShowSavedLayoutPreview is the entry point: it looks for the file in the user's
 * Personal folder and reports a missing file or a load error in a message box instead of throwing.
 * CreateControl maps each item's Kind string to a control type, and the controls are displayed but
 * carry no behaviour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// Sizes itself to the layout's canvas, capped by the primary screen's working area, and relies
    /// on AutoScroll when the canvas is larger than that.
    /// </summary>
    internal sealed class LayoutPreviewForm : Form
    {
        public LayoutPreviewForm(string layoutPath)
        {
            Text = "Anteprima layout - " + AppInfo.ProductName;
            StartPosition = FormStartPosition.CenterParent;
            Icon = AppBranding.LoadIcon();
            BackColor = Color.FromArgb(232, 236, 242);
            AutoScroll = true;
            MinimumSize = new Size(520, 300);

            string template;
            Size canvas;
            List<LayoutPreviewItem> items;
            // Load throws if the file can't be read; the constructor doesn't catch it, so
            // ShowSavedLayoutPreview's handler reports it.
            LayoutPreviewFile.Load(layoutPath, out template, out canvas, out items);

            // The client area is the canvas plus 24 pixels, a 12-pixel margin on each side
            // matching the panel offset, but no more than the working area minus 60 wide and minus
            // 80 high; a 780x310 canvas gives 804x334 on any usual screen.
            ClientSize = new Size(Math.Min(Screen.PrimaryScreen.WorkingArea.Width - 60, canvas.Width + 24), Math.Min(Screen.PrimaryScreen.WorkingArea.Height - 80, canvas.Height + 24));

            // The panel has the canvas's exact size, so item bounds, which are relative to it,
            // land where the file puts them.
            Panel surface = new Panel();
            surface.Left = 12;
            surface.Top = 12;
            surface.Width = canvas.Width;
            surface.Height = canvas.Height;
            surface.BackColor = Color.FromArgb(232, 236, 242);
            surface.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(surface);

            for (int i = 0; i < items.Count; i++)
            {
                Control ctrl = CreateControl(items[i]);
                surface.Controls.Add(ctrl);
                // Panels are pushed to the back after being added, so other items drawn over them
                // stay visible whatever their order in the file.
                if (items[i].Kind == "Panel") ctrl.SendToBack();
            }
        }

        /// <summary>
        /// Uses one fixed file name in the Personal folder. A missing file gives an information box
        /// and returns; an exception while loading is shown as a warning with its message.
        /// </summary>
        public static void ShowSavedLayoutPreview(IWin32Window owner)
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string path = Path.Combine(dir, "layout-player.dklayout");
            if (!File.Exists(path))
            {
                MessageBox.Show(owner, "Non ho trovato il layout salvato:\r\n" + path, "Anteprima layout", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                LayoutPreviewForm form = new LayoutPreviewForm(path);
                // Show returns at once, so the preview stays open beside its owner rather than
                // blocking it.
                form.Show(owner);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "Non riesco ad aprire l'anteprima del layout.\r\n\r\n" + ex.Message, "Anteprima layout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Kind is compared case-sensitively against "Button", "Combo", "List" and "Slider".
        /// Anything else, null included, becomes a Label, which gets a border only for "Title" and
        /// "Panel".
        /// </summary>
        internal static Control CreateControl(LayoutPreviewItem item)
        {
            Control ctrl;
            if (item.Kind == "Button")
            {
                Button b = new Button();
                b.FlatStyle = FlatStyle.System;
                ctrl = b;
            }
            else if (item.Kind == "Combo")
            {
                ComboBox c = new ComboBox();
                c.DropDownStyle = ComboBoxStyle.DropDownList;
                // Load never yields a null Text, because Unescape turns null into an empty string;
                // Items.Add would not accept null.
                c.Items.Add(item.Text);
                // A DropDownList shows only its selected entry, so selecting index 0 is what makes
                // the item's text visible.
                c.SelectedIndex = 0;
                ctrl = c;
            }
            else if (item.Kind == "List")
            {
                ListBox l = new ListBox();
                l.Items.Add(item.Text);
                // Two fixed sample rows under the item's text make the list look populated.
                l.Items.Add("Brano esempio 1");
                l.Items.Add("Brano esempio 2");
                ctrl = l;
            }
            else if (item.Kind == "Slider")
            {
                // The slider only paints a static track and knob; it holds no value.
                ctrl = new SliderPreview() { Text = item.Text };
            }
            else
            {
                Label label = new Label();
                label.BorderStyle = item.Kind == "Title" || item.Kind == "Panel" ? BorderStyle.FixedSingle : BorderStyle.None;
                label.AutoEllipsis = true;
                ctrl = label;
            }

            ctrl.Name = item.Name;
            ctrl.Text = item.Text;
            // Coordinates are relative to the surface panel, not the form.
            ctrl.SetBounds(item.Bounds.X, item.Bounds.Y, item.Bounds.Width, item.Bounds.Height);
            ctrl.BackColor = item.BackColor;
            ctrl.ForeColor = item.ForeColor;
            FontStyle style = item.Bold ? FontStyle.Bold : FontStyle.Regular;
            // If the Font constructor throws for the file's family name, Segoe UI is used with the
            // same size and style. Load has already forced the size above zero.
            try { ctrl.Font = new Font(item.FontName, item.FontSize, style); }
            catch { ctrl.Font = new Font("Segoe UI", item.FontSize, style); }

            // Only labels and buttons get an alignment; combo, list and slider controls ignore
            // Align.
            Label asLabel = ctrl as Label;
            if (asLabel != null)
            {
                asLabel.TextAlign = ToContentAlignment(item.Align);
            }
            Button asButton = ctrl as Button;
            if (asButton != null)
            {
                asButton.TextAlign = ToContentAlignment(item.Align);
            }

            return ctrl;
        }

        /// <summary>
        /// Only the exact strings "Left" and "Right" are recognised; anything else, null included,
        /// centres the text. The text is always centred vertically.
        /// </summary>
        private static ContentAlignment ToContentAlignment(string align)
        {
            if (align == "Left") return ContentAlignment.MiddleLeft;
            if (align == "Right") return ContentAlignment.MiddleRight;
            return ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// Paints a background fill, a 3-pixel silver track across the middle inset 8 pixels from
        /// each side, a 10-pixel white knob near a third of the width, and a one-pixel grey border.
        /// </summary>
        private sealed class SliderPreview : Control
        {
            public SliderPreview()
            {
                DoubleBuffered = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                using (SolidBrush bg = new SolidBrush(BackColor)) e.Graphics.FillRectangle(bg, ClientRectangle);
                // Math.Max keeps the track from running backwards on narrow controls; a width of
                // 12 gives an end of 8, a zero-length line.
                using (Pen line = new Pen(Color.Silver, 3f)) e.Graphics.DrawLine(line, 8, Height / 2, Math.Max(8, Width - 8), Height / 2);
                // The knob's centre is at Width/3 but never below 6; a width of 150 puts the
                // ellipse from x 45 to 55.
                using (SolidBrush knob = new SolidBrush(Color.White)) e.Graphics.FillEllipse(knob, Math.Max(6, Width / 3) - 5, Height / 2 - 5, 10, 10);
                // Width - 1 and Height - 1 keep the right and bottom edges inside the client area.
                using (Pen border = new Pen(Color.FromArgb(105, 112, 124))) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }
    }

    /// <summary>
    /// One parsed ITEM line. Kind picks the control in CreateControl, and Bounds are in panel
    /// pixels.
    /// </summary>
    internal sealed class LayoutPreviewItem
    {
        public string Name;
        public string Kind;
        public Rectangle Bounds;
        public string Text;
        public string FontName;
        public float FontSize;
        public bool Bold;
        public string Align;
        public Color ForeColor;
        public Color BackColor;
    }

    /// <summary>
    /// Each non-blank line is split on unescaped '|'. A TEMPLATE line with at least 4 fields sets
    /// the template and canvas, and a later one overwrites an earlier one. An ITEM line with at
    /// least 14 fields adds an item. Any other line is skipped.
    /// </summary>
    internal static class LayoutPreviewFile
    {
        public static void Load(string path, out string template, out Size canvas, out List<LayoutPreviewItem> items)
        {
            // These defaults stand when the file has no valid TEMPLATE line.
            template = "Player";
            canvas = new Size(780, 310);
            items = new List<LayoutPreviewItem>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                string[] p = Split(lines[i]);
                if (p.Length == 0) continue;
                if (p[0] == "TEMPLATE" && p.Length >= 4)
                {
                    template = Unescape(p[1]);
                    // Width and height fall back to 780 and 310 independently when they aren't
                    // integers.
                    canvas = new Size(ToInt(p[2], 780), ToInt(p[3], 310));
                }
                else if (p[0] == "ITEM" && p.Length >= 14)
                {
                    LayoutPreviewItem item = new LayoutPreviewItem();
                    item.Name = Unescape(p[1]);
                    item.Kind = Unescape(p[2]);
                    // Each field falls back on its own: x and y to 0, width to 80, height to 24.
                    item.Bounds = new Rectangle(ToInt(p[3], 0), ToInt(p[4], 0), ToInt(p[5], 80), ToInt(p[6], 24));
                    item.Text = Unescape(p[7]);
                    item.FontName = Unescape(p[8]);
                    // With the invariant culture, "9.5" parses under any system locale, while
                    // "9,5" fails and gives 9.
                    item.FontSize = ToFloat(p[9], 9);
                    // A size of zero or less, which no Font takes, falls back like an unreadable one.
                    if (item.FontSize <= 0) item.FontSize = 9;
                    // Only the exact field "1" means bold.
                    item.Bold = p[10] == "1";
                    item.Align = Unescape(p[11]);
                    item.ForeColor = ParseColor(p[12], Color.Black);
                    item.BackColor = ParseColor(p[13], Color.White);
                    items.Add(item);
                }
            }
        }

        /// <summary>
        /// Splits on '|' but keeps each backslash pair intact for Unescape. For example, "a\|b|c"
        /// yields "a\|b" and "c", and Unescape later turns the first into "a|b". The field count is
        /// always the number of unescaped separators plus one.
        /// </summary>
        private static string[] Split(string line)
        {
            List<string> parts = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool escape = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (escape)
                {
                    sb.Append('\\');
                    sb.Append(c);
                    escape = false;
                    continue;
                }
                if (c == '\\')
                {
                    escape = true;
                    continue;
                }
                if (c == '|')
                {
                    parts.Add(sb.ToString());
                    sb.Length = 0;
                    continue;
                }
                sb.Append(c);
            }
            // A lone backslash at the end of the line is kept so the last field isn't silently
            // shortened.
            if (escape) sb.Append('\\');
            parts.Add(sb.ToString());
            return parts.ToArray();
        }

        /// <summary>
        /// Turns \p into '|', \r into CR and \n into LF; any other escaped character stands for
        /// itself, so \\ gives one backslash. A trailing lone backslash is dropped, and null gives
        /// an empty string.
        /// </summary>
        private static string Unescape(string value)
        {
            if (value == null) return "";
            StringBuilder sb = new StringBuilder();
            bool escape = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (escape)
                {
                    if (c == 'p') sb.Append('|');
                    else if (c == 'r') sb.Append('\r');
                    else if (c == 'n') sb.Append('\n');
                    else sb.Append(c);
                    escape = false;
                    continue;
                }
                if (c == '\\')
                {
                    escape = true;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static int ToInt(string value, int fallback)
        {
            int result;
            // Parses with the invariant culture and returns the fallback on any failure, including
            // overflow.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : fallback;
        }

        private static float ToFloat(string value, float fallback)
        {
            float result;
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : fallback;
        }

        /// <summary>
        /// ColorTranslator.FromHtml accepts forms such as "#RRGGBB" or a colour name; any exception
        /// it throws gives the fallback.
        /// </summary>
        private static Color ParseColor(string value, Color fallback)
        {
            try
            {
                return ColorTranslator.FromHtml(value);
            }
            catch
            {
                return fallback;
            }
        }
    }
}
