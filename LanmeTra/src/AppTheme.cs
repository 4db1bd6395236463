using System.Drawing;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// The light theme shared by every window. ApplyToForm restyles only what still has the system
    /// look, so colours a window sets on purpose are kept.
    /// </summary>
    internal static class AppTheme
    {
        public static readonly Color AppBackground = Color.FromArgb(245, 247, 250);
        public static readonly Color CardBackground = Color.FromArgb(255, 255, 255);
        public static readonly Color ListBackground = Color.FromArgb(255, 255, 255);
        public static readonly Color ListAlternate = Color.FromArgb(240, 244, 250);
        public static readonly Color ListSelection = Color.FromArgb(18, 117, 214);
        public static readonly Color ListSelectionText = Color.White;
        public static readonly Color PanelMuted = Color.FromArgb(226, 230, 237);
        public static readonly Color TextPrimary = Color.FromArgb(35, 42, 55);
        public static readonly Color TextSecondary = Color.FromArgb(110, 118, 130);
        public static readonly Color Accent = Color.FromArgb(18, 117, 214);
        public static readonly Color AccentHot = Color.FromArgb(255, 140, 0);
        public static readonly Color ButtonBackground = Color.FromArgb(246, 247, 250);
        public static readonly Color ButtonBorder = Color.FromArgb(170, 178, 190);
        public static readonly Color TitleBarBackground = Color.FromArgb(20, 75, 155);

        /// <summary>
        /// Overwrites the button's Tag with its resting back colour.
        /// </summary>
        public static void StyleButton(Button b, bool flag)
        {
            if (b == null) return;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = ButtonBorder;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(225, 236, 250);
            b.BackColor = ButtonBackground;
            b.ForeColor = TextPrimary;
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            b.Tag = b.BackColor;
        }

        public static void ApplyToForm(Form form)
        {
            if (form == null) return;
            // Only the system defaults are replaced, so a window's own colours survive.
            if (form.BackColor == SystemColors.Control) form.BackColor = AppBackground;
            if (form.ForeColor == SystemColors.ControlText) form.ForeColor = TextPrimary;
            ApplyToControls(form.Controls);
        }

        private static void ApplyToControls(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                Button button = control as Button;
                // A flat button has been styled already, by StyleButton or by its window.
                if (button != null && button.FlatStyle != FlatStyle.Flat && !IsKaraokeColorButton(button)) StyleButton(button, false);
                // Recurses into every control, so buttons inside panels and layouts are styled
                // too.
                ApplyToControls(control.Controls);
            }
        }

        public static void StyleTitleBar(Label l)
        {
            if (l == null) return;
            l.BackColor = TitleBarBackground;
            l.ForeColor = Color.White;
        }

        public static void StyleCombo(ComboBox c)
        {
            if (c == null) return;
            c.BackColor = CardBackground;
            c.ForeColor = TextPrimary;
        }

        public static void StyleSecondaryLabel(Label l)
        {
            // A null label is ignored, as in the other Style methods.
            if (l != null) l.ForeColor = TextSecondary;
        }

        public static void StyleListBox(ListBox l)
        {
            if (l == null) return;
            l.BackColor = ListBackground;
            l.ForeColor = TextPrimary;
        }

        /// <summary>
        /// Exact, case-sensitive match on Name; buttons with these names keep their own colours in
        /// ApplyToForm.
        /// </summary>
        public static bool IsKaraokeColorButton(Button b)
        {
            if (b == null) return false;
            switch (b.Name)
            {
                case "Rosso":
                case "Giallo":
                case "Verde":
                case "Magenta":
                    return true;
                default:
                    return false;
            }
        }
    }
}
