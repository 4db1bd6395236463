using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// The window the audience reads: the karaoke lines of the current song coloured as they are
    /// sung, or the pages of a prayer or text, plus the next title, the liturgical day, the ready
    /// badge and the compact chord band. Line timing follows KaraokeVideoExporter: in mode 2 the
    /// karaoke lines alternate between two rows, and the next line appears when the current one
    /// starts.
    /// </summary>
    internal sealed class LyricsForm : Form
    {
        private const int LeadInMs = 2500;

        public event Action<int> JumpRequested;
        public event Action<int> TransposeRequested;
        public event Action<bool> FullScreenChanged;
        public event Func<int, bool> LivePlaylistMoveRequested;
        public event Func<Keys, bool> LiveCommandRequested;

        /// <summary>
        /// A tick every 40 ms gives about 25 repaints a second for prayer movements.
        /// </summary>
        private readonly Timer _movementTimer = new Timer { Interval = 40 };
        private readonly Stopwatch _pageClock = new Stopwatch();
        private MidiSong _song;
        private List<LyricLine> _lines = new List<LyricLine>();
        private List<LyricLine> _karaoke = new List<LyricLine>();
        private int[] _infoStarts = new int[0];
        private int[] _infoEnds = new int[0];
        private int _position;
        private string _paintedState;
        private int _mode = 2;
        private string _sungColorName = "Red";
        private Color _sungColor = Color.Red;
        private int _fontStep;
        private bool _graphicKaraoke;
        private bool _introOutro;
        private bool _pendingTitleEnabled;
        private string _pendingTitle;
        private string _liturgicalInfo;
        private bool _readyIndicator;
        private bool _chordOverlay;
        private string _chordMain = "";
        private string _chordNext = "";
        private PrayerDocument _prayer;
        private List<string> _pages = new List<string>();
        private int _page;
        private Image _prayerImage;
        private bool _fullScreen;
        private Rectangle _compactBounds;

        public LyricsForm()
        {
            Text = "Karaoke - " + AppInfo.ProductName;
            Icon = AppBranding.LoadIcon();
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            ForeColor = Color.White;
            MinimumSize = new Size(320, 120);
            Bounds = new Rectangle(40, 0, 900, 180);
            _compactBounds = Bounds;
            KeyPreview = true;
            // Lyrics repaint on every state change, so painting is double-buffered and done
            // entirely in OnPaint to avoid flicker.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            KeyDown += LyricsKeyDown;
            DoubleClick += delegate { SetFullScreen(!_fullScreen); };
            _movementTimer.Tick += MovementTick;
            AppTheme.ApplyToForm(this);
        }

        public int Mode { get { return _mode; } }
        public string SungColorName { get { return _sungColorName; } }
        public bool IsFullScreen { get { return _fullScreen; } }
        /// <summary>
        /// In full screen this returns the saved window. When maximised or minimised, RestoreBounds
        /// gives the normal-size rectangle.
        /// </summary>
        public Rectangle CompactBounds { get { return _fullScreen ? _compactBounds : (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds); } }
        public bool IsPrayerMode { get { return _prayer != null; } }
        public int PrayerPageCount { get { return _prayer == null ? 0 : _pages.Count; } }
        public bool HasMorePrayerPages { get { return _prayer != null && _page < _pages.Count - 1; } }

        public void SetMode(int mode)
        {
            // Only 4 and 99 are kept; any other value falls back to mode 2.
            _mode = mode == 4 || mode == 99 ? mode : 2;
            Invalidate();
        }

        public void SetSungColor(string name)
        {
            _sungColorName = name ?? "Red";
            Color color = Color.FromName(_sungColorName);
            // FromName on an unknown name returns a colour with ARGB 0 that is not a known colour,
            // and red replaces it.
            _sungColor = color.ToArgb() == 0 && !color.IsKnownColor ? Color.Red : color;
            Invalidate();
        }

        public void SetFontScaleStep(int step)
        {
            // The step is clamped to -2..2, so FontScale runs from 0.6 to 1.4.
            _fontStep = Math.Max(-2, Math.Min(2, step));
            Invalidate();
        }

        public void SetGraphicKaraokeEnabled(bool enabled)
        {
            _graphicKaraoke = enabled;
            Invalidate();
        }

        public void SetIntroOutroEnabled(bool enabled)
        {
            _introOutro = enabled;
            Invalidate();
        }

        public void SetSong(MidiSong song)
        {
            LeavePrayerMode();
            _song = song;
            // Null and blank lines are dropped and the rest sorted by time. Indexes into _lines
            // also index _infoStarts and _infoEnds.
            _lines = song == null || song.Lines == null ? new List<LyricLine>() : song.Lines.Where(l => l != null && !string.IsNullOrWhiteSpace(l.Text)).OrderBy(l => l.TimeMs).ToList();
            _karaoke = _lines.Where(l => !l.IsInfo).ToList();
            // The duration is the latest line end plus 3 s, or 0 when there are no lines, and info
            // timing is built from it.
            int duration = _lines.Count == 0 ? 0 : _lines.Max(l => KaraokeVideoExporter.GetLineEnd(l)) + 3000;
            KaraokeVideoExporter.BuildInfoTimings(_lines, duration, out _infoStarts, out _infoEnds);
            _position = 0;
            // Clearing the painted state makes the next position update repaint for sure.
            _paintedState = null;
            Invalidate();
        }

        public void UpdatePosition(int ms)
        {
            _position = ms;
            // Positions arrive often, so the window repaints only when the visible state string
            // changes.
            string state = PaintState();
            if (state == _paintedState) return;
            _paintedState = state;
            Invalidate();
        }

        public void SetPrayerDocument(PrayerDocument doc)
        {
            LeavePrayerMode();
            if (doc == null)
            {
                Invalidate();
                return;
            }
            _prayer = doc;
            // The page list is the document's own list, not a copy.
            _pages = doc.Pages;
            _page = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(doc.BackgroundImagePath) && File.Exists(doc.BackgroundImagePath))
                {
                    // The bytes are read into memory and copied into a new Bitmap. The image then
                    // no longer needs the stream and the file stays unlocked.
                    using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(doc.BackgroundImagePath))) _prayerImage = new Bitmap(Image.FromStream(stream));
                }
            }
            catch { _prayerImage = null; }
            _pageClock.Restart();
            // The timer runs only for a named movement; "Fermo" or a blank value leaves the page
            // static.
            _movementTimer.Enabled = !string.Equals(doc.Movement, "Fermo", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(doc.Movement);
            Invalidate();
        }

        public bool MovePrayerPage(int delta)
        {
            if (_prayer == null || _pages.Count == 0) return false;
            // The page is clamped to the list, and it returns false at either end so callers can
            // tell nothing moved.
            int page = Math.Max(0, Math.Min(_pages.Count - 1, _page + delta));
            if (page == _page) return false;
            _page = page;
            _pageClock.Restart();
            Invalidate();
            return true;
        }

        public void SetPendingTitleEnabled(bool enabled)
        {
            _pendingTitleEnabled = enabled;
            // Disabling also clears a title already on screen.
            if (!enabled) _pendingTitle = null;
            Invalidate();
        }

        public void ShowPendingTitle(string title)
        {
            if (!_pendingTitleEnabled) return;
            _pendingTitle = title;
            Invalidate();
        }

        public void HidePendingTitle()
        {
            _pendingTitle = null;
            Invalidate();
        }

        public void ShowLiturgicalInfo(string text)
        {
            _liturgicalInfo = text;
            Invalidate();
        }

        public void HideLiturgicalInfo()
        {
            _liturgicalInfo = null;
            Invalidate();
        }

        public void ShowReadyIndicator(bool visible)
        {
            _readyIndicator = visible;
            Invalidate();
        }

        public void ShowChordOverlay(bool visible)
        {
            _chordOverlay = visible;
            Invalidate();
        }

        public void SetChordOverlayText(string main, string next)
        {
            main = main ?? "";
            next = next ?? "";
            // An unchanged pair does nothing, and a repaint happens only while the band is
            // visible.
            if (main == _chordMain && next == _chordNext) return;
            _chordMain = main;
            _chordNext = next;
            if (_chordOverlay) Invalidate();
        }

        public void RestoreCompactBounds(Rectangle r)
        {
            _compactBounds = r;
            // The new bounds are stored first, so leaving full screen restores r rather than the
            // older bounds.
            if (_fullScreen) SetFullScreen(false);
            WindowState = FormWindowState.Normal;
            Bounds = r;
        }

        /// <summary>
        /// The lines to draw at ms, top to bottom. In mode 2, row k % 2 holds karaoke line k from
        /// the start of line k-1 (a lead-in for the first line and after an info line) until line
        /// k+1 starts, and a third row holds the info line due then; modes 4 and 99 list the lines
        /// from the current one. Leading and closing info lines show only with intro/outro on.
        /// Nothing shows once the last line is over.
        /// </summary>
        internal List<LyricLine> RowsAt(int ms)
        {
            List<LyricLine> rows = new List<LyricLine>();
            if (_lines.Count == 0) return rows;
            int firstKaraoke = _lines.FindIndex(l => !l.IsInfo);
            int lastKaraoke = _lines.FindLastIndex(l => !l.IsInfo);
            // Info lines strictly between the first and last karaoke lines always show. Those
            // before or after show only with intro/outro on, and with no karaoke lines at all only
            // with it on.
            Func<int, bool> infoAllowed = index => _introOutro || (firstKaraoke >= 0 && index > firstKaraoke && index < lastKaraoke);
            LyricLine last = _karaoke.Count > 0 ? _karaoke[_karaoke.Count - 1] : null;
            // The show ends at the later of the last karaoke line's end + 1.8 s and its start +
            // 4.5 s. A last line from 60000 to 61000 is over after 64500.
            bool over = last == null || ms > Math.Max(KaraokeVideoExporter.GetLineEnd(last) + 1800, last.TimeMs + 4500);
            if (_mode == 2)
            {
                // Before the first line this is -1, and clamping to 0 shows the first two lines as
                // a lead-in.
                int current = _karaoke.FindLastIndex(l => l.TimeMs <= ms);
                if (!over && _karaoke.Count > 0)
                {
                    int first = Math.Max(0, current);
                    LyricLine[] pair = new LyricLine[2];
                    pair[first % 2] = _karaoke[first];
                    if (first + 1 < _karaoke.Count) pair[(first + 1) % 2] = _karaoke[first + 1];
                    rows.AddRange(pair);
                }
                for (int i = 0; i < _lines.Count; i++)
                {
                    if (_lines[i].IsInfo && ms >= _infoStarts[i] && ms < _infoEnds[i] && infoAllowed(i)) rows.Add(_lines[i]);
                }
                // On the last karaoke line the pair has one empty slot, and nulls are dropped
                // here.
                return rows.Where(r => r != null).ToList();
            }
            List<LyricLine> lines = _lines.Where((l, i) => !l.IsInfo || infoAllowed(i)).ToList();
            // With intro/outro on, modes 4 and 99 keep showing lines after the end.
            if (over && !_introOutro) return rows;
            int c = Math.Max(0, lines.FindLastIndex(l => l.TimeMs <= ms));
            // Mode 99 shows as many rows as fit at LineHeight(9). A 180 px client at scale 1 gives
            // 24.3 px per row, so 7 rows.
            int count = _mode == 4 ? 4 : Math.Max(1, (int)(ClientSize.Height / Math.Max(1f, LineHeight(9))));
            // Mode 4 starts at the current line. Mode 99 centres it, clamped so the window doesn't
            // run past the end: c 10, count 7, 20 lines gives from 7.
            int from = _mode == 4 ? c : Math.Max(0, Math.Min(c - count / 2, lines.Count - count));
            return lines.Skip(from).Take(count).ToList();
        }

        internal static int SungSyllables(LyricLine line, int ms)
        {
            // This counts syllables already started, not a syllable index.
            return line.Syllables.Count(s => s.TimeMs <= ms);
        }

        /// <summary>
        /// How much of syllable index is wiped at ms, 0 to 1, over its duration: up to the next
        /// syllable, the last one to the line end or at least 700 ms, as in the video export.
        /// </summary>
        internal static float WipeFraction(LyricLine line, int index, int ms)
        {
            List<LyricSyllable> s = line.Syllables;
            if (index < 0 || index >= s.Count || ms < s[index].TimeMs) return 0f;
            // The minimum of 10 ms avoids dividing by zero when syllables share a time. Syllables
            // at 1000 and 1300 give 0.5 at 1150.
            int end = index + 1 < s.Count ? s[index + 1].TimeMs : Math.Max(s[index].TimeMs + 700, line.EndMs);
            return Math.Min(1f, (ms - s[index].TimeMs) / (float)Math.Max(10, end - s[index].TimeMs));
        }

        private string PaintState()
        {
            // Prayer state is the page only; movement repaints come from the timer.
            if (_prayer != null) return "P" + _page;
            List<LyricLine> rows = RowsAt(_position);
            // The state lists each visible row and its sung count. With the graphic wipe it adds
            // the fraction in 1/40 steps, so a syllable repaints at most 40 times.
            string state = string.Join(",", rows.Select(r => _lines.IndexOf(r) + ":" + SungSyllables(r, _position)));
            if (_graphicKaraoke)
            {
                foreach (LyricLine r in rows)
                {
                    int sung = SungSyllables(r, _position);
                    if (sung > 0) state += "/" + (int)(WipeFraction(r, sung - 1, _position) * 40);
                }
            }
            return state;
        }

        private float FontScale { get { return 1f + 0.2f * _fontStep; } }

        private float LineHeight(int rows)
        {
            // This is the row height when rows + 1 bands share the client height, enlarged by 1.35
            // for spacing.
            return ClientSize.Height * FontScale / (rows + 1f) * 1.35f;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(Color.Black);
            Rectangle area = ClientRectangle;
            // The chord band is at least 24 px or a fifth of the height, and appears only for a
            // song outside prayer mode.
            int band = _chordOverlay && _song != null && _prayer == null ? Math.Max(24, area.Height / 5) : 0;
            Rectangle text = new Rectangle(area.X, area.Y, area.Width, area.Height - band);

            // Prayer pages win over the pending title, which wins over lyrics.
            if (_prayer != null) PaintPrayer(g, area);
            else if (_pendingTitle != null) PaintCentred(g, text, _pendingTitle, text.Height / 3f * FontScale, Color.White, "Prossimo brano");
            else PaintLyrics(g, text);

            if (band > 0) PaintChordBand(g, new Rectangle(area.X, area.Bottom - band, area.Width, band));
            using (Font small = new Font("Segoe UI", Math.Max(7f, area.Height / 16f), FontStyle.Bold, GraphicsUnit.Pixel))
            {
                if (!string.IsNullOrEmpty(_liturgicalInfo) && _prayer == null)
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(200, 200, 160))) g.DrawString(_liturgicalInfo, small, brush, 8, area.Bottom - band - small.Height - 6);
                }
                if (_readyIndicator && _prayer == null)
                {
                    int d = small.Height;
                    using (SolidBrush green = new SolidBrush(Color.FromArgb(0, 200, 80))) g.FillEllipse(green, area.Right - d - 8, 6, d, d);
                    SizeF size = g.MeasureString("Pronto", small);
                    g.DrawString("Pronto", small, Brushes.White, area.Right - d - 12 - size.Width, 6);
                }
            }
        }

        private void PaintLyrics(Graphics g, Rectangle area)
        {
            List<LyricLine> rows = RowsAt(_position);
            if (rows.Count == 0) return;
            // Mode 2 is sized for two karaoke rows even when an info row is added.
            int slots = _mode == 2 ? 2 : (_mode == 4 ? 4 : rows.Count);
            float karaokeSize = area.Height * FontScale / (slots + 1f);
            // The block of rows is centred vertically, with at least 2 px above it.
            float y = area.Top + Math.Max(2f, (area.Height - RowsHeight(rows, karaokeSize)) / 2f);
            foreach (LyricLine line in rows)
            {
                float size = line.IsInfo ? karaokeSize * 0.55f : karaokeSize;
                using (Font font = FitFont(g, line.Text, size, area.Width - 16))
                {
                    PaintLine(g, line, font, area, y);
                    y += font.Height * 1.05f;
                }
            }
        }

        private static float RowsHeight(List<LyricLine> rows, float size)
        {
            return rows.Sum(r => (r.IsInfo ? size * 0.55f : size) * 1.2f);
        }

        private void PaintLine(Graphics g, LyricLine line, Font font, Rectangle area, float y)
        {
            using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                // The typographic format drops padding, and trailing spaces are measured. Syllable
                // widths then add up to the line and words don't run together.
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                if (line.IsInfo || line.Syllables.Count == 0)
                {
                    float w = g.MeasureString(line.Text, font, int.MaxValue, format).Width;
                    DrawOutlined(g, line.Text, font, line.IsInfo ? Color.Yellow : Color.White, area.Left + (area.Width - w) / 2f, y, format);
                    return;
                }
                List<string> parts = line.Syllables.Select(s => s.Text).ToList();
                int lead = 0;
                while (lead < parts.Count && parts[lead].Trim().Length == 0) lead++;
                // The first real syllable loses its leading space so the line centres on its text.
                if (lead < parts.Count) parts[lead] = parts[lead].TrimStart();
                float[] widths = parts.Select(p => g.MeasureString(p, font, int.MaxValue, format).Width).ToArray();
                float x = area.Left + (area.Width - widths.Sum()) / 2f;
                int sung = SungSyllables(line, _position);
                for (int i = 0; i < parts.Count; i++)
                {
                    // With the wipe on, the syllable in progress (sung - 1) is drawn white first
                    // and then overpainted in the sung colour inside a clip.
                    bool done = i < sung && (!_graphicKaraoke || i < sung - 1);
                    DrawOutlined(g, parts[i], font, done ? _sungColor : Color.White, x, y, format);
                    if (_graphicKaraoke && i == sung - 1)
                    {
                        float fraction = WipeFraction(line, i, _position);
                        GraphicsState saved = g.Save();
                        // The clip reaches 3 px past the text so the outline is included.
                        g.SetClip(new RectangleF(x - 3, y - 3, widths[i] * fraction + 3, font.Height + 6));
                        DrawOutlined(g, parts[i], font, _sungColor, x, y, format);
                        g.Restore(saved);
                    }
                    x += widths[i];
                }
            }
        }

        private static void DrawOutlined(Graphics g, string text, Font font, Color color, float x, float y, StringFormat format)
        {
            // The outline offset grows with the font: 1 px up to 28 px, 2 px at 56 px.
            float o = Math.Max(1f, font.Size / 28f);
            foreach (PointF offset in new[] { new PointF(-o, 0), new PointF(o, 0), new PointF(0, -o), new PointF(0, o) })
            {
                g.DrawString(text, font, Brushes.Black, x + offset.X, y + offset.Y, format);
            }
            using (SolidBrush brush = new SolidBrush(color)) g.DrawString(text, font, brush, x, y, format);
        }

        private static Font FitFont(Graphics g, string text, float size, int width)
        {
            Font font = new Font("Arial", Math.Max(6f, size), FontStyle.Bold, GraphicsUnit.Pixel);
            float measured = g.MeasureString(text ?? "", font).Width;
            if (measured <= width) return font;
            // The size scales down in proportion with a 3% margin and a 6 px floor. Size 60
            // measuring 1000 in 800 gives 46.56.
            float fitted = Math.Max(6f, size * width / measured * 0.97f);
            font.Dispose();
            return new Font("Arial", fitted, FontStyle.Bold, GraphicsUnit.Pixel);
        }

        private void PaintCentred(Graphics g, Rectangle area, string text, float size, Color color, string caption)
        {
            using (Font captionFont = new Font("Segoe UI", Math.Max(7f, size / 3f), FontStyle.Regular, GraphicsUnit.Pixel))
            using (Font font = FitFont(g, text, size, area.Width - 24))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
            {
                float y = area.Top + (area.Height - font.Height - captionFont.Height) / 2f;
                g.DrawString(caption, captionFont, Brushes.LightGray, new RectangleF(area.Left, y, area.Width, captionFont.Height + 2), format);
                using (SolidBrush brush = new SolidBrush(color)) g.DrawString(text, font, brush, new RectangleF(area.Left, y + captionFont.Height, area.Width, font.Height + 4), format);
            }
        }

        private void PaintChordBand(Graphics g, Rectangle band)
        {
            using (SolidBrush back = new SolidBrush(Color.FromArgb(28, 28, 36))) g.FillRectangle(back, band);
            using (Font main = new Font("Arial", band.Height * 0.7f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font next = new Font("Arial", band.Height * 0.4f, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                SizeF size = g.MeasureString(_chordMain, main);
                float x = band.Left + (band.Width - size.Width) / 2f;
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(255, 220, 90))) g.DrawString(_chordMain, main, brush, x, band.Top + (band.Height - main.Height) / 2f);
                g.DrawString(_chordNext, next, Brushes.Silver, x + size.Width + 12, band.Top + (band.Height - next.Height) / 2f);
            }
        }

        /// <summary>
        /// A page in the document's colours, font and effect over its image. Movements: the
        /// scrolls move ScrollSpeed x 15 px a second; Dissolvenza, Zoom and Macchina complete in 6 /
        /// ScrollSpeed seconds; Timer pagina turns the page every ScrollSpeed x 2 seconds.
        /// </summary>
        private void PaintPrayer(Graphics g, Rectangle area)
        {
            using (SolidBrush back = new SolidBrush(Color.FromArgb(_prayer.BackgroundColorArgb))) g.FillRectangle(back, area);
            if (_prayerImage != null)
            {
                // The image covers the whole area at its aspect ratio, centred, with the overflow
                // cropped.
                float zoom = Math.Max(area.Width / (float)_prayerImage.Width, area.Height / (float)_prayerImage.Height);
                float w = _prayerImage.Width * zoom, h = _prayerImage.Height * zoom;
                g.DrawImage(_prayerImage, area.Left + (area.Width - w) / 2f, area.Top + (area.Height - h) / 2f, w, h);
            }
            if (_pages.Count == 0) return;
            string page = _pages[Math.Min(_page, _pages.Count - 1)];
            string movement = _prayer.Movement ?? "Fermo";
            double seconds = _pageClock.Elapsed.TotalSeconds;
            float phase = (float)Math.Min(1.0, seconds * Math.Max(1, _prayer.ScrollSpeed) / 6.0);
            // Macchina reveals the page a character at a time as phase goes from 0 to 1.
            if (movement == "Macchina") page = page.Substring(0, (int)Math.Round(page.Length * phase));

            Rectangle box = Rectangle.Inflate(area, -area.Width / 20, -area.Height / 14);
            // The font size is stored relative to a 360 px tall area.
            float size = _prayer.FontSize * area.Height / 360f * FontScale;
            if (movement == "Zoom") size *= 0.3f + 0.7f * phase;
            Font font = PrayerFont(size);
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The font shrinks in 10% steps until the full page fits, so Macchina text doesn't
                // resize as it grows. Scorri su is exempt because it scrolls the whole text.
                while (font.Size > 6f && g.MeasureString(_pages[Math.Min(_page, _pages.Count - 1)], font, box.Width, format).Height > box.Height && movement != "Scorri su")
                {
                    float smaller = font.Size * 0.9f;
                    font.Dispose();
                    font = PrayerFont(smaller);
                }
                float travel = (float)(seconds * Math.Max(1, _prayer.ScrollSpeed) * 15.0);
                RectangleF layout = box;
                // Scrolls repeat every two box lengths. At ScrollSpeed 2 the travel is 30 px a
                // second.
                if (movement == "Scorri su") layout.Y = box.Bottom - travel % (box.Height * 2f);
                else if (movement == "Scorri sinistra") layout.X = box.Right - travel % (box.Width * 2f);
                else if (movement == "Scorri destra") layout.X = box.Left - box.Width + travel % (box.Width * 2f);
                int alpha = movement == "Dissolvenza" ? (int)(255 * phase) : 255;
                Color color = Color.FromArgb(alpha, Color.FromArgb(_prayer.TextColorArgb));
                string effect = _prayer.TextEffect ?? "Normale";
                if (effect == "Ombra" || effect == "Bordato")
                {
                    float o = Math.Max(1f, font.Size / 20f);
                    PointF[] offsets = effect == "Ombra" ? new[] { new PointF(o * 2, o * 2) } : new[] { new PointF(-o, 0), new PointF(o, 0), new PointF(0, -o), new PointF(0, o), new PointF(-o, -o), new PointF(o, o), new PointF(-o, o), new PointF(o, -o) };
                    // The shadow alpha follows the text alpha so it fades in with Dissolvenza.
                    using (SolidBrush shade = new SolidBrush(Color.FromArgb(alpha * 3 / 4, Color.Black)))
                    {
                        foreach (PointF offset in offsets) g.DrawString(page, font, shade, new RectangleF(layout.X + offset.X, layout.Y + offset.Y, layout.Width, layout.Height), format);
                    }
                }
                using (SolidBrush brush = new SolidBrush(color)) g.DrawString(page, font, brush, layout, format);
            }
            font.Dispose();
        }

        private Font PrayerFont(float size)
        {
            // If the font cannot be created, Segoe UI is used at the same size.
            try { return new Font(string.IsNullOrWhiteSpace(_prayer.FontName) ? "Segoe UI" : _prayer.FontName, Math.Max(6f, size), FontStyle.Bold, GraphicsUnit.Pixel); }
            catch { return new Font("Segoe UI", Math.Max(6f, size), FontStyle.Bold, GraphicsUnit.Pixel); }
        }

        private void MovementTick(object sender, EventArgs e)
        {
            if (_prayer == null)
            {
                _movementTimer.Stop();
                return;
            }
            if (_prayer.Movement == "Timer pagina")
            {
                // The page turns after ScrollSpeed x 2 s, at least 2 s, and stops at the last
                // page; no repaint is needed between turns.
                if (_pageClock.Elapsed.TotalSeconds >= Math.Max(1, _prayer.ScrollSpeed) * 2.0 && HasMorePrayerPages) MovePrayerPage(1);
                return;
            }
            Invalidate();
        }

        private void LeavePrayerMode()
        {
            // The timer stops and the image is released before the next document or song takes
            // over.
            _movementTimer.Stop();
            _prayer = null;
            _pages = new List<string>();
            _page = 0;
            if (_prayerImage != null) _prayerImage.Dispose();
            _prayerImage = null;
        }

        private void SetFullScreen(bool fullScreen)
        {
            if (fullScreen == _fullScreen) return;
            if (fullScreen)
            {
                // The normal bounds are saved before going borderless. The state returns to Normal
                // so the screen-sized bounds apply.
                _compactBounds = CompactBounds;
                _fullScreen = true;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                _fullScreen = false;
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = _compactBounds;
            }
            Invalidate();
            // Listeners hear of every real change, whether from a key or a double-click.
            if (FullScreenChanged != null) FullScreenChanged(fullScreen);
        }

        private void LyricsKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // The arrow keys ask for a jump of 10 s either way.
                case Keys.Left: Raise(JumpRequested, -10000); break;
                case Keys.Right: Raise(JumpRequested, 10000); break;
                case Keys.Add:
                case Keys.Oemplus: Raise(TransposeRequested, 1); break;
                case Keys.Subtract:
                case Keys.OemMinus: Raise(TransposeRequested, -1); break;
                case Keys.Up: if (LivePlaylistMoveRequested != null) LivePlaylistMoveRequested(-1); break;
                case Keys.Down: if (LivePlaylistMoveRequested != null) LivePlaylistMoveRequested(1); break;
                case Keys.Return:
                case Keys.Space: if (LiveCommandRequested != null) LiveCommandRequested(e.KeyCode); break;
                case Keys.F11: SetFullScreen(!_fullScreen); break;
                case Keys.Escape: SetFullScreen(false); break;
                // Other keys are left unhandled so they reach the focused control.
                default: return;
            }
            // KeyPreview shows keys to the form first. Marking them handled and suppressed stops
            // them reaching other controls.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private static void Raise(Action<int> handler, int value)
        {
            if (handler != null) handler(value);
        }
    }
}
