using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace LanmeTra.Tests
{
    public class TapSyncWriterTests
    {
        private static List<TapSyncToken> Tokens()
        {
            // The "(Coro)" token is an info line, and the last line's two tokens share one time.
            return new List<TapSyncToken>
            {
                new TapSyncToken { Text = "Can", TimeMs = 1000, LineStart = true, LineIndex = 0 },
                new TapSyncToken { Text = "ta ", TimeMs = 1333, LineIndex = 0 },
                new TapSyncToken { Text = "forte ", TimeMs = 1900, LineIndex = 0 },
                new TapSyncToken { Text = "(Coro) ", TimeMs = 2100, LineStart = true, LineIndex = 1, IsInfo = true },
                new TapSyncToken { Text = "Fi", TimeMs = 2777, LineStart = true, LineIndex = 3 },
                new TapSyncToken { Text = "ne ", TimeMs = 2777, LineIndex = 3 }
            };
        }

        [Fact]
        public void TappedTokensReadBackAsTheSameLinesAndTimes()
        {
            string src = MidiReaderTests.KarFile();
            MidiSong song = new MidiKaraokeReader().Read(src);
            List<MidiInfoEvent> old = song.InfoEvents.Where(e => e.UsedForKaraoke).ToList();
            string dst = TestData.NewPath("sync.kar");

            // The karaoke events found on read, and their tracks, are what the copy replaces.
            TapSyncMidiWriter.SaveCopy(src, dst, Tokens(), song.ChordTempoEvents, song.Division, old.Select(e => e.Id).ToList(), old.Select(e => e.Track).Distinct().ToList());

            MidiSong back = new MidiKaraokeReader().Read(dst);
            Assert.Equal(new[] { "Canta forte", "(Coro)", "Fine" }, back.Lines.Select(l => l.Text));
            Assert.Equal(new[] { false, true, false }, back.Lines.Select(l => l.IsInfo));
            int[] expected = { 1000, 1333, 1900, 2100, 2777, 2777 };
            int[] times = back.Lines.SelectMany(l => l.Syllables).Select(s => s.TimeMs).ToArray();
            Assert.Equal(expected.Length, times.Length);
            // Converting ms to ticks and back may add 1 ms.
            for (int i = 0; i < times.Length; i++) Assert.InRange(times[i], expected[i], expected[i] + 1);
            Assert.Equal("ta ", back.Lines[0].Syllables[1].Text);
            // Exactly one marker event, written on track 1.
            Assert.Single(back.InfoEvents, e => e.Text == "@WELNEVIA_TAPSYNC" && e.Track == 1);
            Assert.Contains(back.InfoEvents, e => e.Text == "@TCanzone");
            Assert.Contains(back.InfoEvents, e => e.Text == "\\Fi");
            // Notes are carried over untouched.
            Assert.Equal(song.ChordSourceNotes.Count, back.ChordSourceNotes.Count);
            Assert.Equal("\\Cia", new MidiKaraokeReader().Read(src).InfoEvents.First(e => e.UsedForKaraoke).Text);
        }

        [Fact]
        public void InPlaceSaveReplacesTheDetectedKaraokeOnce()
        {
            string path = MidiReaderTests.KarFile();
            MidiSong song = new MidiKaraokeReader().Read(path);
            // With null ids and tracks, the existing karaoke is found in the file itself. Saving a
            // second time must replace it, not add to it.
            TapSyncMidiWriter.SaveCopy(path, path, Tokens(), song.ChordTempoEvents, song.Division, null, null, true);
            List<TapSyncToken> signed = Tokens();
            signed.Add(new TapSyncToken { Text = "( Sync by Test) ", TimeMs = 5000, LineStart = true, LineIndex = 4, IsInfo = true });

            TapSyncMidiWriter.SaveCopy(path, path, signed, song.ChordTempoEvents, song.Division, null, null, true);

            MidiSong back = new MidiKaraokeReader().Read(path);
            Assert.Equal(new[] { "Canta forte", "(Coro)", "Fine", "( Sync by Test)" }, back.Lines.Select(l => l.Text));
            Assert.Single(back.InfoEvents, e => e.Text == "@WELNEVIA_TAPSYNC");
            // Each of the four lines starts with one event marked "/" or "\\".
            Assert.Equal(4, back.InfoEvents.Count(e => e.Text.StartsWith("/") || e.Text.StartsWith("\\")));
        }

        [Fact]
        public void TheTapSyncWindowTakesEachLinesTimesFromItsOwnSongLine()
        {
            MidiSong song = new MidiSong { Title = "Prova" };
            song.Lines.Add(new LyricLine { Text = "Can ta", TimeMs = 1000, Syllables = { new LyricSyllable { Text = "Can ", TimeMs = 1000 }, new LyricSyllable { Text = "ta ", TimeMs = 1400 } } });
            // An empty line gives no tokens.
            song.Lines.Add(new LyricLine { Text = "", TimeMs = 2000 });
            song.Lines.Add(new LyricLine { Text = "Re", TimeMs = 3000, Syllables = { new LyricSyllable { Text = "R", TimeMs = 3000 }, new LyricSyllable { Text = "e ", TimeMs = 3200 } } });
            using (TapSyncForm form = new TapSyncForm(null))
            {
                form.SetSong(song, MidiReaderTests.KarFile());
                List<TapSyncToken> tokens = (List<TapSyncToken>)typeof(TapSyncForm).GetField("_tokens", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // The two syllables "R" and "e " form one token at the line's first time.
                Assert.Equal(new[] { 1000, 1400, 3000 }, tokens.Select(t => t.TimeMs));

                form.SetSong(song, null);
                Assert.Equal(3, tokens.Count);
            }
        }
    }
}
