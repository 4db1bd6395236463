using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LanmeTra.Tests
{
    public class SoundFontExportTests
    {
        [Fact]
        public void ASongExportsToWavAndMp3WithTheStandInsOnPath()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "MelraFen.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + Path.PathSeparator + oldPath);
            try
            {
                string midi = new MidiBuilder().Track().Tempo(0, 500000).Note(0, 960, 0, 60).Note(960, 960, 0, 64).Save("canzone.mid");
                string soundFont = Directory.GetFiles("/usr/share/sounds/sf2", "*.sf2").OrderBy(p => p).First();

                string wav = TestData.NewPath("canzone.wav");
                SoundFontRenderer.RenderWav(midi, soundFont, wav, null);
                byte[] wavBytes = File.ReadAllBytes(wav);
                int chunk = 12;
                while (Encoding.ASCII.GetString(wavBytes, chunk, 4) != "data") chunk += 8 + BitConverter.ToInt32(wavBytes, chunk + 4);
                Assert.True(BitConverter.ToInt32(wavBytes, chunk + 4) >= 2 * 44100 * 4);

                string mp3 = TestData.NewPath("canzone.mp3");
                SoundFontRenderer.ConvertWavToMp3(SoundFontRenderer.RenderTempWav(midi, soundFont, null), mp3, null);
                byte[] mp3Bytes = File.ReadAllBytes(mp3);
                int frame = Encoding.ASCII.GetString(mp3Bytes, 0, 3) == "ID3" ? 10 + (mp3Bytes[6] << 21 | mp3Bytes[7] << 14 | mp3Bytes[8] << 7 | mp3Bytes[9]) : 0;
                Assert.True(mp3Bytes[frame] == 0xFF && (mp3Bytes[frame + 1] & 0xE0) == 0xE0);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }
    }
}
