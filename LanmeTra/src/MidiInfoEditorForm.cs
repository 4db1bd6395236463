using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// "Editor tracce": the song's tracks (name, instrument, channel, program, mute, solo, volume,
    /// activity) and its text events (edit, delete). Mute and volume changes raise MixerChanged,
    /// solo changes SoloTracksChanged; "Salva copia" writes the edits into a copy, never over the
    /// source.
    /// </summary>
    internal sealed class MidiInfoEditorForm : Form
    {
        public event Action<MidiTrackMixerState> MixerChanged;
        public event Action<HashSet<int>> SoloTracksChanged;

        private readonly DataGridView _tracks = new DataGridView { Name = "Tracce" };
        private readonly DataGridView _events = new DataGridView { Name = "Eventi" };
        private MidiSong _song;
        private string _path;
        /// <summary>
        /// Set while the grids are filled or synced from code, so TrackCellChanged raises no event
        /// for values the user did not type.
        /// </summary>
        private bool _loading;

        public MidiInfoEditorForm()
        {
            Text = "Editor tracce";
            Icon = AppBranding.LoadIcon();
            StartPosition = FormStartPosition.Manual;
            Size = new Size(720, 440);
            MinimumSize = new Size(500, 300);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Controls.Add(root);

            SetupGrid(_tracks);
            _tracks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Luce", HeaderText = "", FillWeight = 5, ReadOnly = true });
            _tracks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Traccia", HeaderText = "N.", FillWeight = 7, ReadOnly = true });
            _tracks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Nome", FillWeight = 30 });
            _tracks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Strumento", HeaderText = "Strumento", FillWeight = 24 });
            _tracks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Canale", HeaderText = "Canale", FillWeight = 9 });
            _tracks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Programma", HeaderText = "Program", FillWeight = 9 });
            _tracks.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Muto", HeaderText = "Muto", FillWeight = 7 });
            _tracks.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Solo", HeaderText = "Solo", FillWeight = 7 });
            _tracks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Volume", HeaderText = "Volume", FillWeight = 9 });
            _tracks.CellValueChanged += TrackCellChanged;
            root.Controls.Add(_tracks, 0, 0);

            SetupGrid(_events);
            _events.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "Id", FillWeight = 7, ReadOnly = true });
            _events.Columns.Add(new DataGridViewTextBoxColumn { Name = "Traccia", HeaderText = "Traccia", FillWeight = 8, ReadOnly = true });
            _events.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tick", HeaderText = "Tick", FillWeight = 10, ReadOnly = true });
            _events.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tipo", HeaderText = "Tipo", FillWeight = 14, ReadOnly = true });
            _events.Columns.Add(new DataGridViewTextBoxColumn { Name = "Testo", HeaderText = "Testo", FillWeight = 45 });
            _events.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Karaoke", HeaderText = "Karaoke", FillWeight = 8, ReadOnly = true });
            _events.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Elimina", HeaderText = "Elimina", FillWeight = 8 });
            root.Controls.Add(_events, 0, 1);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6, 4, 6, 4) };
            Button close = new Button { Text = "Chiudi", Width = 90, Height = 28 };
            close.Click += delegate { Close(); };
            Button save = new Button { Text = "Salva copia", Width = 110, Height = 28 };
            save.Click += delegate { SaveCopyWithDialog(); };
            AppTheme.StyleButton(close, false);
            AppTheme.StyleButton(save, false);
            buttons.Controls.Add(close);
            buttons.Controls.Add(save);
            root.Controls.Add(buttons, 0, 2);
            AppTheme.ApplyToForm(this);
        }

        private static void SetupGrid(DataGridView grid)
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // A checkbox cell only raises CellValueChanged once its edit ends, so ending the edit
            // on click applies Muto and Solo at once rather than when the cell loses focus.
            grid.CellContentClick += delegate { if (grid.CurrentCell is DataGridViewCheckBoxCell) grid.EndEdit(); };
        }

        public void SetSong(MidiSong song, string path)
        {
            _loading = true;
            _song = song;
            _path = path;
            Text = song == null ? "Editor tracce" : "Editor tracce - " + song.Title;
            _tracks.Rows.Clear();
            _events.Rows.Clear();
            if (song != null)
            {
                foreach (MidiTrackInfoEvent info in song.TrackInfoEvents)
                {
                    // The channel shown is the one carrying most of the track's notes; a track
                    // with no notes shows a blank channel.
                    MidiNote first = song.ChordSourceNotes.Where(n => n.Track == info.Track).GroupBy(n => n.Channel).OrderByDescending(g => g.Count()).Select(g => g.First()).FirstOrDefault();
                    // Track and channel are shown counting from 1.
                    int row = _tracks.Rows.Add("", info.Track + 1, info.TrackName ?? "", info.InstrumentName ?? "", first == null ? "" : (first.Channel + 1).ToString(), "", false, false, "");
                    _tracks.Rows[row].Tag = info;
                    // The Tag keeps the channel as first shown, so SaveCopyTo can tell an
                    // untouched channel from one the user typed.
                    _tracks.Rows[row].Cells["Canale"].Tag = _tracks.Rows[row].Cells["Canale"].Value;
                }
                foreach (MidiInfoEvent ev in song.InfoEvents)
                {
                    int row = _events.Rows.Add(ev.Id, ev.Track + 1, ev.Tick, ev.TypeName, ev.Text, ev.UsedForKaraoke, false);
                    _events.Rows[row].Tag = ev;
                }
            }
            _loading = false;
        }

        /// <summary>
        /// Shows mute, solo and volume from the main window's mixer without raising any event.
        /// </summary>
        public void ApplyMixerState(MidiTrackMixerState state)
        {
            // The flag stops these writes from raising MixerChanged back to the mixer that sent
            // them.
            _loading = true;
            foreach (DataGridViewRow row in _tracks.Rows)
            {
                int track = ((MidiTrackInfoEvent)row.Tag).Track;
                int volume;
                row.Cells["Muto"].Value = state != null && state.MutedTracks.Contains(track);
                row.Cells["Solo"].Value = state != null && state.SoloTracks.Contains(track);
                // A track with no volume entry shows a blank cell, which is not sent back as a
                // volume.
                row.Cells["Volume"].Value = state != null && state.TrackVolumes.TryGetValue(track, out volume) ? volume.ToString() : "";
            }
            _loading = false;
        }

        public void UpdatePosition(int ms)
        {
            if (_song == null) return;
            // A note lights its track from its start up to, but not including, its end, so a note
            // ending exactly at ms is off.
            HashSet<int> sounding = new HashSet<int>(_song.ChordSourceNotes.Where(n => n.StartMs <= ms && n.EndMs > ms).Select(n => n.Track));
            foreach (DataGridViewRow row in _tracks.Rows)
            {
                Color color = sounding.Contains(((MidiTrackInfoEvent)row.Tag).Track) ? Color.LimeGreen : Color.FromArgb(60, 60, 60);
                // Colours are assigned only when they change, since this runs on every position
                // update. SelectionBackColor is set too, so a selected row still shows its light.
                if (row.Cells["Luce"].Style.BackColor != color) row.Cells["Luce"].Style.BackColor = row.Cells["Luce"].Style.SelectionBackColor = color;
            }
        }

        private void TrackCellChanged(object sender, DataGridViewCellEventArgs e)
        {
            // A negative RowIndex is the header row.
            if (_loading || e.RowIndex < 0) return;
            string column = _tracks.Columns[e.ColumnIndex].Name;
            if (column == "Solo")
            {
                // Solo goes out on its own event with every soloed track, not only the changed
                // one.
                if (SoloTracksChanged != null) SoloTracksChanged(new HashSet<int>(TracksChecked("Solo")));
            }
            else if ((column == "Muto" || column == "Volume") && MixerChanged != null)
            {
                MidiTrackMixerState state = new MidiTrackMixerState();
                foreach (int track in TracksChecked("Muto")) state.MutedTracks.Add(track);
                foreach (int track in TracksChecked("Solo")) state.SoloTracks.Add(track);
                foreach (DataGridViewRow row in _tracks.Rows)
                {
                    // The volume is clamped, so "200" gives 127 and "-5" gives 0; a blank or
                    // non-numeric cell gives -1 and the track is left out of TrackVolumes.
                    int volume = Number(row.Cells["Volume"].Value, 0, 127);
                    if (volume >= 0) state.TrackVolumes[((MidiTrackInfoEvent)row.Tag).Track] = volume;
                }
                MixerChanged(state);
            }
        }

        private IEnumerable<int> TracksChecked(string column)
        {
            return _tracks.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[column].Value is bool && (bool)r.Cells[column].Value).Select(r => ((MidiTrackInfoEvent)r.Tag).Track);
        }

        /// <summary>
        /// The cell as a number within min..max, or -1 when it is blank or not a number.
        /// </summary>
        private static int Number(object value, int min, int max)
        {
            int number;
            // The -1 result lies below every min passed in this class, so callers can test for ">=
            // 0".
            if (value == null || !int.TryParse(value.ToString().Trim(), out number)) return -1;
            return Math.Max(min, Math.Min(max, number));
        }

        private void SaveCopyWithDialog()
        {
            // Nothing is saved without a source file to copy from.
            if (_song == null || string.IsNullOrWhiteSpace(_path)) return;
            // Ending the edits commits any cell still being typed in, so its text is read below.
            _tracks.EndEdit();
            _events.EndEdit();
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Salva copia MIDI modificata";
                dialog.Filter = "MIDI (*.mid)|*.mid|Karaoke (*.kar)|*.kar";
                dialog.InitialDirectory = Path.GetDirectoryName(_path);
                // For example, "Song.kar" is offered as "Song Modificato.kar" in the same folder.
                dialog.FileName = Path.GetFileNameWithoutExtension(_path) + " Modificato" + Path.GetExtension(_path);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    SaveCopyTo(dialog.FileName);
                    MessageBox.Show(this, "Copia MIDI salvata.", "Editor tracce", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Errore durante il salvataggio:\r\n" + ex.Message, "Editor tracce", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Text edits go by event Id; a track name or instrument typed where the track had none is
        /// added as a new event; checked events are removed; channel, program and volume go as
        /// track settings.
        /// </summary>
        internal void SaveCopyTo(string target)
        {
            // Full paths are compared ignoring case, so a relative path or a name that differs
            // only in case still cannot overwrite the source.
            if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(_path), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Scegli un nome diverso dal file originale.");
            Dictionary<int, string> edits = new Dictionary<int, string>();
            List<int> removed = new List<int>();
            foreach (DataGridViewRow row in _events.Rows)
            {
                MidiInfoEvent ev = (MidiInfoEvent)row.Tag;
                string text = Convert.ToString(row.Cells["Testo"].Value) ?? "";
                // A row checked for removal is removed even if its text was also edited.
                if (row.Cells["Elimina"].Value is bool && (bool)row.Cells["Elimina"].Value) removed.Add(ev.Id);
                else if (text != ev.Text) edits[ev.Id] = text;
            }
            List<MidiTextAddition> additions = new List<MidiTextAddition>();
            Dictionary<int, MidiTrackChannelSettings> settings = new Dictionary<int, MidiTrackChannelSettings>();
            foreach (DataGridViewRow row in _tracks.Rows)
            {
                MidiTrackInfoEvent info = (MidiTrackInfoEvent)row.Tag;
                // Track names run after the event rows, so a name changed here overrides an edit
                // of the same event in the lower grid.
                EditName(info.Track, info.TrackNameId, info.TrackName, Convert.ToString(row.Cells["Nome"].Value), 0x03, edits, additions, removed);
                EditName(info.Track, info.InstrumentNameId, info.InstrumentName, Convert.ToString(row.Cells["Strumento"].Value), 0x04, edits, additions, removed);
                // An unchanged channel gives -1. A typed 1..16 is clamped, and a blank or
                // non-numeric value gives -1.
                int channel = Convert.ToString(row.Cells["Canale"].Value) == Convert.ToString(row.Cells["Canale"].Tag) ? -1 : Number(row.Cells["Canale"].Value, 1, 16);
                MidiTrackChannelSettings setting = new MidiTrackChannelSettings
                {
                    Channel = channel > 0 ? channel - 1 : -1,
                    Program = Number(row.Cells["Programma"].Value, 0, 127),
                    Volume = Number(row.Cells["Volume"].Value, 0, 127)
                };
                // A track gets settings only when at least one of channel, program or volume is
                // set.
                if (setting.Channel >= 0 || setting.Program >= 0 || setting.Volume >= 0) settings[info.Track] = setting;
            }
            MidiInfoWriter.SaveCopy(_path, target, edits, additions, removed, settings);
        }

        private static void EditName(int track, int id, string old, string typed, int type, Dictionary<int, string> edits, List<MidiTextAddition> additions, List<int> removed)
        {
            typed = (typed ?? "").Trim();
            // Comparison is on trimmed text, and an event checked for removal is not edited back
            // in.
            if (typed == (old ?? "").Trim() || removed.Contains(id)) return;
            // An existing event is edited even to empty text. Without one (a negative Id), blank
            // input adds nothing.
            if (id >= 0) edits[id] = typed;
            else if (typed.Length > 0) additions.Add(new MidiTextAddition { Track = track, Type = type, Text = typed });
        }
    }
}
