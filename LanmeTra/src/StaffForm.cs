/*
 * Shows a MIDI song's notes one track at a time on a grand staff that follows playback, and
 * exports the chosen track as a MusicXML file. The host calls SetSong once per song, which sets
 * timing, rebuilds the track list and resets the position to zero; it then calls UpdatePosition as
 * playback advances. Picking a track filters the song's notes and hands them, sorted by start
 * tick, to the inner StaffView. StaffView converts milliseconds to ticks through the tempo map and
 * paints four 4/4 measures around that tick. The export button quantizes the same filtered notes
 * to sixteenths and writes them through MusicXmlExporter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
internal sealed class StaffForm : Form
{
    private readonly ComboBox _tracks = new ComboBox();
    private readonly Button _exportMusicXml = new Button();
    private readonly StaffView _staff = new StaffView();
    /// <summary>
    /// Current song, or null before one is set; every handler checks it before touching note lists.
    /// </summary>
    private MidiSong _song;
    /// <summary>
    /// Last playback position in milliseconds, kept so a newly chosen track can be drawn at the
    /// same point in time.
    /// </summary>
    private int _lastMs;

    public StaffForm()
    {
        Text = "Pentagramma"; StartPosition = FormStartPosition.Manual; Size = new Size(980, 380);
        MinimumSize = new Size(700, 280); SizeGripStyle = SizeGripStyle.Show;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);
        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(10,6,10,4), BackColor = Color.FromArgb(242,242,242) };
        root.Controls.Add(top, 0, 0);
        top.Controls.Add(new Label { Text = "Traccia:", Width = 58, Height = 28, TextAlign = ContentAlignment.MiddleLeft });
        _tracks.Width = 340; _tracks.DropDownStyle = ComboBoxStyle.DropDownList;
        _tracks.SelectedIndexChanged += (sender, args) => UpdateSelectedTrack();
        top.Controls.Add(_tracks);
        _exportMusicXml.Text = "Esporta MusicXML"; _exportMusicXml.Width = 130; _exportMusicXml.Height = 26;
        _exportMusicXml.Click += (sender, args) => ExportSelectedTrackMusicXml();
        top.Controls.Add(_exportMusicXml);
        _staff.Dock = DockStyle.Fill; root.Controls.Add(_staff, 0, 1);
    }

    public void SetSong(MidiSong song)
    {
        _song = song; Text = song == null ? "Pentagramma" : "Pentagramma - " + song.Title;
        // Timing goes to the view before FillTracks and UpdatePosition run, so the tick computed
        // for position 0 and every later position uses this song's division and tempo map; a null
        // song falls back to 480 ticks per quarter and the view's default tempo.
        _staff.SetTiming(song == null ? 480 : song.Division, song == null ? null : song.ChordTempoEvents);
        FillTracks(); UpdatePosition(0);
    }

    public void UpdatePosition(int ms) { _lastMs = ms; _staff.SetPosition(ms); }

    /// <summary>
    /// Rebuilds the combo with one entry per track number 0 to 15, so the item index equals the
    /// track number.
    /// </summary>
    private void FillTracks()
    {
        // The old selection is read before Clear, because clearing empties SelectedItem and
        // SelectedTrack would then return -1.
        int old = SelectedTrack; _tracks.Items.Clear();
        if (_song == null) { _staff.SetNotes(null, -1); return; }
        for (int i = 0; i < 16; i++)
        {
            // Only the first info event for a track is used; with no match, name and instrument
            // are left out of the label.
            var info = _song.TrackInfoEvents != null ? _song.TrackInfoEvents.FirstOrDefault(t => t.Track == i) : null;
            string name = info != null && !string.IsNullOrWhiteSpace(info.TrackName) ? " - " + info.TrackName : "";
            string inst = info != null && !string.IsNullOrWhiteSpace(info.InstrumentName) ? " / " + info.InstrumentName : "";
            int count = _song.ChordSourceNotes != null ? _song.ChordSourceNotes.Count(n => n.Track == i) : 0;
            _tracks.Items.Add(new TrackItem(i, (i + 1).ToString("00") + name + inst + " (" + count + " note)"));
        }
        // Keeps the previously shown track across songs; on the first fill (old is -1) it picks
        // the busiest track, and the result is clamped into 0..15 before use.
        int sel = old >= 0 ? old : FirstTrackWithNotes();
        // UpdateSelectedTrack is called directly so the staff is refreshed regardless of whether
        // setting SelectedIndex raised the change event.
        _tracks.SelectedIndex = Math.Max(0, Math.Min(_tracks.Items.Count - 1, sel)); UpdateSelectedTrack();
    }

    /// <summary>
    /// Returns the track holding the most notes; on a tie the group met first in note order wins,
    /// because OrderByDescending keeps the input order of equal keys.
    /// </summary>
    private int FirstTrackWithNotes()
    {
        if (_song == null || _song.ChordSourceNotes == null) return 0;
        var best = _song.ChordSourceNotes.GroupBy(n => n.Track).OrderByDescending(g => g.Count()).FirstOrDefault();
        return best == null ? 0 : best.Key;
    }

    /// <summary>
    /// Combo entry pairing a track number with its display text; ToString supplies the text the
    /// ComboBox shows.
    /// </summary>
    private sealed class TrackItem
    {
        public readonly int Track; private readonly string _text;
        public TrackItem(int track, string text) { Track = track; _text = text; }
        public override string ToString() { return _text; }
    }

    /// <summary>
    /// Yields -1 when nothing is selected, which the view treats as "no track selected".
    /// </summary>
    private int SelectedTrack { get { var item = _tracks.SelectedItem as TrackItem; return item == null ? -1 : item.Track; } }
    private void UpdateSelectedTrack()
    {
        int track = SelectedTrack;
        var notes = _song != null && _song.ChordSourceNotes != null
            ? _song.ChordSourceNotes.Where(n => n.Track == track).OrderBy(n => n.StartTick).ToList()
            : new List<MidiNote>();
        _staff.SetNotes(notes, track);
        // Position is reapplied so the play head and active-note highlighting match the new notes
        // straight away.
        _staff.SetPosition(_lastMs);
    }

    private void ExportSelectedTrackMusicXml()
    {
        // Three guards in turn: no song, no selected track, then a track with no notes; each shows
        // an information box and exports nothing.
        if (_song == null || _song.ChordSourceNotes == null) { MessageBox.Show(this, "Seleziona prima un MIDI.", "MusicXML", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        int track = SelectedTrack;
        if (track < 0) { MessageBox.Show(this, "Seleziona una traccia.", "MusicXML", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var notes = _song.ChordSourceNotes.Where(n => n.Track == track).OrderBy(n => n.StartTick).ToList();
        if (notes.Count == 0) { MessageBox.Show(this, "La traccia selezionata non contiene note.", "MusicXML", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using (var save = new SaveFileDialog())
        {
            save.Title = "Esporta traccia in MusicXML";
            save.Filter = "MusicXML (*.musicxml)|*.musicxml|XML (*.xml)|*.xml";
            // The default name joins the title (or "Traccia" when null) with the 1-based track
            // number, cleaned of characters the file system rejects.
            save.FileName = SafeFileName((_song.Title ?? "Traccia") + " - Traccia " + (track + 1)) + ".musicxml";
            if (save.ShowDialog(this) != DialogResult.OK) return;
            // Export uses the same filtered, start-sorted notes and the song's ticks per quarter
            // for quantizing.
            MusicXmlExporter.Save(save.FileName, _song.Title, track, notes, _song.Division);
            MessageBox.Show(this, "MusicXML salvato. Puoi aprirlo con MuseScore o altri programmi di notazione.", "MusicXML", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Replaces each invalid file-name character with an underscore and trims; a blank name becomes
    /// "Traccia".
    /// </summary>
    private static string SafeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Traccia";
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Trim();
    }

    /// <summary>
    /// Double-buffered control that draws the grand staff, up to four measures of notes and the
    /// play head; it only redraws through Invalidate calls from its setters.
    /// </summary>
    private sealed class StaffView : Control
    {
        private const int MeasuresOnScreen = 4;
        private List<MidiNote> _notes = new List<MidiNote>();
        private List<MidiTempo> _tempos = new List<MidiTempo>();
        /// <summary>
        /// Ticks per quarter note; SetTiming keeps it at least 1 because the drawing and time
        /// conversion divide by it.
        /// </summary>
        private int _division = 480;
        /// <summary>
        /// _tick is always derived from _ms by SetPosition; _track is only used to choose the
        /// empty-staff message.
        /// </summary>
        private int _ms, _tick, _track = -1;

        public StaffView()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(235,235,232);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
        }

        public void SetTiming(int division, IList<MidiTempo> tempos)
        {
            _division = Math.Max(1, division);
            _tempos = tempos == null ? new List<MidiTempo>() : tempos.OrderBy(t => t.Tick).ToList();
            // An empty tempo map gets one event of 500000 microseconds per quarter at tick 0, so
            // MsToTick always has a tempo to start from.
            if (_tempos.Count == 0) _tempos.Add(new MidiTempo { Tick = 0, MicrosecondsPerQuarter = 500000 });
        }

        public void SetNotes(List<MidiNote> notes, int track)
        {
            _notes = notes ?? new List<MidiNote>(); _track = track; Invalidate();
        }

        public void SetPosition(int ms)
        {
            _ms = Math.Max(0, ms); _tick = MsToTick(_ms); Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Leaves an 18 by 16 pixel margin around the paper; below 180 by 130 pixels nothing is
            // drawn at all.
            var r = ClientRectangle; r.Inflate(-18, -16);
            if (r.Width <= 180 || r.Height <= 130) return;
            using (var paper = new SolidBrush(Color.FromArgb(255, 254, 250)))
            using (var border = new Pen(Color.FromArgb(198,192,178)))
            { e.Graphics.FillRectangle(paper, r); e.Graphics.DrawRectangle(border, r); }

            // Staff line spacing scales with height but stays within 10 to 15 pixels; the bass
            // staff starts 8 gaps below the treble top, leaving 4 gaps between the staves.
            int gap = Math.Max(10, Math.Min(15, r.Height / 17));
            int trebleTop = r.Top + 58;
            int bassTop = trebleTop + gap * 8;
            int left = r.Left + 118;
            int right = r.Right - 24;
            int measureTicks = _division * 4;
            // Display pages by whole measures of 4 quarters: with division 480, tick 2000 gives
            // measure 1, firstTick 1920 and lastTick 9600, so the play head moves right until the
            // next page jumps.
            int firstMeasure = Math.Max(0, _tick / measureTicks);
            int firstTick = firstMeasure * measureTicks;
            int lastTick = firstTick + measureTicks * MeasuresOnScreen;
            DrawGrandStaff(e.Graphics, left, right, trebleTop, bassTop, gap, firstMeasure);
            DrawClefs(e.Graphics, r.Left + 34, trebleTop, bassTop, gap);
            DrawTimeSignature(e.Graphics, r.Left + 82, trebleTop, bassTop, gap);
            if (_notes.Count == 0)
            {
                using (var txt = new SolidBrush(Color.FromArgb(90,90,90)))
                {
                    string msg = _track < 0 ? "Nessuna traccia selezionata" : "Nessuna nota su questa traccia";
                    e.Graphics.DrawString(msg, Font, txt, left + 8, r.Top + 18);
                }
                return;
            }
            // Notes that only overlap the window are kept too; TickToX clamps x, so one that
            // starts before firstTick is drawn at the left edge.
            foreach (var n in _notes.Where(n => n.EndTick >= firstTick && n.StartTick <= lastTick))
                DrawQuantizedNote(e.Graphics, n, left, right, trebleTop, bassTop, gap, firstTick, measureTicks);
            DrawPlayHead(e.Graphics, left, right, trebleTop - gap * 2, bassTop + gap * 6, firstTick, measureTicks);
        }

        /// <summary>
        /// Draws both five-line staves, bar lines at each of the five measure boundaries, a 1-based
        /// measure number over each measure, and faint beat lines across both staves at each
        /// quarter.
        /// </summary>
        private void DrawGrandStaff(Graphics g, int left, int right, int trebleTop, int bassTop, int gap, int firstMeasure)
        {
            using (var staff = new Pen(Color.FromArgb(38,38,38), 1.15F))
            using (var barLine = new Pen(Color.FromArgb(38,38,38), 1.25F))
            using (var thin = new Pen(Color.FromArgb(228,222,210), 1.0F))
            using (var notesOffBrush = new SolidBrush(Color.FromArgb(80,80,80)))
            {
                for (int i = 0; i < 5; i++) g.DrawLine(staff, left, trebleTop + i * gap, right, trebleTop + i * gap);
                for (int i = 0; i < 5; i++) g.DrawLine(staff, left, bassTop + i * gap, right, bassTop + i * gap);
                float measureWidth = (right - left) / (float)MeasuresOnScreen;
                for (int m = 0; m <= MeasuresOnScreen; m++)
                {
                    int x = left + (int)Math.Round(m * measureWidth);
                    g.DrawLine(barLine, x, trebleTop, x, trebleTop + gap * 4);
                    g.DrawLine(barLine, x, bassTop, x, bassTop + gap * 4);
                    if (m < MeasuresOnScreen)
                    {
                        g.DrawString((firstMeasure + m + 1).ToString(), Font, notesOffBrush, x + 4, trebleTop - gap * 3);
                        for (int d = 1; d < 4; d++)
                        {
                            int dx = x + (int)Math.Round(d * measureWidth / 4f);
                            g.DrawLine(thin, dx, trebleTop - gap, dx, bassTop + gap * 5);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Approximates the treble and bass clefs from arcs, lines and dots scaled by gap, with no
        /// font glyphs.
        /// </summary>
        private static void DrawClefs(Graphics g, int x, int trebleTop, int bassTop, int gap)
        {
            using (var pen = new Pen(Color.FromArgb(30,30,30), 2.35F))
            using (var brush = new SolidBrush(Color.FromArgb(30,30,30)))
            {
                var treble = new Rectangle(x, trebleTop - gap * 2, gap * 4, gap * 7);
                g.DrawArc(pen, treble.Left, treble.Top, treble.Width, treble.Height, 240, 290);
                g.DrawEllipse(pen, treble.Left + gap, treble.Top + gap * 2, gap * 2, gap * 2);
                g.DrawLine(pen, treble.Left + gap * 2, treble.Top, treble.Left + gap * 2, treble.Bottom);
                g.FillEllipse(brush, treble.Left + gap * 2 - 3, treble.Bottom - 4, 6, 6);
                var bass = new Rectangle(x + 4, bassTop - gap, gap * 4, gap * 4);
                g.DrawArc(pen, bass.Left, bass.Top, bass.Width, bass.Height, 105, 190);
                g.FillEllipse(brush, bass.Left + gap, bass.Top + gap, 7, 7);
                g.FillEllipse(brush, bass.Left + gap * 3, bass.Top + gap, 4, 4);
                g.FillEllipse(brush, bass.Left + gap * 3, bass.Top + gap * 2, 4, 4);
            }
        }

        /// <summary>
        /// Always prints 4/4 on both staves, matching the fixed 4-quarter measure used for layout.
        /// </summary>
        private static void DrawTimeSignature(Graphics g, int x, int trebleTop, int bassTop, int gap)
        {
            using (var brush = new SolidBrush(Color.FromArgb(30,30,30)))
            using (var font = new Font("Segoe UI", Math.Max(14F, gap * 1.45F), FontStyle.Bold))
            {
                g.DrawString("4", font, brush, x, trebleTop - gap / 2);
                g.DrawString("4", font, brush, x, trebleTop + gap * 2);
                g.DrawString("4", font, brush, x, bassTop - gap / 2);
                g.DrawString("4", font, brush, x, bassTop + gap * 2);
            }
        }

        /// <summary>
        /// Red vertical line with a downward triangle at its top, at the current tick mapped into
        /// the visible window.
        /// </summary>
        private void DrawPlayHead(Graphics g, int left, int right, int top, int bottom, int firstTick, int measureTicks)
        {
            int x = TickToX(_tick, left, right, firstTick, measureTicks);
            using (var pen = new Pen(Color.FromArgb(205,34,34), 2.2F))
            using (var brush = new SolidBrush(Color.FromArgb(205,34,34)))
            {
                g.DrawLine(pen, x, top, x, bottom);
                g.FillPolygon(brush, new[] { new Point(x - 6, top - 3), new Point(x + 6, top - 3), new Point(x, top + 8) });
            }
        }

        /// <summary>
        /// Places a note by quantized ticks but decides highlighting by raw ticks. The grid is a
        /// quarter of _division, so 120 ticks at division 480; the drawn length is never shorter
        /// than an eighth of _division.
        /// </summary>
        private void DrawQuantizedNote(Graphics g, MidiNote note, int left, int right, int trebleTop, int bassTop, int gap, int firstTick, int measureTicks)
        {
            int quarter = _division / 4;
            int start = Quantize(note.StartTick, quarter);
            int end = Math.Max(start + _division / 8, Quantize(note.EndTick, quarter));
            int x = TickToX(start, left, right, firstTick, measureTicks);
            bool active = note.StartTick <= _tick && note.EndTick >= _tick;
            // Pitches below 60 go to the bass staff, 60 and above to the treble staff.
            bool bass = note.Note < 60;
            int staffTop = bass ? bassTop : trebleTop;
            int y = NoteToY(note.Note, staffTop, gap, bass);
            int duration = DurationValue(end - start);
            // Stems point up for notes on or below the middle line and down for notes above it.
            bool stemUp = y >= staffTop + gap * 2;
            DrawLedgerLines(g, x, y, staffTop, gap);
            DrawAccidental(g, note.Note, x, y);
            DrawNoteHead(g, x, y, duration, active);
            // Value 4 (three or more quarters) is drawn as an open head without a stem.
            if (duration < 4) DrawStemAndFlag(g, x, y, gap, duration, stemUp, active);
        }

        /// <summary>
        /// Values 2 and up get a white head and shorter ones a filled head; the active note is
        /// drawn red.
        /// </summary>
        private void DrawNoteHead(Graphics g, int x, int y, int value, bool active)
        {
            var band = new RectangleF(x - 8, y - 5, 17, 11);
            using (var fill = new SolidBrush(active ? Color.FromArgb(210,30,30) : Color.Black))
            using (var white = new SolidBrush(Color.White))
            using (var outline = new Pen(active ? Color.FromArgb(120,0,0) : Color.Black, 1.1F))
            {
                if (value >= 2) g.FillEllipse(white, band); else g.FillEllipse(fill, band);
                g.DrawEllipse(outline, band);
            }
        }

        /// <summary>
        /// Stems are three gaps long, on the right of the head when up and on the left when down;
        /// only value 0, shorter than a quarter, gets a single flag curve.
        /// </summary>
        private static void DrawStemAndFlag(Graphics g, int x, int y, int gap, int value, bool stemUp, bool active)
        {
            using (var pen = new Pen(active ? Color.FromArgb(120,0,0) : Color.Black, 1.25F))
            {
                int stemX = stemUp ? x + 8 : x - 8;
                int stemEnd = stemUp ? y - gap * 3 : y + gap * 3;
                g.DrawLine(pen, stemX, y, stemX, stemEnd);
                if (value == 0)
                {
                    if (stemUp) g.DrawBezier(pen, stemX, stemEnd, stemX + 12, stemEnd + 2, stemX + 13, stemEnd + gap, stemX + 24, stemEnd + gap + 1);
                    else g.DrawBezier(pen, stemX, stemEnd, stemX - 12, stemEnd - 2, stemX - 13, stemEnd - gap, stemX - 24, stemEnd - gap - 1);
                }
            }
        }

        /// <summary>
        /// Only sharps are drawn: pitch classes 1, 3, 6, 8 and 10 get a "#" to the left of the
        /// head, matching DiatonicStep placing those notes on the step below.
        /// </summary>
        private void DrawAccidental(Graphics g, int note, int x, int y)
        {
            int pc = ((note % 12) + 12) % 12;
            if (pc != 1 && pc != 3 && pc != 6 && pc != 8 && pc != 10) return;
            using (var brush = new SolidBrush(Color.Black))
            using (var font = new Font("Segoe UI", 10.0F, FontStyle.Bold))
                g.DrawString("#", font, brush, x - 24, y - 10);
        }

        /// <summary>
        /// Maps a tick linearly across the four visible measures: with division 480 the window
        /// spans 7680 ticks, so firstTick plus 3840 lands halfway between left and right; values
        /// outside are clamped to the edges.
        /// </summary>
        private int TickToX(int tick, int left, int right, int firstTick, int measureTicks)
        {
            double p = (double)(tick - firstTick) / (measureTicks * MeasuresOnScreen);
            p = Math.Max(0.0, Math.Min(1.0, p));
            return left + (int)Math.Round(p * (right - left));
        }

        /// <summary>
        /// Walks tempo events in tick order, adding each segment's duration in microseconds, (ticks
        /// × microseconds per quarter) / division, until the target time falls inside a segment,
        /// then converts the remainder at that segment's tempo.
        /// </summary>
        private int MsToTick(int ms)
        {
            long targetUs = ms * 1000L;
            long elapsed = 0L; int tick = 0; int tempo = 500000;
            foreach (var ev in _tempos.OrderBy(t => t.Tick))
            {
                // Events at or before the current tick only change the tempo; this is how the
                // tick-0 event replaces the default.
                if (ev.Tick <= tick) { tempo = ev.MicrosecondsPerQuarter; continue; }
                long secs = (long)(ev.Tick - tick) * tempo / Math.Max(1, _division);
                if (elapsed + secs >= targetUs)
                {
                    long rem = targetUs - elapsed;
                    return tick + (int)(rem * Math.Max(1, _division) / Math.Max(1, tempo));
                }
                elapsed += secs; tick = ev.Tick; tempo = ev.MicrosecondsPerQuarter;
            }
            // Past the last event the remaining time runs at the last tempo: with division 480,
            // one 500000 event at tick 0 and ms 1000, the result is 1000000 × 480 / 500000 = 960
            // ticks.
            long rest = targetUs - elapsed;
            return tick + (int)(rest * Math.Max(1, _division) / Math.Max(1, tempo));
        }

        /// <summary>
        /// Rounds to the nearest grid multiple; Math.Round sends exact halves to the even multiple.
        /// </summary>
        private int Quantize(int tick, int grid) { grid = Math.Max(1, grid); return (int)Math.Round(tick / (double)grid) * grid; }
        /// <summary>
        /// Sorts a length into four display values; with division 480: 1440 ticks or more gives 4,
        /// 960 or more gives 2, 480 or more gives 1, anything shorter gives 0.
        /// </summary>
        private int DurationValue(int ticks)
        {
            if (ticks >= _division * 3) return 4; if (ticks >= _division * 2) return 2;
            if (ticks >= _division) return 1; return 0;
        }

        /// <summary>
        /// Counts diatonic steps from a reference pitch on a known line and moves half a gap per
        /// step. Example on the treble staff with gap 12: MIDI 60 is 2 steps below 64, so y is
        /// staffTop + 60, one gap under the bottom line.
        /// </summary>
        private static int NoteToY(int midiNote, int staffTop, int gap, bool bass)
        {
            int refNote = bass ? 53 : 64; // F3 basso, E4 violino
            int refY = bass ? staffTop + gap : staffTop + gap * 4;
            int step = DiatonicStep(midiNote) - DiatonicStep(refNote);
            return refY - (int)Math.Round(step * gap / 2.0);
        }

        private static int DiatonicStep(int midiNote)
        {
            int octave = midiNote / 12 - 1; int pc = ((midiNote % 12) + 12) % 12;
            // Each sharp pitch class shares the step of the natural below it, so C and C sharp
            // both map to step 0.
            int basePc = pc <= 1 ? 0 : pc <= 3 ? 1 : pc <= 4 ? 2 : pc <= 6 ? 3 : pc <= 8 ? 4 : pc <= 10 ? 5 : 6;
            return octave * 7 + basePc;
        }

        /// <summary>
        /// Draws short lines every gap from the staff edge outward to the note's y, with one pixel
        /// of slack so a note sitting exactly on a ledger position gets its line.
        /// </summary>
        private static void DrawLedgerLines(Graphics g, int x, int y, int staffTop, int gap)
        {
            int staffBottom = staffTop + gap * 4;
            using (var pen = new Pen(Color.Black, 1.0F))
            {
                if (y < staffTop)
                    for (int ly = staffTop - gap; ly >= y - 1; ly -= gap) g.DrawLine(pen, x - 13, ly, x + 13, ly);
                else if (y > staffBottom)
                    for (int ly = staffBottom + gap; ly <= y + 1; ly += gap) g.DrawLine(pen, x - 13, ly, x + 13, ly);
            }
        }
    }

    /// <summary>
    /// Builds a single-part MusicXML score as text: one part, a treble clef, no key signature, 4/4,
    /// and durations counted in sixteenths.
    /// </summary>
    private static class MusicXmlExporter
    {
        private sealed class ExportNote { public int Start, Duration, Midi; }
        private const int XmlDivisions = 4; // sedicesimo = unità XML; 16/battuta 4/4
        private const int MeasureUnits = 16;

        public static void Save(string path, string title, int track, List<MidiNote> notes, int midiDivision)
        {
            midiDivision = Math.Max(1, midiDivision);
            // Start and length are converted to sixteenths; a note whose length rounds to 0 still
            // lasts one unit. Sorting by start then pitch sets the order within each chord.
            var exp = notes.Select(n => new ExportNote
            {
                Start = QuantizeToXml(n.StartTick, midiDivision),
                Duration = Math.Max(1, QuantizeToXml(Math.Max(1, n.EndTick - n.StartTick), midiDivision)),
                Midi = n.Note
            }).OrderBy(n => n.Start).ThenBy(n => n.Midi).ToList();
            int end = exp.Count == 0 ? MeasureUnits : exp.Max(n => n.Start + n.Duration);
            // Rounds the measure count up so the last note fits: an end of 17 units gives (17 +
            // 15) / 16 = 2 measures; an empty list still yields one measure.
            int measures = Math.Max(1, (end + MeasureUnits - 1) / MeasureUnits);

            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>");
            sb.AppendLine("<score-partwise version=\"3.1\">");
            sb.AppendLine("  <work><work-title>" + Escape(title) + "</work-title></work>");
            sb.AppendLine("  <part-list>");
            sb.AppendLine("    <score-part id=\"P1\"><part-name>Traccia " + (track + 1) + "</part-name></score-part>");
            sb.AppendLine("  </part-list>");
            sb.AppendLine("  <part id=\"P1\">");
            for (int m = 0; m < measures; m++)
            {
                int mStart = m * MeasureUnits;
                int mEnd = mStart + MeasureUnits;
                sb.AppendLine("    <measure number=\"" + (m + 1) + "\">");
                if (m == 0) WriteAttributes(sb);
                var byStart = exp.Where(n => n.Start >= mStart && n.Start < mStart + MeasureUnits)
                    .OrderBy(n => n.Start).GroupBy(n => n.Start).OrderBy(g => g.Key).ToList();
                int cursor = mStart;
                foreach (var chord in byStart)
                {
                    // Gaps before a chord become rests. A chord starting before the cursor, inside
                    // the previous chord's span, is skipped entirely.
                    if (chord.Key > cursor) { WriteRest(sb, chord.Key - cursor); cursor = chord.Key; }
                    if (chord.Key < cursor) continue;
                    bool first = true;
                    // All notes of a chord share the longest member's length, cut at the bar line
                    // rather than tied over, then rounded down to a writable value: 10 units at
                    // beat 0 becomes 8.
                    int dur = NormalizeDuration(Math.Max(1, Math.Min(mEnd - chord.Key, chord.Max(n => n.Duration))));
                    if (dur <= 0) continue;
                    foreach (var n in chord)
                    {
                        // Every note after the first in a group carries the chord flag, so they
                        // sound together with the first.
                        WriteNote(sb, n.Midi, dur, !first); first = false;
                    }
                    cursor = Math.Max(cursor, chord.Key + dur);
                }
                // The rest of each measure is filled with rests so every measure adds up to 16
                // units.
                if (cursor < mEnd) WriteRest(sb, mEnd - cursor);
                sb.AppendLine("    </measure>");
            }
            sb.AppendLine("  </part>");
            sb.AppendLine("</score-partwise>");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Converts ticks to sixteenths: with division 480, tick 720 is 1.5 beats, which becomes 6
        /// units; negative results are clamped to 0.
        /// </summary>
        private static int QuantizeToXml(int ticks, int midiDivision)
        {
            double beat = (double)ticks / midiDivision;
            return Math.Max(0, (int)Math.Round(beat * XmlDivisions));
        }

        private static void WriteAttributes(StringBuilder sb)
        {
            sb.AppendLine("      <attributes>");
            sb.AppendLine("        <divisions>" + XmlDivisions + "</divisions>");
            sb.AppendLine("        <key><fifths>0</fifths></key>");
            sb.AppendLine("        <time><beats>4</beats><beat-type>4</beat-type></time>");
            sb.AppendLine("        <clef><sign>G</sign><line>2</line></clef>");
            sb.AppendLine("      </attributes>");
        }

        /// <summary>
        /// Splits a rest into writable pieces, so 11 units become an 8 and a 3, each written as its
        /// own rest element.
        /// </summary>
        private static void WriteRest(StringBuilder sb, int duration)
        {
            foreach (int d in SplitDuration(duration))
            {
                sb.AppendLine("      <note>"); sb.AppendLine("        <rest/>");
                sb.AppendLine("        <duration>" + d + "</duration>"); WriteType(sb, d);
                sb.AppendLine("      </note>");
            }
        }

        private static void WriteNote(StringBuilder sb, int midi, int duration, bool chord)
        {
            duration = NormalizeDuration(duration);
            sb.AppendLine("      <note>");
            if (chord) sb.AppendLine("        <chord/>");
            WritePitch(sb, midi);
            sb.AppendLine("        <duration>" + duration + "</duration>");
            WriteType(sb, duration);
            sb.AppendLine("      </note>");
        }

        private static void WritePitch(StringBuilder sb, int midi)
        {
            // Sharps are spelled as the natural below plus alter 1: MIDI 61 becomes step C, alter
            // 1, octave 4.
            string[] steps = { "C","C","D","D","E","F","F","G","G","A","A","B" };
            int[] alters = { 0,1,0,1,0,0,1,0,1,0,1,0 };
            int pc = ((midi % 12) + 12) % 12; int octave = midi / 12 - 1;
            sb.AppendLine("        <pitch>");
            sb.AppendLine("          <step>" + steps[pc] + "</step>");
            if (alters[pc] != 0) sb.AppendLine("          <alter>" + alters[pc] + "</alter>");
            sb.AppendLine("          <octave>" + octave + "</octave>");
            sb.AppendLine("        </pitch>");
        }

        /// <summary>
        /// Picks the largest note type that fits and adds a dot for 12, 6 and 3, giving a dotted
        /// half, dotted quarter and dotted eighth.
        /// </summary>
        private static void WriteType(StringBuilder sb, int duration)
        {
            string type = duration >= MeasureUnits ? "whole" : duration >= 8 ? "half" : duration >= 4 ? "quarter" : duration >= 2 ? "eighth" : "16th";
            sb.AppendLine("        <type>" + type + "</type>");
            if (duration == 6 || duration == 12 || duration == 3) sb.AppendLine("        <dot/>");
        }

        /// <summary>
        /// Rounds down to the nearest value in the list, so 10 becomes 8 and 7 becomes 6; anything
        /// 1 or below becomes 1.
        /// </summary>
        private static int NormalizeDuration(int duration)
        {
            if (duration <= 1) return 1;
            int[] vals = { MeasureUnits, 12, 8, 6, 4, 3, 2, 1 };
            foreach (int v in vals) if (duration >= v) return v;
            return 1;
        }

        /// <summary>
        /// Greedily takes the largest listed value that fits until nothing is left; each piece is
        /// one that WriteType can name.
        /// </summary>
        private static IEnumerable<int> SplitDuration(int duration)
        {
            int d = Math.Max(1, duration);
            int[] vals = { MeasureUnits, 12, 8, 6, 4, 3, 2, 1 };
            while (d > 0)
            {
                int used = 1;
                foreach (int v in vals) if (d >= v) { used = v; break; }
                yield return used;
                d -= used;
            }
        }

        /// <summary>
        /// Replaces the ampersand first so the entities added afterwards are not escaped a second
        /// time; a null or empty title is replaced by a fixed default.
        /// </summary>
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "MelraFen 2026";
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
}
