using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LanmeTra.Tests
{
    /// <summary>
    /// Plays through the winmm stand-in, which logs every short message with its time to the file
    /// named by WINMM_STANDIN_MIDI_LOG. The tests of this class run one after another.
    /// </summary>
    [Collection("MIDI log")]
    public class PlaybackTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test logs to its own file.
        /// </summary>
        private readonly string _log = TestData.NewPath("midi.log");
        private readonly ControlledMidiPlayer _player = new ControlledMidiPlayer();

        public PlaybackTests()
        {
            Environment.SetEnvironmentVariable("WINMM_STANDIN_MIDI_LOG", _log);
        }

        public void Dispose()
        {
            _player.Dispose();
            // Cleared so that players opened later in the process stop logging here.
            Environment.SetEnvironmentVariable("WINMM_STANDIN_MIDI_LOG", null);
        }

        internal sealed class Message
        {
            public double Ms;
            public int Status, Data1, Data2;
            public bool Reset;
        }

        private List<Message> Log()
        {
            return ReadLog(_log);
        }

        internal static List<Message> ReadLog(string path)
        {
            if (!File.Exists(path)) return new List<Message>();
            // Each line is "<ms> <status> <data1> <data2>" in hex, or "<ms> RESET".
            return File.ReadAllLines(path).Select(line => line.Split(' ')).Select(p => p[1] == "RESET"
                ? new Message { Ms = double.Parse(p[0], CultureInfo.InvariantCulture), Reset = true }
                : new Message { Ms = double.Parse(p[0], CultureInfo.InvariantCulture), Status = Convert.ToInt32(p[1], 16), Data1 = Convert.ToInt32(p[2], 16), Data2 = Convert.ToInt32(p[3], 16) }).ToList();
        }

        internal static List<Message> NoteOns(IEnumerable<Message> log)
        {
            // A note-on with velocity 0 acts as a note-off, so it is left out.
            return log.Where(m => !m.Reset && (m.Status & 0xF0) == 0x90 && m.Data2 > 0).ToList();
        }

        private static string Song()
        {
            // At 500 ms per quarter, the piano plays at 0, 500 and 1000 ms, the drum at 250 ms,
            // and the bass holds from 0 to about 937 ms.
            return new MidiBuilder()
                .Track().Tempo(0, 500000)
                .Track().Event(0, 0xC0, 4).Note(0, 200, 0, 60, 100).Note(480, 200, 0, 62, 100).Note(960, 200, 0, 64, 100)
                .Track().Note(240, 200, 9, 36, 80)
                .Track().Note(0, 900, 1, 48, 90)
                .Save("suona.mid");
        }

        [Fact]
        public void NotesPlayInOrderWithTheirRelativeTimes()
        {
            Assert.Equal("MIDI Mapper", ControlledMidiPlayer.GetOutputDevices()[0].Name);
            Assert.Equal(2, ControlledMidiPlayer.GetOutputDevices().Count);
            _player.Open(Song());
            // The last note ends at tick 960 + 200 = 1160, which is 1208.3 ms.
            Assert.Equal(1208, _player.Length());
            _player.Play();
            Thread.Sleep(1400);

            List<Message> ons = NoteOns(Log());
            // Notes on the same tick come out piano first, then bass.
            Assert.Equal(new[] { 60, 48, 36, 62, 64 }, ons.Select(m => m.Data1));
            double start = ons[0].Ms;
            // Each note time may differ from the expected one by up to 60 ms.
            Assert.Equal(new[] { 0.0, 0.0, 250.0, 500.0, 1000.0 }, ons.Select(m => m.Ms - start), new Tolerance(60));
            Assert.Contains(Log(), m => m.Status == 0xC0 && m.Data1 == 4);
        }

        [Fact]
        public void TransposeGainAndMixShapeWhatIsSent()
        {
            _player.SetTransposeSemitones(2);
            _player.SetVelocityGain(0.5);
            _player.SetTrackMix(new[] { 3 }, new Dictionary<int, int> { { 1, 50 } });
            _player.Open(Song());
            _player.Play();
            Thread.Sleep(400);

            List<Message> ons = NoteOns(Log());
            // Piano 60 is sent as 62, the drum 36 is not moved, and the bass on track 3 is
            // silenced.
            Assert.Equal(new[] { 62, 36 }, ons.Select(m => m.Data1));
            // Gain 0.5 halves velocities 100 and 80.
            Assert.Equal(new[] { 50, 40 }, ons.Select(m => m.Data2));
            Assert.Contains(Log(), m => m.Status == 0xB0 && m.Data1 == 7 && m.Data2 == 50);

            // Silencing track 1 mid-song stops the piano notes at 500 and 1000 ms, so the count
            // stays at 2.
            _player.SetTrackMix(new[] { 1 }, null);
            Thread.Sleep(900);
            Assert.Equal(2, NoteOns(Log()).Count);
        }

        [Fact]
        public void StopRewindsAndSilencesAndPauseHoldsThePosition()
        {
            _player.Open(Song());
            _player.Play();
            Thread.Sleep(300);
            _player.Pause();
            int paused = _player.Position();
            Thread.Sleep(200);
            Assert.Equal(paused, _player.Position());
            // Position is in ms; around 300 ms had passed before the pause.
            Assert.InRange(paused, 250, 400);
            // Pausing sends a note-off on channel 1 for the bass note that was still sounding.
            Assert.Contains(Log(), m => m.Status == 0x81 && m.Data1 == 48);

            _player.Play();
            Thread.Sleep(100);
            _player.Stop();
            int count = Log().Count;
            Assert.Equal(0, _player.Position());
            Assert.True(_player.IsOpened);
            Assert.True(Log().Last().Reset);
            Assert.Contains(Log(), m => m.Status == 0xB0 && m.Data1 == 123);
            Thread.Sleep(300);
            // After Stop nothing more is sent.
            Assert.Equal(count, Log().Count);
        }

        [Fact]
        public void SeekLandsWhereAskedAndKeepsPlayingOnlyWhenAsked()
        {
            _player.Open(Song());
            _player.Play();
            Thread.Sleep(100);
            _player.Seek(900);
            Thread.Sleep(150);
            // Seek keeps playing from 900 ms, so about 150 ms later the position is past 1000.
            Assert.InRange(_player.Position(), 1000, 1150);
            Assert.Equal(64, NoteOns(Log()).Last().Data1);
            // The program change from tick 0 is sent again after the seek.
            Assert.Contains(Log(), m => m.Status == 0xC0 && m.Data1 == 4);

            _player.Seek(200, false);
            Thread.Sleep(150);
            // Seek with false holds the position without playing.
            Assert.Equal(200, _player.Position());
        }

        [Fact]
        public void PositionStaysAtLengthAfterTheNaturalEnd()
        {
            _player.Open(Song());
            _player.Seek(1000, false);
            _player.Play();
            Thread.Sleep(500);
            // From 1000 ms the song ends within the 500 ms sleep, and the position then holds at
            // the length.
            Assert.Equal(_player.Length(), _player.Position());
            Assert.True(_player.IsOpened);
            _player.Close();
            Assert.False(_player.IsOpened);
            Assert.Equal(0, _player.Position());
            Assert.Throws<InvalidDataException>(() => _player.Open(TestData.NewPath("nulla.mid").Also(p => File.WriteAllText(p, "x"))));
        }

        private sealed class Tolerance : IEqualityComparer<double>
        {
            private readonly double _delta;
            public Tolerance(double delta) { _delta = delta; }
            public bool Equals(double a, double b) { return Math.Abs(a - b) <= _delta; }
            /// <summary>
            /// One hash for all values leaves every comparison to Equals, whose tolerance does not
            /// give consistent hashes.
            /// </summary>
            public int GetHashCode(double value) { return 0; }
        }
    }
}
