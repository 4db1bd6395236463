/*
 * Builds a lyric and chord song model for an audio file from sidecar files beside it, and writes
 * such a sidecar from a MIDI file. Load takes lines from the first of `<name>.sabokar` or
 * `<name>.lrc` that exists, and chords only from the `.sabokar`. SaveMidiSyncSidecar reads the
 * MIDI through MidiKaraokeReader and writes a header, two metadata rows, one WELNEVIA row per
 * lyric line and one CHORD row per chord. The private parsers read those same row shapes back.
 * Every text field is UTF-8 encoded as base64, so a '|' or ':' inside a lyric cannot break the
 * field split.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LanmeTra
{
    /// <summary>
    /// Audio karaoke loader.
    /// Format: [mm:ss.xx]Testo OPPURE 0000|Testo
    /// MIDI rimane source-of-truth; questo serve per audio file.
    /// </summary>
    internal static class AudioKaraokeLoader
    {
        /// <summary>
        /// Missing sidecars give empty Lines and Chords rather than an error. A read failure in the
        /// lyric sidecar propagates to the caller, while chord loading swallows its own exceptions.
        /// </summary>
        public static MidiSong Load(string path)
        {
            return new MidiSong
            {
                Path = path,
                Title = Path.GetFileNameWithoutExtension(path),
                Division = 480,
                Lines = LoadSidecarLines(path),
                Chords = LoadSidecarChords(path)
            };
        }

        /// <summary>
        /// Passing null chord tracks makes BuildSidecarChords fall back to the tracks the MIDI
        /// reader chose.
        /// </summary>
        public static bool SaveMidiSyncSidecar(string midiPath, string audioPath)
        {
            return SaveMidiSyncSidecar(midiPath, audioPath, null);
        }

        /// <summary>
        /// Returns false when the MIDI path is blank or missing, the audio path is blank, or the
        /// MIDI yields no lyric lines. Otherwise it overwrites the sidecar next to the audio file,
        /// so `C:\m\song.mp3` gets `C:\m\song.sabokar`.
        /// </summary>
        public static bool SaveMidiSyncSidecar(string midiPath, string audioPath, List<int> chordTracks)
        {
            if (string.IsNullOrWhiteSpace(midiPath) || !File.Exists(midiPath)) return false;
            if (string.IsNullOrWhiteSpace(audioPath)) return false;

            MidiSong song = new MidiKaraokeReader().Read(midiPath);
            if (song == null || song.Lines == null || song.Lines.Count == 0) return false;

            // GetDirectoryName gives null for a root path; the empty fallback makes Combine return
            // the bare file name.
            string dir = Path.GetDirectoryName(audioPath) ?? "";
            string outPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(audioPath) + ".sabokar");

            List<string> rows = new List<string>();
            rows.Add("@WELNEVIA_AUDIO_TAPSYNC");
            rows.Add("#source=" + ToBase64(midiPath));
            rows.Add("#title=" + ToBase64(song.Title ?? Path.GetFileNameWithoutExtension(audioPath)));

            // Each row holds the info flag, the base64 full text, then one `time:base64` pair per
            // syllable, as in `WELNEVIA|0|<text>|1200:<syl>|1450:<syl>`. Negative times are
            // clamped to 0.
            foreach (LyricLine line in song.Lines)
            {
                if (line == null || string.IsNullOrWhiteSpace(line.Text)) continue;
                StringBuilder sb = new StringBuilder();
                sb.Append("WELNEVIA");
                sb.Append("|").Append(line.IsInfo ? "1" : "0");
                sb.Append("|").Append(ToBase64(line.Text));

                if (line.Syllables != null && line.Syllables.Count > 0)
                {
                    foreach (LyricSyllable ss in line.Syllables)
                    {
                        if (ss == null) continue;
                        sb.Append("|").Append(Math.Max(0, ss.TimeMs)).Append(":").Append(ToBase64(ss.Text));
                    }
                }
                else
                {
                    // A line without syllables still gets one pair, using its own time and full
                    // text. ParseWelneviaAudioTapSync drops rows that have no pair.
                    sb.Append("|").Append(Math.Max(0, line.TimeMs)).Append(":").Append(ToBase64(line.Text));
                }
                rows.Add(sb.ToString());
            }

            List<ChordEvent> chords = BuildSidecarChords(song, chordTracks);
            foreach (ChordEvent ch in chords)
            {
                if (ch == null || string.IsNullOrWhiteSpace(ch.Name)) continue;
                // Field order is time, name, Italian name (Name when that is blank), bar, then
                // track. LoadSidecarChords needs all six parts in exactly this order.
                rows.Add("CHORD|" + Math.Max(0, ch.TimeMs)
                    + "|" + ToBase64(ch.Name)
                    + "|" + ToBase64(string.IsNullOrWhiteSpace(ch.ItalianName) ? ch.Name : ch.ItalianName)
                    + "|" + Math.Max(0, ch.Bar)
                    + "|" + ch.Track);
            }

            // Three rows are just the header and the two metadata rows, meaning every line and
            // chord was skipped, so nothing is written.
            if (rows.Count <= 3) return false;
            File.WriteAllLines(outPath, rows.ToArray(), Encoding.UTF8);
            return true;
        }

        /// <summary>
        /// Non-empty explicit tracks win over song.ChordTracks. With no tracks at all, the reader's
        /// own chords are reused. Without source notes the result is empty even if song.Chords has
        /// entries.
        /// </summary>
        private static List<ChordEvent> BuildSidecarChords(MidiSong song, List<int> chordTracks)
        {
            if (song == null || song.ChordSourceNotes == null || song.ChordSourceNotes.Count == 0)
                return new List<ChordEvent>();

            List<int> tracks = (chordTracks != null && chordTracks.Count > 0) ? chordTracks : song.ChordTracks;
            if (tracks == null || tracks.Count == 0) return song.Chords ?? new List<ChordEvent>();

            return MidiKaraokeReader.BuildChords(song.ChordSourceNotes, song.ChordTempoEvents, song.Division, tracks);
        }

        /// <summary>
        /// The `.sabokar` file has priority. Only the first existing file is parsed, so an unusable
        /// `.sabokar` never falls through to the `.lrc`.
        /// </summary>
        private static List<LyricLine> LoadSidecarLines(string audioPath)
        {
            string dir = Path.GetDirectoryName(audioPath) ?? "";
            string baseName = Path.GetFileNameWithoutExtension(audioPath);
            string[] exts = { ".sabokar", ".lrc" };

            foreach (string ext in exts)
            {
                string p = Path.Combine(dir, baseName + ext);
                if (File.Exists(p)) return ParseTimedText(p);
            }
            return new List<LyricLine>();
        }


        /// <summary>
        /// Reads only CHORD rows. A row is skipped when its time is not an integer or its decoded
        /// name is empty. A bad bar or track becomes 0. An exception keeps the chords collected so
        /// far.
        /// </summary>
        private static List<ChordEvent> LoadSidecarChords(string audioPath)
        {
            string dir = Path.GetDirectoryName(audioPath) ?? "";
            string baseName = Path.GetFileNameWithoutExtension(audioPath);
            string p = Path.Combine(dir, baseName + ".sabokar");
            if (!File.Exists(p)) return new List<ChordEvent>();

            List<ChordEvent> result = new List<ChordEvent>();
            try
            {
                string[] rows = File.ReadAllLines(p);
                foreach (string raw in rows)
                {
                    string row = raw.Trim();
                    if (!row.StartsWith("CHORD|", StringComparison.Ordinal)) continue;
                    string[] parts = row.Split('|');
                    if (parts.Length < 6) continue;

                    int ms;
                    if (!int.TryParse(parts[1], out ms)) continue;
                    int bar; if (!int.TryParse(parts[4], out bar)) bar = 0;
                    int track; if (!int.TryParse(parts[5], out track)) track = 0;
                    string name = FromBase64(parts[2]);
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    result.Add(new ChordEvent
                    {
                        TimeMs = ms,
                        Name = name,
                        ItalianName = FromBase64(parts[3]),
                        Bar = bar,
                        Track = track
                    });
                }
            }
            catch { }

            // List.Sort is not stable, so chords with equal times may come out in any order.
            result.Sort(delegate(ChordEvent a, ChordEvent b) { return a.TimeMs.CompareTo(b.TimeMs); });
            return result;
        }

        private static List<LyricLine> ParseTimedText(string path)
        {
            // A .sabokar file without the tap-sync header or without usable WELNEVIA rows is read
            // again as plain timed text.
            if (string.Equals(Path.GetExtension(path), ".sabokar", StringComparison.OrdinalIgnoreCase))
            {
                List<LyricLine> welnevia = ParseWelneviaAudioTapSync(path);
                if (welnevia.Count > 0) return welnevia;
            }

            // Each accepted row becomes a line with one syllable holding the whole text, which
            // gives timed text the same shape as tap-synced lines.
            List<LyricLine> result = new List<LyricLine>();
            string[] rows = File.ReadAllLines(path);
            foreach (string raw in rows)
            {
                string row = raw.Trim();
                if (row.Length == 0) continue;

                int ms;
                string text;

                if (!TryParseTimedLine(row, out ms, out text)) continue;
                LyricLine line = new LyricLine
                {
                    TimeMs = ms,
                    EndMs = ms,
                    Text = text.Trim()
                };
                line.Syllables.Add(new LyricSyllable { TimeMs = ms, Text = line.Text });
                result.Add(line);
            }

            result.Sort(delegate(LyricLine a, LyricLine b) { return a.TimeMs.CompareTo(b.TimeMs); });

            // endpoint semplice: se non c'è end, tieni fino all'inizio successivo o +4s
            for (int i = 0; i < result.Count - 1; i++) result[i].EndMs = result[i + 1].TimeMs;
            // Lines at 1000 and 3500 end at 3500 and 7500.
            if (result.Count > 0) result[result.Count - 1].EndMs = result[result.Count - 1].TimeMs + 4000;

            return result;
        }

        private static List<LyricLine> ParseWelneviaAudioTapSync(string path)
        {
            List<LyricLine> result = new List<LyricLine>();
            string[] rows = File.ReadAllLines(path);
            // The header may sit on any row, but without it no WELNEVIA row is read.
            if (!Array.Exists(rows, delegate(string l) { return string.Equals(l.Trim(), "@WELNEVIA_AUDIO_TAPSYNC", StringComparison.Ordinal); }))
                return result;

            // The info flag is true only for exactly "1". Four parts means at least one segment
            // after the text. A segment is skipped when its ':' is missing or first, or when its
            // time is not an integer.
            foreach (string raw in rows)
            {
                string row = raw.Trim();
                if (!row.StartsWith("WELNEVIA|", StringComparison.Ordinal)) continue;
                string[] p = row.Split('|');
                if (p.Length < 4) continue;

                bool info = p[1] == "1";
                string text = FromBase64(p[2]).Trim();
                LyricLine line = new LyricLine { Text = text, IsInfo = info };

                for (int i = 3; i < p.Length; i++)
                {
                    int pos = p[i].IndexOf(':');
                    if (pos <= 0) continue;
                    int ms;
                    if (!int.TryParse(p[i].Substring(0, pos), out ms)) continue;
                    string syl = FromBase64(p[i].Substring(pos + 1));
                    line.Syllables.Add(new LyricSyllable { TimeMs = ms, Text = syl });
                }

                if (line.Syllables.Count == 0) continue;
                line.Syllables.Sort(delegate(LyricSyllable a, LyricSyllable b) { return a.TimeMs.CompareTo(b.TimeMs); });
                // After the sort, the line starts at its earliest syllable. The 4000 ms end is a
                // placeholder that the loop below replaces with the next line's start, except on
                // the last line.
                line.TimeMs = line.Syllables[0].TimeMs;
                line.EndMs = line.TimeMs + 4000;
                result.Add(line);
            }

            result.Sort(delegate(LyricLine a, LyricLine b) { return a.TimeMs.CompareTo(b.TimeMs); });
            for (int i = 0; i < result.Count - 1; i++) result[i].EndMs = result[i + 1].TimeMs;
            if (result.Count > 0) result[result.Count - 1].EndMs = result[result.Count - 1].TimeMs + 4000;
            return result;
        }

        /// <summary>
        /// Null is read as empty. Malformed base64 returns "" instead of throwing, so a corrupt
        /// chord name makes LoadSidecarChords skip that row.
        /// </summary>
        internal static string FromBase64(string text)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(text ?? "")); }
            catch { return ""; }
        }

        /// <summary>
        /// Null encodes the same as an empty string.
        /// </summary>
        internal static string ToBase64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Accepts LRC `[mm:ss(.|,)frac]text` or `ms|text`. Seconds are not range-checked, so
        /// `[00:75]` gives 75000.
        /// </summary>
        private static bool TryParseTimedLine(string line, out int ms, out string text)
        {
            ms = 0;
            text = "";

            // LRC: [mm:ss.xx]
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(line, @"^\[(\d+):(\d+)(?:[.,](\d+))?\](.*)$");
            if (m.Success)
            {
                int mm = int.Parse(m.Groups[1].Value);
                int ss = int.Parse(m.Groups[2].Value);
                int cs = 0;
                string frac = m.Groups[3].Value;
                if (frac.Length > 0)
                {
                    // The fraction is scaled by its digit count: "5" gives 500, "45" gives 450,
                    // and "123456" keeps its first three digits, 123.
                    if (frac.Length == 1) cs = int.Parse(frac) * 100;
                    else if (frac.Length == 2) cs = int.Parse(frac) * 10;
                    else cs = int.Parse(frac.Substring(0, Math.Min(3, frac.Length)));
                }
                // For example, `[01:23.45]` gives 60000 + 23000 + 450 = 83450.
                ms = mm * 60000 + ss * 1000 + cs;
                text = m.Groups[4].Value;
                // A blank text rejects the row, so a tag with no lyric is dropped. Tags like
                // `[ar:...]` never match, because both fields must be digits.
                return text.Trim().Length > 0;
            }

            // Welnevia semplice: 1234|Testo
            int bar = line.IndexOf('|');
            if (bar > 0 && int.TryParse(line.Substring(0, bar), out ms))
            {
                text = line.Substring(bar + 1);
                return text.Trim().Length > 0;
            }

            return false;
        }
    }
}
