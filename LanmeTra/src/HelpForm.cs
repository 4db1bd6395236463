/*
 * Builds a fixed-size help dialog with a logo at the top, a brand label and a centred column of
 * buttons, each starting a separate action: opening the guide PDF through the shell, showing the
 * layout editor modally, showing the activation dialog, and, only in lite mode, opening a donation
 * page. MakeButton places every button from a literal top coordinate passed in the constructor.
 * FindGuidePath searches a fixed list of folders and returns an empty string when nothing is
 * found, which OpenGuide turns into a message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed class HelpForm : Form
    {
        public HelpForm()
        {
            Text = "Aiuto - MelraFen 2026 Free"; StartPosition = FormStartPosition.CenterParent; Icon = AppBranding.LoadIcon();
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(390, 356);
            BackColor = AppTheme.AppBackground;
            var logo = AppBranding.LoadHorizontalLogo();
            // When LoadHorizontalLogo returns null, a bold text title fills roughly the same top
            // band, so the brand label and buttons below keep their positions.
            if (logo != null)
            {
                var pic = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom };
                pic.SetBounds(30, 14, 330, 72);
                Controls.Add(pic);
            }
            else
            {
                var title = new Label { Text = "MelraFen 2026 Free", Font = new Font("Segoe UI", 16F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
                title.SetBounds(18, 22, 354, 38);
                Controls.Add(title);
            }
            var brand = new Label { Text = "EvbeMex", Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(35, 80, 150), TextAlign = ContentAlignment.MiddleCenter };
            brand.SetBounds(142, 88, 106, 22);
            Controls.Add(brand);
            var guide = MakeButton("Apri guida PDF", 116, (s, e) => OpenGuide(), true);
            var layout = MakeButton("Editor Layout", 164, (s, e) => OpenLayoutEditor(), false);
            var license = MakeButton(AppInfo.LiteMode ? "Richiedi seriale gratuito" : "Attivazione MelraFen 2026 Free", 212, (s, e) => LicenseManager.ShowActivationDialog(this), false);
            // The donate button exists only in lite mode, so the close button moves down from 304
            // to 312 to clear it (donate spans 264 to 298).
            Button donate = null;
            if (AppInfo.LiteMode)
            {
                donate = MakeButton("Dona ora", 264, (s, e) => OpenDonate(), false);
            }
            var close = new Button { Text = "Chiudi" };
            close.SetBounds(137, AppInfo.LiteMode ? 312 : 304, 116, 30);
            close.Click += (s, e) => Close();
            Controls.Add(guide); Controls.Add(layout); Controls.Add(license); if (donate != null) Controls.Add(donate); Controls.Add(close);
            // Enter triggers the guide button and Escape closes the dialog.
            AcceptButton = guide; CancelButton = close;
        }

        /// <summary>
        /// If the shell cannot open the donation address, the same address is shown in a message
        /// box so the user can still reach it by hand.
        /// </summary>
        void OpenDonate()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://paypal.me/sabonight",
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show(this, "Link donazione: https://paypal.me/sabonight", "Dona ora", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Both sizes are centred in the 390-pixel client area: 50 + 290 + 50 and 60 + 270 + 60
        /// both give 390.
        /// </summary>
        Button MakeButton(string text, int top, EventHandler click, bool prominent)
        {
            var b = new Button { Text = text };
            if (prominent)
            {
                b.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
                b.SetBounds(50, top, 290, 38);
                b.BackColor = Color.FromArgb(0, 120, 200); b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 150, 230);
            }
            else
            {
                b.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                b.SetBounds(60, top, 270, 34);
            }
            b.Click += click;
            return b;
        }

        void OpenGuide()
        {
            string path = FindGuidePath();
            // FindGuidePath signals "not found" with an empty string, which this check catches
            // before any launch is attempted.
            if (string.IsNullOrEmpty(path)) { MessageBox.Show(this, "Non ho trovato il file della guida PDF.", "Guida", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Any failure to launch, for example no program registered for PDF files, ends in a
            // warning rather than an exception.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true }); }
            catch { MessageBox.Show(this, "Non riesco ad aprire la guida PDF.", "Guida", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        void OpenLayoutEditor()
        {
            // ShowDialog blocks until the editor closes, and the using block then disposes it.
            using (var form = new LayoutEditorForm()) form.ShowDialog(this);
        }

        static string FindGuidePath()
        {
            string root = Application.StartupPath;
            // The candidates are checked in this order and the first existing file wins. GetParent
            // returns null at a drive root, and then the third path equals the second. The last
            // path depends on the current working directory, which can differ from the startup
            // folder.
            string[] candidates = new[] { Path.Combine(root, "Guida MelraFen 2026 Free.pdf"), Path.Combine(root, "docs", "Guida MelraFen 2026 Free.pdf"), Path.Combine(Directory.GetParent(root) == null ? root : Directory.GetParent(root).FullName, "docs", "Guida MelraFen 2026 Free.pdf"), Path.Combine(Directory.GetCurrentDirectory(), "docs", "Guida MelraFen 2026 Free.pdf") };
            foreach (var candidate in candidates) if (File.Exists(candidate)) return candidate;
            return "";
        }
    }
}
