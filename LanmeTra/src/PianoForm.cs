using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// "Piano": an 88-key keyboard (MIDI 21-108) lighting the keys of the chosen track, or of every
    /// track, that sound at the playback position. Drums are left out.
    /// </summary>
    internal sealed class PianoForm : Form
    {
        /// <summary>
        /// MIDI note range of an 88-key piano. Notes outside it are tracked in Lit but never drawn.
        /// </summary>
        private const int LowKey = 21;
        private const int HighKey = 108;

        private readonly ComboBox _tracks = new ComboBox();
        private readonly KeyboardView _keyboard = new KeyboardView();
        private MidiSong _song;
        private List<MidiNote> _notes = new List<MidiNote>();
        private int _lastMs;

        public PianoForm()
        {
            Text = "Piano";
            Icon = AppBranding.LoadIcon();
            StartPosition = FormStartPosition.Manual;
            Size = new Size(900, 240);
            MinimumSize = new Size(500, 170);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(8, 4, 8, 2) };
            top.Controls.Add(new Label { Text = "Traccia:", Width = 58, Height = 26, TextAlign = ContentAlignment.MiddleLeft });
            _tracks.DropDownStyle = ComboBoxStyle.DropDownList;
            _tracks.Width = 340;
            _tracks.SelectedIndexChanged += delegate { SelectNotes(); };
            AppTheme.StyleCombo(_tracks);
            top.Controls.Add(_tracks);
            root.Controls.Add(top, 0, 0);
            _keyboard.Dock = DockStyle.Fill;
            root.Controls.Add(_keyboard, 0, 1);
            AppTheme.ApplyToForm(this);
        }

        public void SetSong(MidiSong song)
        {
            _song = song;
            _tracks.Items.Clear();
            _tracks.Items.Add(new TrackItem(-1, "Tutte le tracce"));
            if (song != null)
            {
                // Channel 9 (zero-based) is the General MIDI percussion channel. A track with only
                // drum notes gets no entry.
                foreach (var group in song.ChordSourceNotes.Where(n => n.Channel != 9).GroupBy(n => n.Track).OrderBy(g => g.Key))
                {
                    MidiTrackInfoEvent info = song.TrackInfoEvents.FirstOrDefault(t => t.Track == group.Key);
                    string name = info != null && !string.IsNullOrWhiteSpace(info.TrackName) ? " - " + info.TrackName : "";
                    string inst = info != null && !string.IsNullOrWhiteSpace(info.InstrumentName) ? " / " + info.InstrumentName : "";
                    // Example label: "02 - Basso / Piano (120 note)", where the count excludes
                    // drum notes.
                    _tracks.Items.Add(new TrackItem(group.Key, (group.Key + 1).ToString("00") + name + inst + " (" + group.Count() + " note)"));
                }
            }
            _tracks.SelectedIndex = 0;
            SelectNotes();
        }

        public void UpdatePosition(int ms)
        {
            _lastMs = ms;
            bool[] keys = SoundingKeys(ms);
            // Skips the repaint when the same keys are lit.
            if (keys.SequenceEqual(_keyboard.Lit)) return;
            _keyboard.Lit = keys;
            _keyboard.Invalidate();
        }

        /// <summary>
        /// The keys of the chosen notes with StartMs &lt;= ms &lt; EndMs.
        /// </summary>
        internal bool[] SoundingKeys(int ms)
        {
            // Sized for every MIDI note number 0..127, so n.Note needs no range check.
            bool[] keys = new bool[128];
            foreach (MidiNote n in _notes)
            {
                // Valid because SelectNotes keeps _notes ordered by StartMs.
                if (n.StartMs > ms) break;
                if (n.EndMs > ms) keys[n.Note] = true;
            }
            return keys;
        }

        private void SelectNotes()
        {
            TrackItem item = _tracks.SelectedItem as TrackItem;
            int track = item == null ? -1 : item.Track;
            // Sorted by StartMs for the early break in SoundingKeys.
            _notes = _song == null ? new List<MidiNote>() : _song.ChordSourceNotes.Where(n => n.Channel != 9 && (track < 0 || n.Track == track)).OrderBy(n => n.StartMs).ToList();
            // Cleared first so the view drops the previous selection's keys. If the new set is
            // empty, UpdatePosition returns early, hence the explicit Invalidate.
            _keyboard.Lit = new bool[128];
            UpdatePosition(_lastMs);
            _keyboard.Invalidate();
        }

        private static bool IsBlack(int key)
        {
            // Pitch class with C = 0; 1, 3, 6, 8, 10 are the sharps.
            int pc = key % 12;
            return pc == 1 || pc == 3 || pc == 6 || pc == 8 || pc == 10;
        }

        private sealed class TrackItem
        {
            public readonly int Track;
            private readonly string _text;
            public TrackItem(int track, string text) { Track = track; _text = text; }
            public override string ToString() { return _text; }
        }

        private sealed class KeyboardView : Panel
        {
            public bool[] Lit = new bool[128];

            public KeyboardView()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                BackColor = Color.FromArgb(30, 30, 34);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                // 52 white keys from 21 to 108. For example, a 524 px wide view gives (524-4)/52 =
                // 10 px per key.
                int whites = Enumerable.Range(LowKey, HighKey - LowKey + 1).Count(k => !IsBlack(k));
                float w = (Width - 4) / (float)whites;
                float h = Height - 6;
                float x = 2;
                Dictionary<int, float> whiteX = new Dictionary<int, float>();
                for (int key = LowKey; key <= HighKey; key++)
                {
                    if (IsBlack(key)) continue;
                    whiteX[key] = x;
                    g.FillRectangle(Lit[key] ? Brushes.DeepSkyBlue : Brushes.White, x, 3, w - 1, h);
                    g.DrawRectangle(Pens.Black, x, 3, w - 1, h);
                    x += w;
                }
                // Black keys are drawn after all white keys so they overlap them. Each starts at
                // 65% across the white key below it and is 62% as tall.
                for (int key = LowKey; key <= HighKey; key++)
                {
                    if (!IsBlack(key) || !whiteX.ContainsKey(key - 1)) continue;
                    float bx = whiteX[key - 1] + w * 0.65f;
                    g.FillRectangle(Lit[key] ? Brushes.DodgerBlue : Brushes.Black, bx, 3, w * 0.7f, h * 0.62f);
                }
            }
        }
    }
}
