using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanmeTra
{
    /// <summary>
    /// Reads a .mid or .kar file into a MidiSong: tempo map, notes, track names, text events,
    /// lyric lines and chords. Keeps no state between reads, so one instance serves every thread.
    /// </summary>
    internal sealed class MidiKaraokeReader
    {
        public const string TapSyncMarker = "@WELNEVIA_TAPSYNC";

        /// <summary>
        /// Both root arrays are indexed by pitch class, 0 being C, and must stay aligned.
        /// </summary>
        internal static readonly string[] EnglishRoots = { "C", "C#", "D", "Eb", "E", "F", "F#", "G", "Ab", "A", "Bb", "B" };
        internal static readonly string[] ItalianRoots = { "Do", "Do#", "Re", "Mib", "Mi", "Fa", "Fa#", "Sol", "Lab", "La", "Sib", "Si" };
        /// <summary>
        /// ChordSuffixes[i] names ChordShapes[i], so both arrays must keep the same order and
        /// length. Each shape lists semitones above the root; its second entry is the third, or the
        /// fourth for sus4.
        /// </summary>
        private static readonly string[] ChordSuffixes = { "", "m", "7", "m7", "maj7", "dim", "sus4" };
        private static readonly int[][] ChordShapes =
        {
            new[] { 0, 4, 7 }, new[] { 0, 3, 7 }, new[] { 0, 4, 7, 10 }, new[] { 0, 3, 7, 10 },
            new[] { 0, 4, 7, 11 }, new[] { 0, 3, 6 }, new[] { 0, 5, 7 }
        };

        public MidiSong Read(string path)
        {
            SmfFile file = SmfFile.Load(path);
            MidiSong song = new MidiSong { Path = path, Division = file.Division };
            // The tempo map is read first because ReadNotes and ReadLyrics turn ticks into
            // milliseconds with it.
            song.ChordTempoEvents = file.Tempos();

            ReadNotes(file, song);

            List<SmfEvent> texts = file.TextEvents();
            for (int id = 0; id < texts.Count; id++)
            {
                SmfEvent ev = texts[id];
                // The Id is the event's position in this list. The editor keys its edits and
                // removals by it.
                song.InfoEvents.Add(new MidiInfoEvent { Id = id, Track = ev.Track, Tick = ev.Tick, Type = ev.MetaType, TypeName = TypeName(ev.MetaType), Text = ev.Text });
            }

            // ReadTrackInfo needs InfoEvents filled, and ReadChordTracks takes its names from
            // TrackInfoEvents, so this order must hold.
            ReadTrackInfo(file.Tracks.Count, song);

            // The title is the first non-blank track name, taken from track 0 if it has one,
            // otherwise the earliest by tick. Without any, the file name is used.
            MidiInfoEvent title = song.InfoEvents.Where(e => e.Type == 0x03 && !string.IsNullOrWhiteSpace(e.Text)).OrderBy(e => e.Track == 0 ? 0 : 1).ThenBy(e => e.Tick).FirstOrDefault();
            song.Title = title != null ? title.Text.Trim() : Path.GetFileNameWithoutExtension(path);

            ReadLyrics(song);
            ReadChordTracks(file, song);
            song.Chords = BuildChords(song.ChordSourceNotes, song.ChordTempoEvents, song.Division, song.ChordTracks);
            return song;
        }

        private static void ReadNotes(SmfFile file, MidiSong song)
        {
            List<MidiNote> notes = new List<MidiNote>();
            foreach (List<SmfEvent> track in file.Tracks)
            {
                // Key is channel * 128 + note, e.g. channel 2 note 60 gives 316, unique for each
                // channel and note pair.
                Dictionary<int, Queue<MidiNote>> open = new Dictionary<int, Queue<MidiNote>>();
                int lastTick = 0;
                foreach (SmfEvent ev in track)
                {
                    lastTick = Math.Max(lastTick, ev.Tick);
                    if (!ev.IsChannel || (ev.Command != 0x80 && ev.Command != 0x90)) continue;
                    int key = ev.Channel * 128 + ev.Data[0];
                    Queue<MidiNote> queue;
                    if (ev.IsNoteOn)
                    {
                        // A queue per key lets repeated note-ons of one pitch be closed first in,
                        // first out.
                        if (!open.TryGetValue(key, out queue)) open[key] = queue = new Queue<MidiNote>();
                        MidiNote note = new MidiNote { StartTick = ev.Tick, Note = ev.Data[0], Track = ev.Track, Channel = ev.Channel, Velocity = ev.Data[1] };
                        queue.Enqueue(note);
                        notes.Add(note);
                    }
                    else if (open.TryGetValue(key, out queue) && queue.Count > 0)
                    {
                        queue.Dequeue().EndTick = ev.Tick;
                    }
                }
                // A note never released lasts to the end of its track.
                foreach (MidiNote note in open.Values.SelectMany(q => q)) note.EndTick = Math.Max(note.StartTick, lastTick);
            }
            // Notes are sorted by start tick, then track; SourceId is the position after sorting.
            notes = notes.OrderBy(n => n.StartTick).ThenBy(n => n.Track).ToList();
            for (int i = 0; i < notes.Count; i++)
            {
                notes[i].SourceId = i;
                notes[i].StartMs = MidiTiming.TickToMs(notes[i].StartTick, song.ChordTempoEvents, song.Division);
                notes[i].EndMs = MidiTiming.TickToMs(notes[i].EndTick, song.ChordTempoEvents, song.Division);
            }
            song.ChordSourceNotes = notes;
        }

        /// <summary>
        /// One entry per MTrk, linked to the track's first name (0x03) and instrument (0x04)
        /// events by their Id.
        /// </summary>
        private static void ReadTrackInfo(int trackCount, MidiSong song)
        {
            for (int t = 0; t < trackCount; t++)
            {
                MidiTrackInfoEvent info = new MidiTrackInfoEvent { Track = t };
                MidiInfoEvent name = song.InfoEvents.FirstOrDefault(e => e.Track == t && e.Type == 0x03);
                MidiInfoEvent instrument = song.InfoEvents.FirstOrDefault(e => e.Track == t && e.Type == 0x04);
                if (name != null) { info.TrackNameId = name.Id; info.TrackName = name.Text.Trim(); }
                if (instrument != null) { info.InstrumentNameId = instrument.Id; info.InstrumentName = instrument.Text.Trim(); }
                song.TrackInfoEvents.Add(info);
            }
        }

        private static string TypeName(int type)
        {
            switch (type)
            {
                case 0x01: return "Testo";
                case 0x02: return "Copyright";
                case 0x03: return "Nome traccia";
                case 0x04: return "Strumento";
                case 0x05: return "Lyric";
                case 0x06: return "Marker";
                case 0x07: return "Cue point";
                default: return "Meta 0x" + type.ToString("X2");
            }
        }

        /// <summary>
        /// The lyric source is the (track, type) group with the most events that are not '@'
        /// headers: lyric events (0x05), or text events (0x01) carrying the KAR marks "/" and "\";
        /// a tie goes to 0x05.
        /// </summary>
        private static void ReadLyrics(MidiSong song)
        {
            var group = song.InfoEvents
                .Where(e => (e.Type == 0x05 || e.Type == 0x01) && !IsHeader(e.Text))
                .GroupBy(e => new { e.Track, e.Type })
                .Where(g => g.Key.Type == 0x05 || g.Any(e => e.Text.StartsWith("/") || e.Text.StartsWith("\\")))
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Type == 0x05 ? 0 : 1)
                .FirstOrDefault();
            if (group == null) return;

            LyricLine line = null;
            // Starting true makes the first event open a line.
            bool breakNext = true;
            foreach (MidiInfoEvent ev in group.OrderBy(e => e.Tick).ThenBy(e => e.Id))
            {
                ev.UsedForKaraoke = true;
                string text = ev.Text;
                bool starts = breakNext;
                breakNext = false;
                // A leading "/" or "\" opens a new line and is dropped from the text.
                if (text.StartsWith("/") || text.StartsWith("\\"))
                {
                    starts = true;
                    text = text.Substring(1);
                }
                if (ev.Type == 0x05)
                {
                    // In lyric events, a leading CR or LF opens a line, and a trailing one makes
                    // the next event open one.
                    if (text.Length > 0 && (text[0] == '\r' || text[0] == '\n')) starts = true;
                    if (text.EndsWith("\r") || text.EndsWith("\n")) breakNext = true;
                    text = text.Trim('\r', '\n');
                }
                if (starts || line == null)
                {
                    // TimeMs stays -1 until the line gets a syllable with text; lines left without
                    // one are dropped below.
                    line = new LyricLine { TimeMs = -1 };
                    song.Lines.Add(line);
                }
                // An empty event may still have opened a line, so a bare "/" starts the line that
                // the following syllables join.
                if (text.Length == 0) continue;
                int ms = MidiTiming.TickToMs(ev.Tick, song.ChordTempoEvents, song.Division);
                if (line.Syllables.Count == 0) line.TimeMs = ms;
                line.Syllables.Add(new LyricSyllable { TimeMs = ms, Text = text });
            }

            song.Lines.RemoveAll(l => l.Syllables.Count == 0 || string.Join("", l.Syllables.Select(s => s.Text)).Trim().Length == 0);
            for (int i = 0; i < song.Lines.Count; i++)
            {
                LyricLine l = song.Lines[i];
                l.Text = string.Join("", l.Syllables.Select(s => s.Text)).Trim();
                // For example, "(Intro)" or "[Coro]" marks the line as info.
                l.IsInfo = IsInfoText(l.Text);
                // A line ends where the next begins; the last lasts 4000 ms.
                l.EndMs = i + 1 < song.Lines.Count ? song.Lines[i + 1].TimeMs : l.TimeMs + 4000;
            }
        }

        private static bool IsHeader(string text)
        {
            return text.StartsWith("@");
        }

        private static bool IsInfoText(string text)
        {
            return (text.Contains("(") && text.Contains(")")) || (text.Contains("[") && text.Contains("]"));
        }

        /// <summary>
        /// One entry per track with notes off the drum channel. The default chord sources are the
        /// bass and the pad/string tracks; without any, every melodic track.
        /// </summary>
        private static void ReadChordTracks(SmfFile file, MidiSong song)
        {
            // Channel 9 is the General MIDI drum channel (10 counting from 1), so it is left out.
            foreach (var group in song.ChordSourceNotes.Where(n => n.Channel != 9).GroupBy(n => n.Track).OrderBy(g => g.Key))
            {
                MidiTrackInfoEvent info = song.TrackInfoEvents.FirstOrDefault(t => t.Track == group.Key);
                string name = info != null && !string.IsNullOrWhiteSpace(info.TrackName) ? info.TrackName : "Traccia " + (group.Key + 1);
                string instrument = info != null ? info.InstrumentName : null;
                int program = ProgramOf(file, group.Key);
                string label = (name + " " + instrument).ToLowerInvariant();
                ChordTrackInfo chordTrack = new ChordTrackInfo
                {
                    Track = group.Key,
                    PhysicalTrack = group.Key,
                    Channel = group.GroupBy(n => n.Channel).OrderByDescending(c => c.Count()).First().Key,
                    Name = name,
                    InstrumentName = instrument,
                    NoteCount = group.Count(),
                    IsBass = (program >= 32 && program <= 39) || label.Contains("bass"),
                    IsStrings = (program >= 40 && program <= 55) || (program >= 88 && program <= 95) || label.Contains("string") || label.Contains("archi") || label.Contains("pad")
                };
                song.ChordTrackInfos.Add(chordTrack);
            }
            List<ChordTrackInfo> chosen = song.ChordTrackInfos.Where(t => t.IsBass || t.IsStrings).ToList();
            // When falling back, chosen is the same list, so every melodic track is enabled.
            if (chosen.Count == 0) chosen = song.ChordTrackInfos;
            foreach (ChordTrackInfo t in chosen)
            {
                t.Enabled = true;
                song.ChordTracks.Add(t.Track);
            }
        }

        /// <summary>
        /// The track's first program change, or -1 without one.
        /// </summary>
        private static int ProgramOf(SmfFile file, int track)
        {
            // The first program change anywhere in the track is taken, even one placed after its
            // notes.
            SmfEvent change = file.Tracks[track].FirstOrDefault(e => e.IsChannel && e.Command == 0xC0);
            return change == null ? -1 : change.Data[0];
        }

        /// <summary>
        /// Names a chord on every beat from the pitch classes sounding in it, weighted by how long
        /// they sound and with the lowest note favoured as root, against major, minor, seventh,
        /// diminished and sus4 shapes. A repeated chord is kept once. Drums are left out.
        /// </summary>
        public static List<ChordEvent> BuildChords(List<MidiNote> notes, List<MidiTempo> tempos, int division, List<int> tracks)
        {
            List<ChordEvent> chords = new List<ChordEvent>();
            if (notes == null || tracks == null || tracks.Count == 0) return chords;
            // A beat is one division of ticks; Math.Max keeps it at least 1 when division is zero
            // or negative.
            int beat = Math.Max(1, division);
            HashSet<int> wanted = new HashSet<int>(tracks);
            List<MidiNote> source = notes.Where(n => n != null && n.Channel != 9 && wanted.Contains(n.Track) && n.EndTick > n.StartTick).OrderBy(n => n.StartTick).ToList();
            if (source.Count == 0) return chords;

            // For example, division 480 and a last end tick of 1920 give 1920 / 480 + 1 = 5 beats.
            int beats = source.Max(n => n.EndTick) / beat + 1;
            double[,] weight = new double[beats, 12];
            // 128 lies above any MIDI note and marks a beat with no note yet.
            int[] lowest = Enumerable.Repeat(128, beats).ToArray();
            int[] lowestTrack = new int[beats];
            foreach (MidiNote n in source)
            {
                // The end tick is exclusive. A note from 240 to 720 with a beat of 480 adds 0.5 to
                // beats 0 and 1.
                for (int b = n.StartTick / beat; b <= (n.EndTick - 1) / beat && b < beats; b++)
                {
                    int overlap = Math.Min(n.EndTick, (b + 1) * beat) - Math.Max(n.StartTick, b * beat);
                    weight[b, n.Note % 12] += overlap / (double)beat;
                    if (n.Note < lowest[b]) { lowest[b] = n.Note; lowestTrack[b] = n.Track; }
                }
            }

            string last = null;
            for (int b = 0; b < beats; b++)
            {
                int bestRoot = -1, bestShape = 0;
                // A chord must score above 0.5, or the beat gets none.
                double bestScore = 0.5;
                for (int root = 0; root < 12; root++)
                {
                    for (int shape = 0; shape < ChordShapes.Length; shape++)
                    {
                        double score = 0;
                        bool[] inShape = new bool[12];
                        foreach (int step in ChordShapes[shape]) inShape[(root + step) % 12] = true;
                        for (int pc = 0; pc < 12; pc++) score += inShape[pc] ? weight[b, pc] : -weight[b, pc];
                        // A shape counts only if its root and its third (or fourth) actually
                        // sound.
                        if (weight[b, root] <= 0 || weight[b, (root + ChordShapes[shape][1]) % 12] <= 0) continue;
                        if (lowest[b] < 128 && lowest[b] % 12 == root) score += 0.5;
                        // Each shape note costs 0.1. With C, E and G one beat each, C scores 2.7
                        // and C7 2.6; adding a full beat of Bb makes C 1.7 and C7 3.6.
                        score -= 0.1 * ChordShapes[shape].Length;
                        if (score > bestScore) { bestScore = score; bestRoot = root; bestShape = shape; }
                    }
                }
                // A beat with no chord leaves last as it was, so the same chord after a gap is not
                // added again.
                if (bestRoot < 0) continue;
                string name = EnglishRoots[bestRoot] + ChordSuffixes[bestShape];
                if (name == last) continue;
                last = name;
                int tick = b * beat;
                chords.Add(new ChordEvent
                {
                    TimeMs = MidiTiming.TickToMs(tick, tempos, division),
                    Name = name,
                    ItalianName = ItalianRoots[bestRoot] + ChordSuffixes[bestShape],
                    Bar = tick / (beat * 4) + 1,
                    Track = lowestTrack[b]
                });
            }
            return chords;
        }
    }
}
