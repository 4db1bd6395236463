using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace LanmeTra.Tests
{
    public class MidiWriterTests
    {
        private static string Song()
        {
            // Notes start at tick 4800, which is 5000 ms of silence. Key 125 goes out of range
            // once it is moved up. The drum note on channel 9 must not move.
            return new MidiBuilder()
                .Track().Meta(0, 0x03, "Titolo").Tempo(0, 500000).Meta(0, 0x01, "nota")
                .Track().Meta(0, 0x03, "Piano").Event(0, 0xB0, 0, 1).Event(0, 0xC0, 5).Event(0, 0xB0, 7, 90).Note(4800, 480, 0, 60).Note(5280, 480, 0, 125).Meta(5400, 0x05, "la")
                .Track().Note(4800, 480, 9, 36)
                .Save("brano.mid");
        }

        private static SmfFile Load(string path) { return SmfFile.Load(path); }

        [Fact]
        public void TransposeShiftsKeysButNotDrumsAndDropsKeysOutOfRange()
        {
            string src = Song();
            byte[] before = File.ReadAllBytes(src);
            string dst = TestData.NewPath("su.mid");

            MidiInfoWriter.TransposeCopy(src, dst, 3);

            MidiSong song = new MidiKaraokeReader().Read(dst);
            // 60 + 3 = 63. Key 125 + 3 = 128 is past 127 and is dropped. The drum key 36 stays as
            // it is.
            Assert.Equal(new[] { 63, 36 }, song.ChordSourceNotes.Select(n => n.Note));
            // The source file must come out byte-for-byte unchanged.
            Assert.Equal(before, File.ReadAllBytes(src));
        }

        [Fact]
        public void TempoChangeScalesEveryTempoOrAddsOne()
        {
            string dst = TestData.NewPath("veloce.mid");
            MidiInfoWriter.ChangeTempoCopy(Song(), dst, 1.25);
            // 500000 / 1.25 = 400000 µs per quarter.
            Assert.Equal(400000, new MidiKaraokeReader().Read(dst).ChordTempoEvents.Single().MicrosecondsPerQuarter);

            // A file with no tempo event; the copy gets one tempo event worth 500000 scaled by 1 /
            // 0.5.
            string bare = new MidiBuilder().Track().Note(0, 480, 0, 60).Save("senza tempo.mid");
            MidiInfoWriter.ChangeTempoCopy(bare, dst, 0.5);
            MidiSong slow = new MidiKaraokeReader().Read(dst);
            Assert.Equal(1000000, slow.ChordTempoEvents.Single().MicrosecondsPerQuarter);
            // A 480-tick note at 1000000 µs per quarter lasts 1000 ms.
            Assert.Equal(1000, slow.ChordSourceNotes[0].EndMs);
        }

        [Fact]
        public void TrimKeepsHalfASecondAroundTheMusicAndTheStartState()
        {
            string dst = TestData.NewPath("pulito.mid");
            // Music spans 5000 to 6000 ms (ticks 4800 to 5760). Keeping 500 ms on each side moves
            // the first note to 500 ms and the end to 1500 + 500 = 2000 ms.
            MidiInfoWriter.TrimSilenceCopy(Song(), dst, 500, 500);

            MidiSong song = new MidiKaraokeReader().Read(dst);
            Assert.Equal(500, song.ChordSourceNotes[0].StartMs);
            SmfFile file = Load(dst);
            // The program change set before the silence is kept at tick 0.
            Assert.Contains(file.Tracks[1], e => e.Tick == 0 && e.Command == 0xC0 && e.Data[0] == 5);
            Assert.Equal(MidiTiming.MsToTick(2000, song.ChordTempoEvents, 480), file.Tracks.Max(t => t.Max(e => e.Tick)));
        }

        [Fact]
        public void UtilityCopySplitsFormatZeroByChannelAndDropsBankAndProgram()
        {
            // Bank select (CC 0 and CC 32) and the program change are the three events to be
            // removed. The volume on channel 3 must survive.
            string src = new MidiBuilder(0).Track().Tempo(0, 600000).Event(0, 0xB0, 0, 1).Event(0, 0xB0, 32, 2).Event(0, 0xC0, 5).Event(0, 0xB3, 7, 80)
                .Note(0, 480, 0, 60).Note(0, 480, 3, 64).Note(0, 480, 9, 36).Save("formato0.mid");
            Assert.Equal(0, MidiInfoWriter.ReadMidiFormat(src));
            string dst = TestData.NewPath("formato1.mid");

            MidiUtilityResult result = MidiInfoWriter.SaveUtilityCopy(src, dst, true, true);

            SmfFile file = Load(dst);
            Assert.Equal(1, file.Format);
            // One track per channel, where track n carries only channel n. The tempo goes to track
            // 0.
            Assert.Equal(16, file.Tracks.Count);
            Assert.True(file.Tracks.All(t => t.Where(e => e.IsChannel).All(e => e.Channel == file.Tracks.IndexOf(t))));
            Assert.Contains(file.Tracks[0], e => e.IsMeta && e.MetaType == 0x51);
            Assert.Contains(file.Tracks[3], e => e.Command == 0xB0 && e.Data[0] == 7);
            Assert.DoesNotContain(file.Tracks.SelectMany(t => t), e => e.Command == 0xC0 || (e.Command == 0xB0 && e.Data[0] != 7));
            Assert.Contains("Format 1", result.Message);
            Assert.Contains("eliminati 3", result.Message);
            // Also writes the text file first, then passes its path on.
            Assert.Throws<InvalidDataException>(() => MidiInfoWriter.ReadMidiFormat(TestData.NewPath("x.txt").Also(p => File.WriteAllText(p, "not a midi file"))));
        }

        [Fact]
        public void SaveCopyEditsAddsRemovesAndPatchesByTrack()
        {
            string src = Song();
            MidiSong song = new MidiKaraokeReader().Read(src);
            int title = song.InfoEvents.Single(e => e.Text == "Titolo").Id;
            int note = song.InfoEvents.Single(e => e.Text == "nota").Id;
            string dst = TestData.NewPath("modificato.mid");

            MidiInfoWriter.SaveCopy(src, dst,
                new Dictionary<int, string> { { title, "Nuovo titolo" } },
                new List<MidiTextAddition> { new MidiTextAddition { Track = 2, Type = 0x03, Text = "Batteria" } },
                new[] { note },
                new Dictionary<int, MidiTrackChannelSettings> { { 1, new MidiTrackChannelSettings { Channel = 2, Program = 40 } } },
                new List<MidiTrackPatch> { new MidiTrackPatch { Track = 1, Volume = 30 } });

            MidiSong copy = new MidiKaraokeReader().Read(dst);
            Assert.Equal("Nuovo titolo", copy.Title);
            Assert.Equal("Batteria", copy.TrackInfoEvents[2].TrackName);
            Assert.DoesNotContain(copy.InfoEvents, e => e.Text == "nota");
            // In time order: piano 60 moved to channel 2, drum on 9, then piano 125 on 2.
            Assert.Equal(new[] { 2, 9, 2 }, copy.ChordSourceNotes.Select(n => n.Channel));
            List<SmfEvent> piano = Load(dst).Tracks[1];
            Assert.Equal(new[] { 40 }, piano.Where(e => e.Command == 0xC0).Select(e => (int)e.Data[0]));
            Assert.Equal(new[] { 30 }, piano.Where(e => e.Command == 0xB0 && e.Data[0] == 7).Select(e => (int)e.Data[1]));
            Assert.Equal("Titolo", new MidiKaraokeReader().Read(src).Title);
        }
    }

    internal static class TestExtensions
    {
        /// <summary>
        /// Runs the action on the value and returns that value, so a call can be chained inside an
        /// expression.
        /// </summary>
        public static T Also<T>(this T value, System.Action<T> action) { action(value); return value; }
    }
}
