using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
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
                // Sorted so that the same sound font is picked on every run.
                string soundFont = Directory.GetFiles("/usr/share/sounds/sf2", "*.sf2").OrderBy(p => p).First();

                string wav = TestData.NewPath("canzone.wav");
                SoundFontRenderer.RenderWav(midi, soundFont, wav, null);
                byte[] wavBytes = File.ReadAllBytes(wav);
                // The RIFF header takes 12 bytes. Each chunk then has an 8-byte id-and-size header
                // before its data.
                int chunk = 12;
                while (Encoding.ASCII.GetString(wavBytes, chunk, 4) != "data") chunk += 8 + BitConverter.ToInt32(wavBytes, chunk + 4);
                // Two quarters of 960 ticks are 2 s, at 44100 frames of 4 bytes each.
                Assert.True(BitConverter.ToInt32(wavBytes, chunk + 4) >= 2 * 44100 * 4);

                string mp3 = TestData.NewPath("canzone.mp3");
                SoundFontRenderer.ConvertWavToMp3(SoundFontRenderer.RenderTempWav(midi, soundFont, null), mp3, null);
                byte[] mp3Bytes = File.ReadAllBytes(mp3);
                // An ID3v2 tag takes 10 header bytes plus a size made of four 7-bit groups. The
                // audio frame after it starts with 11 set sync bits.
                int frame = Encoding.ASCII.GetString(mp3Bytes, 0, 3) == "ID3" ? 10 + (mp3Bytes[6] << 21 | mp3Bytes[7] << 14 | mp3Bytes[8] << 7 | mp3Bytes[9]) : 0;
                Assert.True(mp3Bytes[frame] == 0xFF && (mp3Bytes[frame + 1] & 0xE0) == 0xE0);

                // A render started from the UI thread while the same one runs, as DoEvents allows,
                // is refused and leaves the running one whole.
                string minute = new MidiBuilder().Track().Tempo(0, 500000).Note(0, 480 * 120, 0, 60).Save("minuto.mid");
                bool refused = false;
                int calls = 0;
                string transposed = SoundFontRenderer.RenderTempWav(minute, soundFont, 1, value =>
                {
                    // Only the first progress callback tries a second render.
                    if (calls++ > 0) return;
                    try { SoundFontRenderer.RenderTempWav(minute, soundFont, 1, null); }
                    catch (InvalidOperationException) { refused = true; }
                });
                Assert.True(refused);
                // 480 × 120 ticks are 120 quarters, which is 60 s at 500 ms per quarter.
                Assert.True(new FileInfo(transposed).Length >= 60 * 44100 * 4);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }

        [Fact]
        public void TheProgressDialogStaysOpenUntilItsJobEnds()
        {
            // The worker reports its end through the thread's context, which on a UI thread is
            // the one Windows Forms installs; xunit runs tests under its own.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Type progressType = typeof(SoundFontForm).GetNestedType("ProgressForm", BindingFlags.NonPublic);
            using (ManualResetEvent started = new ManualResetEvent(false))
            using (ManualResetEvent release = new ManualResetEvent(false))
            using (Form dialog = (Form)Activator.CreateInstance(progressType, "Prova", "Attendi"))
            {
                Action<BackgroundWorker> job = worker => { started.Set(); release.WaitOne(5000); };
                progressType.GetMethod("StartWork").Invoke(dialog, new object[] { job });
                dialog.Show();
                // Pumps messages for up to about 5 s until the job has started.
                for (int i = 0; i < 500 && !started.WaitOne(10); i++) Application.DoEvents();

                dialog.Close();
                Application.DoEvents();
                // Closing while the job runs is ignored, so the dialog stays visible.
                Assert.True(dialog.Visible);

                release.Set();
                for (int i = 0; i < 500 && dialog.Visible; i++) { Application.DoEvents(); Thread.Sleep(10); }
                Assert.False(dialog.Visible);
            }
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
