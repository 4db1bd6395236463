using System.IO;
using System.Linq;
using Xunit;

namespace LanmeTra.Tests
{
    public class MidiReaderTests
    {
        internal static string KarFile()
        {
            // At division 480 and 500000 µs per quarter, one quarter is 500 ms, so tick 480 is 500
            // ms. From tick 1920 (2000 ms) on, the tempo of 250000 makes each quarter 250 ms.
            return new MidiBuilder()
                .Track().Meta(0, 0x03, "Canzone di prova").Tempo(0, 500000).Tempo(1920, 250000)
                .Track().Meta(0, 0x01, "@KMIDI KARAOKE FILE").Meta(0, 0x01, "@TCanzone")
                    .Meta(480, 0x01, "\\Cia").Meta(720, 0x01, "o ").Meta(960, 0x01, "mon").Meta(1200, 0x01, "do")
                    .Meta(1440, 0x01, "/(Coro)").Meta(1920, 0x01, "/Se").Meta(2400, 0x01, "con").Meta(2880, 0x01, "da")
                .Track().Meta(0, 0x03, "Piano").Event(0, 0xC0, 0).Note(480, 480, 0, 60).Note(2400, 480, 0, 64)
                .Track().Meta(0, 0x03, "Basso").Meta(0, 0x04, "Fretless").Event(0, 0xC1, 33).Note(0, 1920, 1, 36).Note(1920, 1920, 1, 45)
                .Track().Note(0, 120, 9, 36)
                .Save("prova.kar");
        }

        [Fact]
        public void KarFileGivesTitleTempoNotesTracksAndTimedLines()
        {
            MidiSong song = new MidiKaraokeReader().Read(KarFile());

            Assert.Equal("Canzone di prova", song.Title);
            Assert.Equal(480, song.Division);
            // Only the two tempo events appear here; the track-name meta does not.
            Assert.Equal(new[] { 0, 1920 }, song.ChordTempoEvents.Select(t => t.Tick));
            Assert.Equal(new[] { "Ciao mondo", "(Coro)", "Seconda" }, song.Lines.Select(l => l.Text));
            // Ticks 480, 720, 960 and 1200 at 500 ms per quarter.
            Assert.Equal(new[] { 500, 750, 1000, 1250 }, song.Lines[0].Syllables.Select(s => s.TimeMs));
            Assert.Equal("o ", song.Lines[0].Syllables[1].Text);
            Assert.Equal(new[] { false, true, false }, song.Lines.Select(l => l.IsInfo));
            // After the tempo change, 480 ticks last 250 ms: 1920, 2400 and 2880 ticks become
            // 2000, 2250 and 2500 ms.
            Assert.Equal(new[] { 2000, 2250, 2500 }, song.Lines[2].Syllables.Select(s => s.TimeMs));
            // The first line ends where the "(Coro)" line starts, at tick 1440, which is 1500 ms.
            Assert.Equal(1500, song.Lines[0].EndMs);
            Assert.Equal(6000, song.Lines[2].EndMs);

            // Two piano notes, two bass notes and the one drum note on channel 9.
            Assert.Equal(5, song.ChordSourceNotes.Count);
            MidiNote late = song.ChordSourceNotes.Single(n => n.Note == 64);
            // Tick 2400 is 2250 ms and tick 2880 is 2500 ms, because both fall after the tempo
            // change.
            Assert.Equal(new[] { 2400, 2880, 2250, 2500, 2 }, new[] { late.StartTick, late.EndTick, late.StartMs, late.EndMs, late.Track });
            Assert.Contains(song.ChordSourceNotes, n => n.Channel == 9 && n.Track == 4);

            // One entry per track, including the last track, which has no meta events.
            Assert.Equal(5, song.TrackInfoEvents.Count);
            MidiTrackInfoEvent bass = song.TrackInfoEvents[3];
            Assert.Equal("Basso", bass.TrackName);
            Assert.Equal("Fretless", song.InfoEvents[bass.InstrumentNameId].Text);
            // -1 marks a track with no track-name event.
            Assert.Equal(-1, song.TrackInfoEvents[4].TrackNameId);

            // The "@" header lines are not counted as karaoke text; the lyric events starting with
            // "\\" are.
            Assert.False(song.InfoEvents.Single(e => e.Text == "@TCanzone").UsedForKaraoke);
            Assert.True(song.InfoEvents.Single(e => e.Text == "\\Cia").UsedForKaraoke);
            Assert.Equal(Enumerable.Range(0, song.InfoEvents.Count), song.InfoEvents.Select(e => e.Id));

            // The drum track on channel 9 is in neither list.
            Assert.Equal(new[] { 3 }, song.ChordTracks);
            Assert.Equal(new[] { 2, 3 }, song.ChordTrackInfos.Select(t => t.Track));
            Assert.Equal("Basso", song.ChordTrackInfos[1].ToString());
        }

        [Fact]
        public void LyricEventsBreakOnLineEndsAndFallBackToTheFileName()
        {
            // Format 0 with no track name, so the title comes from the file name without its
            // extension. The "\r" and the lone "\n" each end a line.
            string path = new MidiBuilder(0)
                .Track().Meta(0, 0x01, "commento").Meta(0, 0x05, "@Iinfo").Meta(480, 0x05, "Hel").Meta(960, 0x05, "lo\r").Meta(1440, 0x05, "\n").Meta(1920, 0x05, "world")
                .Save("senza titolo.mid");

            MidiSong song = new MidiKaraokeReader().Read(path);

            Assert.Equal("senza titolo", song.Title);
            Assert.Equal(new[] { "Hello", "world" }, song.Lines.Select(l => l.Text));
            // Tick 1920 at 500 ms per quarter is 2000 ms.
            Assert.Equal(2000, song.Lines[1].TimeMs);
            Assert.False(song.InfoEvents[0].UsedForKaraoke);
            Assert.Empty(song.ChordTracks);
        }

        [Fact]
        public void AFileThatIsNotMidiIsRefusedInItalian()
        {
            string path = TestData.NewPath("finto.mid");
            // The file starts with RIFF instead of MThd.
            File.WriteAllText(path, "RIFF non un midi");
            InvalidDataException ex = Assert.Throws<InvalidDataException>(() => new MidiKaraokeReader().Read(path));
            Assert.Contains("non e un file MIDI", ex.Message);
        }

        [Fact]
        public void ChordsAreNamedPerBeatInBothNamingsWithBars()
        {
            MidiSong song = CompanionWindowTests.ChordSong();

            var chords = MidiKaraokeReader.BuildChords(song.ChordSourceNotes, song.ChordTempoEvents, song.Division, new System.Collections.Generic.List<int> { 0 });

            Assert.Equal(new[] { "C", "Am", "G7" }, chords.Select(c => c.Name));
            Assert.Equal(new[] { "Do", "Lam", "Sol7" }, chords.Select(c => c.ItalianName));
            Assert.Equal(new[] { 1, 2, 3 }, chords.Select(c => c.Bar));
            Assert.Equal(new[] { 0, 2000, 4000 }, chords.Select(c => c.TimeMs));
            // Track 1 holds no notes, so no chords come out.
            Assert.Empty(MidiKaraokeReader.BuildChords(song.ChordSourceNotes, song.ChordTempoEvents, song.Division, new System.Collections.Generic.List<int> { 1 }));
        }
    }
}
