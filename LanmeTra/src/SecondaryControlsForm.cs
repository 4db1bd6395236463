/*
 * Builds a fixed-size tool window of flat buttons and two drop-downs, turns each click into a
 * public event for an owner to handle, and lets the owner push the current states back in. The
 * constructor lays out the rows from top to bottom using a running y offset. AddBtn registers each
 * button in a dictionary keyed by its caption, and SetToggleStates later uses those same captions
 * to recolour buttons as on or off. Font and view selections are raised as a step or a percent,
 * and SetFontStep and SetLayoutScale move those selections from outside.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed class SecondaryControlsForm : Form
    {
        /// <summary>
        /// BtnNormal is the resting fill for every non-colour button, and BtnActive is the fill
        /// SetActive gives a toggle that is on.
        /// </summary>
        private static readonly Color BtnNormal = Color.FromArgb(40, 44, 52);
        private static readonly Color BtnActive = Color.FromArgb(0, 180, 60);

        // Event handlers for each button
        public event EventHandler ChordsClicked;
        public event EventHandler CompactChordsClicked;
        public event EventHandler TitlePreviewClicked;
        public event EventHandler IntroOutroClicked;
        public event EventHandler LiturgicalInfoClicked;
        public event EventHandler PsalmsClicked;
        public event EventHandler TapSyncClicked;
        public event EventHandler PianoClicked;
        public event EventHandler SoundFontClicked;
        public event EventHandler Lyrics2Clicked;
        public event EventHandler Lyrics4Clicked;
        public event EventHandler GraphicKaraokeClicked;
        public event EventHandler ColorRedClicked;
        public event EventHandler ColorYellowClicked;
        public event EventHandler ColorGreenClicked;
        public event EventHandler ColorMagentaClicked;
        public event EventHandler VocalCutClicked;
        public event EventHandler AutoPlayClicked;
        public event Action<int> FontSizeStepChanged;
        public event Action<int> LayoutScaleChanged;

        private ComboBox _fontCombo;
        private ComboBox _vistaCombo;
        /// <summary>
        /// Keys are the button captions, so captions must stay unique for SetActive to reach the
        /// intended button.
        /// </summary>
        private Dictionary<string, Button> _buttons = new Dictionary<string, Button>();

        /// <summary>
        /// screenPos is used unchanged because StartPosition is Manual.
        /// </summary>
        public SecondaryControlsForm(Point screenPos)
        {
            Text = "Comandi Aggiuntivi";
            ClientSize = new Size(560, 290);
            StartPosition = FormStartPosition.Manual;
            Location = screenPos;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            BackColor = Color.FromArgb(30, 30, 34);
            Icon = AppBranding.LoadIcon();
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // Columns are spaced bw + gap = 74 pixels apart, so the sixth button in the first row
            // starts at 14 + 5*74 = 384 and ends at 452, inside the 560-wide client area.
            int bw = 68, bh = 30, gap = 6, lx = 14;
            int y = 10;

            // --- ACCORDI ---
            MakeSection("Accordi", lx, y); y += 22;
            // Each Fire lambda reads the event when the button is clicked, so handlers subscribed
            // after this constructor runs are still called.
            AddBtn("Accordi",   lx,                    y, bw, bh, Fire(() => ChordsClicked));
            AddBtn("Acc#",      lx + (bw + gap),       y, bw, bh, Fire(() => CompactChordsClicked));
            AddBtn("Tit#",      lx + 2 * (bw + gap),   y, bw, bh, Fire(() => TitlePreviewClicked));
            AddBtn("Intro#",    lx + 3 * (bw + gap),   y, bw, bh, Fire(() => IntroOutroClicked));
            AddBtn("Lit#",      lx + 4 * (bw + gap),   y, bw, bh, Fire(() => LiturgicalInfoClicked));
            AddBtn("Salmi",     lx + 5 * (bw + gap),   y, bw, bh, Fire(() => PsalmsClicked));
            // Each row advances by 22 for its section label, plus the button height, plus 10 of
            // spacing.
            y += bh + 10;

            // --- LINEE TESTO ---
            MakeSection("Visualizzazione Testo", lx, y); y += 22;
            AddBtn("2 Righe",   lx,                    y, bw, bh, Fire(() => Lyrics2Clicked));
            AddBtn("4 Righe",   lx + (bw + gap),       y, bw, bh, Fire(() => Lyrics4Clicked));
            AddBtn("Canto#",    lx + 2 * (bw + gap),   y, bw, bh, Fire(() => VocalCutClicked));
            AddBtn("GRAF",      lx + 3 * (bw + gap),   y, bw, bh, Fire(() => GraphicKaraokeClicked));
            y += bh + 10;

            // --- COLORI TESTO ---
            MakeSection("Colori Testo", lx, y); y += 22;
            // These four arrays are parallel by index, and the captions double as the SetActive
            // keys used for the colour buttons.
            string[] colorNames = { "R", "G", "V", "M" };
            Color[] colors = { Color.Red, Color.Gold, Color.LightGreen, Color.Magenta };
            Color[] txtCols = { Color.White, Color.Black, Color.Black, Color.White };
            Action[] colorActs = {
                Fire(() => ColorRedClicked),
                Fire(() => ColorYellowClicked),
                Fire(() => ColorGreenClicked),
                Fire(() => ColorMagentaClicked)
            };
            for (int i = 0; i < 4; i++)
            {
                // Colour buttons are 48 wide on a 56-pixel pitch, and their custom fill replaces
                // the BtnNormal fill that AddBtn sets.
                Button btn = AddBtn(colorNames[i], lx + i * 56, y, 48, bh, colorActs[i]);
                btn.BackColor = colors[i];
                btn.ForeColor = txtCols[i];
            }
            y += bh + 10;

            // --- STRUMENTI ---
            MakeSection("Strumenti", lx, y); y += 22;
            AddBtn("Piano",    lx,                    y, bw, bh, Fire(() => PianoClicked));
            AddBtn("SF2",      lx + (bw + gap),       y, bw, bh, Fire(() => SoundFontClicked));
            AddBtn("TapSync",  lx + 2 * (bw + gap),   y, bw, bh, Fire(() => TapSyncClicked));
            AddBtn("AutoPlay", lx + 3 * (bw + gap),   y, bw + 14, bh, Fire(() => AutoPlayClicked));

            // --- FONT E VISTA (combo boxes in basso) ---
            int cx = ClientSize.Width - 160 - 14;
            int cy = ClientSize.Height - bh - 10;

            MakeSection("Font", cx, cy - 72);
            _fontCombo = new ComboBox();
            _fontCombo.Location = new Point(cx, cy - 50);
            _fontCombo.Size = new Size(150, bh);
            _fontCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _fontCombo.Items.AddRange(new object[] { "-40%", "-20%", "Standard", "+20%", "+40%" });
            // The selection is set before the handler is attached, so constructing the form raises
            // no FontSizeStepChanged.
            _fontCombo.SelectedIndex = 2; // Standard
            _fontCombo.SelectedIndexChanged += (s, e) =>
            {
                // Index minus 2 gives steps from -2 to +2; for example, "+40%" at index 4 gives
                // step 2.
                int step = _fontCombo.SelectedIndex - 2;
                if (FontSizeStepChanged != null) FontSizeStepChanged(step);
            };
            StyleCombo(_fontCombo);
            Controls.Add(_fontCombo);

            MakeSection("Vista", cx, cy - 30);
            _vistaCombo = new ComboBox();
            _vistaCombo.Location = new Point(cx, cy - 8);
            _vistaCombo.Size = new Size(150, bh);
            _vistaCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _vistaCombo.Items.AddRange(new object[] { "100%", "80%", "60%" });
            // As with the font combo, this is set before subscribing, so no LayoutScaleChanged is
            // raised at construction.
            _vistaCombo.SelectedIndex = 0;
            _vistaCombo.SelectedIndexChanged += (s, e) =>
            {
                // This array is parallel to the combo items, so index 1 yields 80.
                int[] scales = { 100, 80, 60 };
                if (LayoutScaleChanged != null) LayoutScaleChanged(scales[_vistaCombo.SelectedIndex]);
            };
            StyleCombo(_vistaCombo);
            Controls.Add(_vistaCombo);
        }

        /// <summary>
        /// This is the inverse of the combo handler: step -1 selects index 1. Steps outside -2..2
        /// are ignored. A real change of selection raises SelectedIndexChanged, so
        /// FontSizeStepChanged fires back to subscribers.
        /// </summary>
        public void SetFontStep(int step)
        {
            int idx = step + 2;
            if (idx >= 0 && idx < _fontCombo.Items.Count) _fontCombo.SelectedIndex = idx;
        }

        /// <summary>
        /// Any percent is snapped down to a bucket: 120 selects 100%, 90 selects 80%, and 50
        /// selects 60%. A changed selection also raises LayoutScaleChanged.
        /// </summary>
        public void SetLayoutScale(int percent)
        {
            if (percent >= 100) _vistaCombo.SelectedIndex = 0;
            else if (percent >= 80) _vistaCombo.SelectedIndex = 1;
            else _vistaCombo.SelectedIndex = 2;
        }

        /// <summary>
        /// Only a lyricsMode of exactly 2 or 4 lights a line-count button; any other value leaves
        /// both normal. lyricsColor is compared case-sensitively, "Yellow" lights the gold "G"
        /// button, and null or any other string leaves all four colour buttons unmarked.
        /// </summary>
        public void SetToggleStates(
            bool chords, bool compactChords, bool titlePreview,
            bool introOutro, bool liturgicalInfo, bool psalms,
            bool graphicKaraoke, bool tapSync,
            bool piano, bool soundFont, bool vocalCut,
            int lyricsMode, string lyricsColor, bool autoPlay)
        {
            SetActive("Accordi",  chords);
            SetActive("Acc#",     compactChords);
            SetActive("Tit#",     titlePreview);
            SetActive("Intro#",   introOutro);
            SetActive("Lit#",     liturgicalInfo);
            SetActive("Salmi",    psalms);
            SetActive("GRAF",     graphicKaraoke);
            SetActive("TapSync",  tapSync);
            SetActive("Piano",    piano);
            SetActive("SF2",      soundFont);
            SetActive("Canto#",   vocalCut);
            SetActive("2 Righe",  lyricsMode == 2);
            SetActive("4 Righe",  lyricsMode == 4);
            SetActive("R",        lyricsColor == "Red");
            SetActive("G",        lyricsColor == "Yellow");
            SetActive("V",        lyricsColor == "LightGreen");
            SetActive("M",        lyricsColor == "Magenta");
            SetActive("AutoPlay", autoPlay);
        }

        private void SetActive(string name, bool active)
        {
            Button btn;
            // A caption with no registered button is silently skipped.
            if (!_buttons.TryGetValue(name, out btn)) return;
            // Colour buttons keep their own fill, so their state is shown as a 3-pixel white
            // border instead.
            bool isColor = name == "R" || name == "G" || name == "V" || name == "M";
            if (isColor)
            {
                btn.FlatAppearance.BorderColor = active ? Color.White : Color.FromArgb(80, 80, 90);
                btn.FlatAppearance.BorderSize = active ? 3 : 0;
            }
            else
            {
                btn.BackColor = active ? BtnActive : BtnNormal;
            }
        }

        private void MakeSection(string text, int x, int y)
        {
            Label lbl = new Label();
            lbl.Text = text;
            lbl.Location = new Point(x, y);
            lbl.AutoSize = true;
            lbl.ForeColor = Color.FromArgb(0, 188, 221);
            lbl.Font = new Font("Segoe UI", 8, FontStyle.Bold);
            // The label copies the form background, so it relies on BackColor having been set
            // earlier in the constructor.
            lbl.BackColor = BackColor;
            Controls.Add(lbl);
        }

        private Button AddBtn(string text, int x, int y, int w, int h, Action click)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Location = new Point(x, y);
            btn.Size = new Size(w, h);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = BtnNormal;
            btn.ForeColor = Color.FromArgb(224, 228, 234);
            btn.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
            // The handler ignores the sender and event arguments and just runs the supplied
            // action.
            btn.Click += (s, e) => click();
            Controls.Add(btn);
            // Indexer assignment means a repeated caption replaces the earlier dictionary entry,
            // while both buttons stay in Controls.
            _buttons[text] = btn;
            return btn;
        }

        private static void StyleCombo(ComboBox combo)
        {
            combo.BackColor = Color.FromArgb(36, 40, 50);
            combo.ForeColor = Color.FromArgb(224, 228, 234);
            combo.Font = new Font("Segoe UI", 9, FontStyle.Regular);
        }

        /// <summary>
        /// getter is evaluated on every click, so the current subscriber list is read each time. It
        /// is copied to a local, then invoked with this form as the sender and empty arguments.
        /// </summary>
        private Action Fire(Func<EventHandler> getter)
        {
            return () =>
            {
                var ev = getter();
                if (ev != null) ev(this, EventArgs.Empty);
            };
        }
    }
}
