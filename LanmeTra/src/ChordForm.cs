using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// "Accordi": the chord sounding now, large, and the next ones, named in the international or
    /// Italian way and transposed with the song. The track list chooses the tracks the chords are
    /// read from ("Acc.") and the tracks that are heard ("Audio"), with a light per track.
    /// </summary>
    internal sealed class ChordForm : Form
    {
        /// <summary>
        /// The index is semitones above C: C is 0, C# is 1, B is 11.
        /// </summary>
        private static readonly string[] SharpRoots = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

        public event EventHandler NameModeChanged;
        public event Action<List<int>> ChordTracksChanged;
        public event Action<List<int>> AudibleTracksChanged;

        private readonly ComboBox _naming = new ComboBox();
        private readonly ChordView _view = new ChordView();
        private readonly DataGridView _tracks = new DataGridView();
        private MidiSong _song;
        private List<ChordEvent> _chords = new List<ChordEvent>();
        private int _transpose;
        private int _current = -1;
        private bool _loading;

        public ChordForm()
        {
            Text = "Accordi";
            Icon = AppBranding.LoadIcon();
            StartPosition = FormStartPosition.Manual;
            Size = new Size(640, 420);
            MinimumSize = new Size(400, 280);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            Controls.Add(root);

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(8, 4, 8, 2) };
            top.Controls.Add(new Label { Text = "Nomi:", Width = 44, Height = 26, TextAlign = ContentAlignment.MiddleLeft });
            _naming.DropDownStyle = ComboBoxStyle.DropDownList;
            _naming.Width = 200;
            _naming.Items.Add("Internazionali (C D E)");
            _naming.Items.Add("Italiani (Do Re Mi)");
            _naming.SelectedIndex = 0;
            _naming.SelectedIndexChanged += delegate
            {
                _view.Invalidate();
                // _loading keeps the NameMode setter from raising NameModeChanged.
                if (!_loading && NameModeChanged != null) NameModeChanged(this, EventArgs.Empty);
            };
            AppTheme.StyleCombo(_naming);
            top.Controls.Add(_naming);
            root.Controls.Add(top, 0, 0);

            _view.Dock = DockStyle.Fill;
            _view.Window = this;
            root.Controls.Add(_view, 0, 1);

            _tracks.Dock = DockStyle.Fill;
            _tracks.AllowUserToAddRows = false;
            _tracks.AllowUserToDeleteRows = false;
            _tracks.RowHeadersVisible = false;
            _tracks.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _tracks.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _tracks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Luce", HeaderText = "", FillWeight = 8, ReadOnly = true });
            _tracks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Traccia", HeaderText = "Traccia", FillWeight = 60, ReadOnly = true });
            _tracks.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Acc", HeaderText = "Acc.", FillWeight = 16 });
            _tracks.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Audio", HeaderText = "Audio", FillWeight = 16 });
            // A checkbox cell stays in edit mode after a click, and CellValueChanged fires only
            // once the edit ends, so it is committed at once.
            _tracks.CellContentClick += delegate { if (_tracks.CurrentCell is DataGridViewCheckBoxCell) _tracks.EndEdit(); };
            _tracks.CellValueChanged += TrackCheckChanged;
            root.Controls.Add(_tracks, 0, 2);
            AppTheme.ApplyToForm(this);
        }

        /// <summary>
        /// 0 shows the international names (C, Am7), 1 the Italian ones (Do, Lam7).
        /// </summary>
        public int NameMode
        {
            // Any index other than 1 reads as 0.
            get { return _naming.SelectedIndex == 1 ? 1 : 0; }
            set
            {
                _loading = true;
                _naming.SelectedIndex = value == 1 ? 1 : 0;
                _loading = false;
            }
        }

        public void SetTranspose(int semitones)
        {
            // Clamped to one octave either way.
            _transpose = Math.Max(-12, Math.Min(12, semitones));
            _view.Invalidate();
        }

        public void SetSong(MidiSong song)
        {
            // Read before FillTracks replaces the rows, all audible. If a choice was in force,
            // listeners get null so the new song is heard in full.
            bool hadAudibleChoice = Rows().Any(r => !(bool)r.Cells["Audio"].Value);
            _song = song;
            // Sorted by time because FindChord searches by halves.
            _chords = song == null || song.Chords == null ? new List<ChordEvent>() : song.Chords.OrderBy(c => c.TimeMs).ToList();
            _current = -1;
            FillTracks(song == null ? null : song.ChordTracks);
            _view.Invalidate();
            if (hadAudibleChoice && AudibleTracksChanged != null) AudibleTracksChanged(null);
        }

        /// <summary>
        /// The saved chord-source tracks; null or empty gives the song's own. The chords are built
        /// again from the song's notes, which the song keeps unchanged.
        /// </summary>
        public void SetChordTracks(IList<int> tracks)
        {
            if (_song == null) return;
            // An empty saved list falls back to the song's own chord tracks.
            List<int> chosen = tracks == null || tracks.Count == 0 ? _song.ChordTracks : tracks.ToList();
            _loading = true;
            // _loading stops TrackCheckChanged from raising ChordTracksChanged while the saved
            // choice is restored.
            foreach (DataGridViewRow row in Rows()) row.Cells["Acc"].Value = chosen.Contains((int)row.Tag);
            _loading = false;
            RebuildChords(chosen);
        }

        public void UpdatePosition(int ms)
        {
            int index = FindChord(ms);
            // The lights are updated only while the window is visible; the chord index is always
            // kept current for GetCompactChordLines.
            if (Visible) UpdateTrackLights(ms);
            // Repaints only when the chord changes.
            if (index == _current) return;
            _current = index;
            _view.Invalidate();
        }

        public void UpdateTrackLights(int ms)
        {
            if (_song == null) return;
            // A note sounds from StartMs inclusive to EndMs exclusive.
            HashSet<int> sounding = new HashSet<int>(_song.ChordSourceNotes.Where(n => n.StartMs <= ms && n.EndMs > ms).Select(n => n.Track));
            foreach (DataGridViewRow row in Rows())
            {
                Color color = sounding.Contains((int)row.Tag) ? Color.LimeGreen : Color.FromArgb(60, 60, 60);
                // Compared first so a style is not reset, and the cell repainted, on every
                // position update. The selection colour matches so the light also shows on the
                // selected row.
                if (row.Cells["Luce"].Style.BackColor != color) row.Cells["Luce"].Style.BackColor = row.Cells["Luce"].Style.SelectionBackColor = color;
            }
        }

        public void GetCompactChordLines(out string mainLine, out string nextLine)
        {
            // Before the first chord _current is -1, so the main line is empty and the next line
            // lists the first three.
            mainLine = _current >= 0 && _current < _chords.Count ? DisplayName(_chords[_current]) : "";
            nextLine = string.Join("  ", _chords.Skip(_current + 1).Take(3).Select(DisplayName));
        }

        internal string DisplayName(ChordEvent chord)
        {
            if (chord == null) return "";
            // Untransposed names come as stored. A blank ItalianName falls through to rebuilding
            // it from Name with a shift of 0.
            if (_transpose == 0 && NameMode == 1 && !string.IsNullOrWhiteSpace(chord.ItalianName)) return chord.ItalianName;
            if (_transpose == 0 && NameMode == 0) return chord.Name ?? "";
            string name = chord.Name ?? "";
            // In a slash chord the bass note moves by the same semitones as the chord.
            int slash = name.IndexOf('/');
            string main = slash >= 0 ? name.Substring(0, slash) : name;
            string result = TransposeName(main);
            if (slash >= 0) result += "/" + TransposeName(name.Substring(slash + 1));
            return result;
        }

        /// <summary>
        /// Root (C, C#, Db ... B) plus suffix; the root moves by the transposition and is written
        /// in the chosen naming. A name without a known root stays as it is.
        /// </summary>
        private string TransposeName(string name)
        {
            // The root is one letter, or two when followed by '#' or 'b': "Bb7" splits into "Bb"
            // and "7".
            int length = name.Length > 1 && (name[1] == '#' || name[1] == 'b') ? 2 : 1;
            // An empty name finds no root and is returned as it is.
            string head = name.Length == 0 ? "" : name.Substring(0, length);
            int root = Array.IndexOf(SharpRoots, head);
            // A root missing from the sharp table is looked up in EnglishRoots, which shares the
            // same semitone index.
            if (root < 0) root = Array.IndexOf(MidiKaraokeReader.EnglishRoots, head);
            if (root < 0) return name;
            // The double modulo keeps negative shifts in range: C (0) moved by -3 gives (-3 % 12 +
            // 12) % 12 = 9.
            int moved = ((root + _transpose) % 12 + 12) % 12;
            return (NameMode == 1 ? MidiKaraokeReader.ItalianRoots : MidiKaraokeReader.EnglishRoots)[moved] + name.Substring(length);
        }

        /// <summary>
        /// Gives the last chord at or before ms, or -1 before the first chord or when there are
        /// none.
        /// </summary>
        private int FindChord(int ms)
        {
            int low = 0, high = _chords.Count - 1, found = -1;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                if (_chords[mid].TimeMs <= ms) { found = mid; low = mid + 1; }
                else high = mid - 1;
            }
            return found;
        }

        private IEnumerable<DataGridViewRow> Rows()
        {
            return _tracks.Rows.Cast<DataGridViewRow>();
        }

        private void FillTracks(List<int> chordTracks)
        {
            _loading = true;
            _tracks.Rows.Clear();
            if (_song != null)
            {
                foreach (ChordTrackInfo info in _song.ChordTrackInfos)
                {
                    // Track numbers are shown from 1 with two digits (track 0 is "01"). Every
                    // track starts audible.
                    int index = _tracks.Rows.Add("", (info.Track + 1).ToString("00") + " " + info, chordTracks != null && chordTracks.Contains(info.Track), true);
                    _tracks.Rows[index].Tag = info.Track;
                }
            }
            _loading = false;
        }

        private void TrackCheckChanged(object sender, DataGridViewCellEventArgs e)
        {
            // A negative row index is the header row.
            if (_loading || e.RowIndex < 0) return;
            string column = _tracks.Columns[e.ColumnIndex].Name;
            if (column == "Acc")
            {
                List<int> tracks = Rows().Where(r => (bool)r.Cells["Acc"].Value).Select(r => (int)r.Tag).ToList();
                RebuildChords(tracks);
                if (ChordTracksChanged != null) ChordTracksChanged(tracks);
            }
            else if (column == "Audio")
            {
                List<int> audible = Rows().Where(r => (bool)r.Cells["Audio"].Value).Select(r => (int)r.Tag).ToList();
                // All tracks audible is reported as null, meaning no filter, as in SetSong.
                if (audible.Count == _tracks.Rows.Count) audible = null;
                if (AudibleTracksChanged != null) AudibleTracksChanged(audible);
            }
        }

        private void RebuildChords(List<int> tracks)
        {
            // Without source notes the current chords are kept.
            if (_song == null || _song.ChordSourceNotes.Count == 0) return;
            _chords = MidiKaraokeReader.BuildChords(_song.ChordSourceNotes, _song.ChordTempoEvents, _song.Division, tracks);
            // The next UpdatePosition finds the chord again.
            _current = -1;
            _view.Invalidate();
        }

        private sealed class ChordView : Panel
        {
            public ChordForm Window;

            public ChordView()
            {
                DoubleBuffered = true;
                BackColor = Color.FromArgb(24, 26, 32);
                ResizeRedraw = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (Window == null) return;
                List<ChordEvent> chords = Window._chords;
                int current = Window._current;
                ChordEvent now = current >= 0 && current < chords.Count ? chords[current] : null;
                Graphics g = e.Graphics;
                // Sizes follow the panel height: at 200 px the big font is 84 px and the small 26
                // px, with floors of 10 and 8.
                using (Font big = new Font("Arial", Math.Max(10f, Height * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (Font small = new Font("Arial", Math.Max(8f, Height * 0.13f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush gold = new SolidBrush(Color.FromArgb(255, 220, 90)))
                {
                    // "Nessun accordo" shows only when there are no chords at all; before the
                    // first chord the line is empty.
                    string main = now == null ? (chords.Count == 0 ? "Nessun accordo" : "") : Window.DisplayName(now);
                    g.DrawString(main, now == null ? small : big, gold, 16, 8);
                    if (now != null) g.DrawString("Battuta " + now.Bar, small, Brushes.Silver, 20, 12 + big.Height);
                    float x = Width * 0.55f;
                    float y = 12;
                    foreach (ChordEvent next in chords.Skip(current + 1).Take(4))
                    {
                        g.DrawString(Window.DisplayName(next) + "   (batt. " + next.Bar + ")", small, Brushes.Gainsboro, x, y);
                        y += small.Height * 1.3f;
                    }
                }
            }
        }
    }
}
