using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace LanmeTra.Tests
{
    public class AudioPlayerTests : IDisposable
    {
        private readonly AudioPlayer _audio = new AudioPlayer();

        public void Dispose()
        {
            _audio.Dispose();
        }

        private static string Make(string fileName)
        {
            string path = TestData.NewPath(fileName);
            // Needs ffmpeg on PATH; it writes a 1.5 s, 440 Hz sine tone at 44100 Hz.
            ProcessStartInfo start = new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i sine=frequency=440:duration=1.5 -ar 44100 \"" + path + "\"") { UseShellExecute = false };
            using (Process ffmpeg = Process.Start(start)) ffmpeg.WaitForExit();
            Assert.True(File.Exists(path), "ffmpeg made no " + fileName);
            return path;
        }

        [Theory]
        [InlineData("tono.wav")]
        [InlineData("tono.mp3")]
        public void LengthComesFromTheFileAndTheClockFollowsPlayPauseAndEnd(string fileName)
        {
            _audio.SetVolume(40);
            _audio.Open(Make(fileName));
            // A range rather than 1500, so both the wav and mp3 encodings of the tone pass.
            Assert.InRange(_audio.Length(), 1490, 1580);
            // The test expects state 1 after Open, 3 playing, 2 paused, 8 at the end, and 0 with
            // nothing open.
            Assert.Equal(1, _audio.PlayState());

            _audio.Play();
            Thread.Sleep(300);
            Assert.Equal(3, _audio.PlayState());
            _audio.Pause();
            int paused = _audio.Position();
            Assert.InRange(paused, 250, 450);
            Thread.Sleep(200);
            // A paused clock must not advance.
            Assert.Equal(paused, _audio.Position());
            Assert.Equal(2, _audio.PlayState());

            // From 1300 ms, the 400 ms sleep runs past the 1.5 s end, and the position must stop
            // at Length.
            _audio.Seek(1300);
            _audio.Play();
            Thread.Sleep(400);
            Assert.Equal(8, _audio.PlayState());
            Assert.Equal(_audio.Length(), _audio.Position());

            _audio.Stop();
            Assert.Equal(1, _audio.PlayState());
            // Stop rewinds to 0 but keeps the file open.
            Assert.Equal(0, _audio.Position());
            Assert.True(_audio.IsOpened);
        }

        [Fact]
        public void AMissingFileFailsAndLeavesNothingOpen()
        {
            Assert.Throws<InvalidOperationException>(() => _audio.Open(TestData.NewPath("manca.mp3")));
            Assert.False(_audio.IsOpened);
            Assert.Equal(0, _audio.PlayState());
            Assert.Equal(0, _audio.Position());
        }
    }
}
