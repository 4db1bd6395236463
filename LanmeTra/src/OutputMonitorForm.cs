using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// "Monitor output tracce": one row per track with notes (level meter, name, mute, volume),
    /// the vocal track that Canto# lowers, and the buttons to the track editor and to save a copy
    /// with the current settings. A new song resets the mix; the same song keeps it.
    /// </summary>
    internal sealed class OutputMonitorForm : Form
    {
        public event Action<MidiTrackMixerState> MixerChanged;
        public event Action<int> VocalTrackChanged;
        public event EventHandler EditTracksClicked;
        public event EventHandler SaveCopyClicked;

        private readonly ComboBox _vocal = new ComboBox { Name = "TracciaCanto" };
        private readonly Button _editTracks = new Button { Name = "EditorTracce", Text = "Editor tracce" };
        private readonly TableLayoutPanel _rows = new TableLayoutPanel { Name = "Tracce" };
        private readonly List<TrackRow> _tracks = new List<TrackRow>();
        private MidiSong _song;
        private string _path;
        private bool _loading;

        private sealed class TrackRow
        {
            public int Track;
            public Panel Meter;
            public int Level;
            public CheckBox Mute;
            public TrackBar Volume;
            public bool VolumeSet;
        }

        public OutputMonitorForm()
        {
            Text = "Monitor output tracce";
            Icon = AppBranding.LoadIcon();
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(620, 420);
            MinimumSize = new Size(460, 260);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(8, 6, 8, 2) };
            top.Controls.Add(new Label { Text = "Traccia canto:", Width = 94, Height = 26, TextAlign = ContentAlignment.MiddleLeft });
            _vocal.DropDownStyle = ComboBoxStyle.DropDownList;
            _vocal.Width = 220;
            _vocal.SelectedIndexChanged += delegate
            {
                if (!_loading && VocalTrackChanged != null) VocalTrackChanged(SelectedVocalTrack());
            };
            AppTheme.StyleCombo(_vocal);
            top.Controls.Add(_vocal);
            _editTracks.Width = 110;
            _editTracks.Height = 26;
            _editTracks.Click += delegate { if (EditTracksClicked != null) EditTracksClicked(this, EventArgs.Empty); };
            Button save = new Button { Name = "SalvaCopia", Text = "Salva copia", Width = 100, Height = 26 };
            save.Click += delegate { if (SaveCopyClicked != null) SaveCopyClicked(this, EventArgs.Empty); };
            AppTheme.StyleButton(_editTracks, false);
            AppTheme.StyleButton(save, false);
            top.Controls.Add(_editTracks);
            top.Controls.Add(save);
            root.Controls.Add(top, 0, 0);

            _rows.Dock = DockStyle.Fill;
            _rows.AutoScroll = true;
            _rows.ColumnCount = 4;
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            root.Controls.Add(_rows, 0, 1);
            AppTheme.ApplyToForm(this);
        }

        public void SetEditTracksVisible(bool visible)
        {
            _editTracks.Visible = visible;
        }

        /// <summary>
        /// Lists the tracks with notes and selects vocalTrack without raising VocalTrackChanged. A
        /// different path resets mute and volumes and raises MixerChanged once.
        /// </summary>
        public void SetSong(MidiSong song, string path, int vocalTrack)
        {
            // The path decides whether this is a new song, compared ignoring case. The same path
            // keeps the current mutes and volumes even when the MidiSong object is new. Two null
            // paths also count as the same.
            bool newSong = !string.Equals(path, _path, StringComparison.OrdinalIgnoreCase);
            // Set before the combo and rows are rebuilt. Clearing and selecting items then raises
            // neither VocalTrackChanged nor MixerChanged.
            _loading = true;
            // Read before the rows are cleared, because CurrentState reads the existing rows.
            MidiTrackMixerState kept = newSong ? new MidiTrackMixerState() : CurrentState();
            _song = song;
            _path = path;
            _rows.SuspendLayout();
            _rows.Controls.Clear();
            _rows.RowStyles.Clear();
            _tracks.Clear();
            _vocal.Items.Clear();
            // "Nessuna" (-1) always stays at index 0. It remains selected when vocalTrack has no
            // notes in this song.
            _vocal.Items.Add(new TrackChoice(-1, "Nessuna"));
            _vocal.SelectedIndex = 0;
            if (song != null)
            {
                foreach (int track in song.ChordSourceNotes.Select(n => n.Track).Distinct().OrderBy(t => t))
                {
                    MidiTrackInfoEvent info = song.TrackInfoEvents.FirstOrDefault(t => t.Track == track);
                    // The label is the 1-based track number in two digits plus the track name. For
                    // example, track 2 named Basso shows "03 Basso".
                    string name = (track + 1).ToString("00") + (info != null && !string.IsNullOrWhiteSpace(info.TrackName) ? " " + info.TrackName : "");
                    AddRow(track, name, kept);
                    _vocal.Items.Add(new TrackChoice(track, name));
                    if (track == vocalTrack) _vocal.SelectedIndex = _vocal.Items.Count - 1;
                }
            }
            // One extra percent row takes up the leftover height, so the fixed 36 px rows stay
            // packed at the top.
            _rows.RowCount = _tracks.Count + 1;
            _rows.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _rows.ResumeLayout();
            _loading = false;
            // Raised only after _loading is cleared, so a new song reports its reset mix exactly
            // once.
            if (newSong) RaiseMixer();
        }

        public void UpdatePosition(int ms)
        {
            if (_song == null) return;
            Dictionary<int, int> levels = new Dictionary<int, int>();
            foreach (MidiNote n in _song.ChordSourceNotes)
            {
                // Stopping at the first later note relies on ChordSourceNotes being ordered by
                // StartMs.
                if (n.StartMs > ms) break;
                int level;
                // A track's level is the highest velocity among its notes with StartMs <= ms <
                // EndMs.
                if (n.EndMs > ms && (!levels.TryGetValue(n.Track, out level) || level < n.Velocity)) levels[n.Track] = n.Velocity;
            }
            foreach (TrackRow row in _tracks)
            {
                int level;
                levels.TryGetValue(row.Track, out level);
                if (row.Mute.Checked) level = 0;
                // A meter is repainted only when its level changes, not on every position update.
                if (level == row.Level) continue;
                row.Level = level;
                row.Meter.Invalidate();
            }
        }

        private void AddRow(int track, string name, MidiTrackMixerState kept)
        {
            int volume;
            TrackRow row = new TrackRow { Track = track };
            row.Meter = new Panel { Width = 80, Height = 18, Margin = new Padding(4, 8, 4, 4), BackColor = Color.FromArgb(40, 40, 44) };
            // The bar width is scaled by level/127. For example, velocity 64 on the 80 px meter
            // fills 80*64/127 = 40 px.
            row.Meter.Paint += (s, e) => e.Graphics.FillRectangle(Brushes.LimeGreen, 0, 0, row.Meter.Width * row.Level / 127, row.Meter.Height);
            row.Mute = new CheckBox { Name = "Muto" + track, Text = "Muto", Width = 64, Checked = kept.MutedTracks.Contains(track) };
            row.Mute.CheckedChanged += delegate { RaiseMixer(); };
            // VolumeSet marks volumes that were kept or moved by the user. Untouched rows are left
            // out of TrackVolumes, and their slider shows 100.
            row.VolumeSet = kept.TrackVolumes.TryGetValue(track, out volume);
            // Clamped because TrackBar rejects a Value outside 0..127. Set in the initializer,
            // before ValueChanged is hooked, so building the row raises nothing.
            row.Volume = new TrackBar { Name = "Volume" + track, Minimum = 0, Maximum = 127, TickStyle = TickStyle.None, Width = 160, Value = row.VolumeSet ? Math.Max(0, Math.Min(127, volume)) : 100 };
            row.Volume.ValueChanged += delegate
            {
                row.VolumeSet = true;
                RaiseMixer();
            };
            // The row's table index is the count of rows already added.
            int index = _tracks.Count;
            _rows.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            _rows.Controls.Add(row.Meter, 0, index);
            _rows.Controls.Add(new Label { Text = name, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 1, index);
            _rows.Controls.Add(row.Mute, 2, index);
            _rows.Controls.Add(row.Volume, 3, index);
            _tracks.Add(row);
        }

        private MidiTrackMixerState CurrentState()
        {
            MidiTrackMixerState state = new MidiTrackMixerState();
            foreach (TrackRow row in _tracks)
            {
                if (row.Mute.Checked) state.MutedTracks.Add(row.Track);
                if (row.VolumeSet) state.TrackVolumes[row.Track] = row.Volume.Value;
            }
            return state;
        }

        private void RaiseMixer()
        {
            // Suppressed while SetSong rebuilds the rows.
            if (!_loading && MixerChanged != null) MixerChanged(CurrentState());
        }

        private int SelectedVocalTrack()
        {
            TrackChoice choice = _vocal.SelectedItem as TrackChoice;
            return choice == null ? -1 : choice.Track;
        }

        private sealed class TrackChoice
        {
            public readonly int Track;
            private readonly string _text;
            public TrackChoice(int track, string text) { Track = track; _text = text; }
            public override string ToString() { return _text; }
        }
    }
}
