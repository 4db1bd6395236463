using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed class TapSyncToken
    {
        public string Text;
        public int TimeMs;
        public bool LineStart;
        public int LineIndex;
        public bool IsInfo;
    }

    /// <summary>
    /// Counts exports per machine and per normalized format, in a file under LocalApplicationData.
    /// </summary>
    internal static class TrialConversionLimiter
    {
        private const int LimitPerFormat = 20;

        public static bool CanConvert(IWin32Window owner, string format, int requestedCount)
        {
            // Lite mode and copies activated on this computer are never limited.
            if (!IsLimited()) return true;

            format = NormalizeFormat(format);
            int used = ReadCount(format);
            int remaining = LimitPerFormat - used;
            if (remaining <= 0)
            {
                ShowLimitMessage(owner, format);
                return false;
            }

            // A batch larger than what remains is refused whole; e.g. 3 remaining and 5 requested
            // returns false with nothing converted.
            if (requestedCount > remaining)
            {
                MessageBox.Show(
                    owner,
                    "Nella versione di prova puoi convertire ancora " + remaining + " file " + format + ".\r\n\r\nRiduci il numero di brani da convertire oppure attiva il programma.",
                    "MelraFen 2026 Free",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            return true;
        }

        public static void RegisterConverted(string format, int count)
        {
            if (!IsLimited() || count <= 0) return;
            format = NormalizeFormat(format);
            // Clamped so the stored count never exceeds LimitPerFormat; e.g. 18 used plus 5
            // converted stores 20.
            Int32 next = Math.Min(LimitPerFormat, ReadCount(format) + count);
            WriteCount(format, next);
        }

        private static bool IsLimited()
        {
            return !AppInfo.LiteMode && !LicenseManager.IsActivatedOnThisComputer();
        }

        private static void ShowLimitMessage(IWin32Window owner, string format)
        {
            MessageBox.Show(
                owner,
                "Conversioni massime raggiunte per il formato " + format + ".\r\n\r\nPer continuare ad esportare file in questo formato è necessario attivare il programma.",
                "MelraFen 2026 Free",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private static string NormalizeFormat(string format)
        {
            format = (format ?? "").Trim().ToUpperInvariant();
            if (format == ".WAV") return "WAV";
            if (format == ".MP3") return "MP3";
            // "VIDEO" and ".MP4" share the MP4 counter, so they draw on one quota.
            if (format == ".MP4" || format == "VIDEO") return "MP4";
            return format;
        }

        private static Int32 ReadCount(string format)
        {
            try
            {
                if (!File.Exists(CounterPath)) return 0;
                foreach (string raw in File.ReadAllLines(CounterPath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    int pos = line.IndexOf('=');
                    // Skips lines with no '=' or with an empty key.
                    if (pos <= 0) continue;
                    if (!String.Equals(line.Substring(0, pos), format, StringComparison.OrdinalIgnoreCase)) continue;
                    Int32 value;
                    // The first matching line with a valid number wins, and negative stored values
                    // read as 0.
                    if (Int32.TryParse(line.Substring(pos + 1), out value)) return Math.Max(0, value);
                }
            }
            catch { }
            // A missing or unreadable file counts as nothing used.
            return 0;
        }

        private static void WriteCount(string format, int count)
        {
            try
            {
                Directory.CreateDirectory(DataFolder);
                // The file is rewritten whole, so the other counts are read back first to keep
                // them. Only WAV, MP3 and MP4 lines are ever written.
                Int32 wav = format == "WAV" ? count : ReadCount("WAV");
                Int32 mp3 = format == "MP3" ? count : ReadCount("MP3");
                Int32 mp4 = format == "MP4" ? count : ReadCount("MP4");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("WAV=" + wav);
                sb.AppendLine("MP3=" + mp3);
                sb.AppendLine("MP4=" + mp4);
                File.WriteAllText(CounterPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        private static string DataFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MelraFen 2026 ActivationData");
            }
        }

        private static string CounterPath
        {
            get
            {
                // Dashes are removed from the machine code, and each machine code gets its own
                // counter file.
                string machine = LicenseManager.GetMachineCode().Replace("-", "");
                return Path.Combine(DataFolder, "MelraFen 2026 Free".Replace(" ", "") + "_" + machine + "_conversioni.dat");
            }
        }
    }

    /// <summary>
    /// Every public call except OpenVideo does nothing, or returns 0, until a video is opened.
    /// </summary>
    internal sealed class VideoForm : Form
    {
        private readonly WmpHost _player;
        private bool _opened;

        public VideoForm()
        {
            _player = new WmpHost();
            Text = "Video - MelraFen 2026";
            StartPosition = FormStartPosition.Manual;
            Size = new Size(720, 420);
            MinimumSize = new Size(360, 240);
            BackColor = Color.Black;

            ((System.ComponentModel.ISupportInitialize)_player).BeginInit();
            _player.Dock = DockStyle.Fill;
            Controls.Add(_player);
            ((System.ComponentModel.ISupportInitialize)_player).EndInit();

            FormClosing += delegate { CloseVideo(); };
        }

        public bool IsOpened { get { return _opened; } }

        public void OpenVideo(string path)
        {
            // Any open video is stopped and its URL cleared before the new one is set.
            CloseVideo();
            // Both controls are created before PlayerObject, which throws
            // InvalidOperationException when the host has no OCX object.
            CreateControl();
            _player.CreateControl();

            object ocx = PlayerObject();
            SetMember(ocx, "uiMode", "none");
            SetMember(ocx, "stretchToFit", true);
            // Keeps the video from starting on load, so playback begins only through PlayVideo.
            SetMember(Member(ocx, "settings"), "autoStart", false);
            SetMember(ocx, "URL", path);
            _opened = true;
        }

        public void PlayVideo()
        {
            if (!_opened) return;
            Invoke(Member(PlayerObject(), "controls"), "play");
        }

        public void PauseVideo()
        {
            if (!_opened) return;
            Invoke(Member(PlayerObject(), "controls"), "pause");
        }

        public void StopVideo()
        {
            if (!_opened) return;
            Invoke(Member(PlayerObject(), "controls"), "stop");
            // After stopping, the position is set back to 0.
            SeekVideo(0);
        }

        public void SeekVideo(int ms)
        {
            if (!_opened) return;
            // Negative positions clamp to 0; e.g. 2500 ms becomes 2.5 seconds.
            double seconds = Math.Max(0, ms) / 1000.0;
            SetMember(Member(PlayerObject(), "controls"), "currentPosition", seconds);
        }

        public int PositionVideo()
        {
            if (!_opened) return 0;
            object value = Member(Member(PlayerObject(), "controls"), "currentPosition");
            return SecondsToMilliseconds(value);
        }

        public int LengthVideo()
        {
            if (!_opened) return 0;
            object media = Member(PlayerObject(), "currentMedia");
            // With no media loaded the length is 0.
            if (media == null) return 0;
            object value = Member(media, "duration");
            return SecondsToMilliseconds(value);
        }

        public void CloseVideo()
        {
            if (!_opened) return;
            try
            {
                Invoke(Member(PlayerObject(), "controls"), "stop");
                SetMember(PlayerObject(), "URL", "");
            }
            catch { }
            // Cleared even when the stop or URL reset fails, so the form never stays marked as
            // opened.
            _opened = false;
        }

        private object PlayerObject()
        {
            object ocx = _player.OcxObject;
            if (ocx == null) throw new InvalidOperationException("Video Windows Media Player non disponibile.");
            return ocx;
        }

        /// <summary>
        /// Properties are reached by name at run time, so names must match the player object
        /// exactly. A null target returns null without a call.
        /// </summary>
        private static object Member(object target, string name)
        {
            if (target == null) return null;
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null);
        }

        private static void SetMember(object target, string name, object value)
        {
            if (target == null) return;
            target.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, target, new[] { value });
        }

        private static object Invoke(object target, string name)
        {
            if (target == null) return null;
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, null);
        }

        private static int SecondsToMilliseconds(object value)
        {
            if (value == null) return 0;
            try
            {
                double seconds = Convert.ToDouble(value);
                // NaN or infinite values become 0; e.g. 2.3456 seconds rounds to 2346 ms.
                if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return 0;
                return (int)Math.Max(0, Math.Round(seconds * 1000.0));
            }
            catch { return 0; }
        }

        private sealed class WmpHost : AxHost
        {
            public WmpHost() : base("6BF52A52-394A-11d3-B153-00C04F79FAA6") { }
            public object OcxObject { get { return GetOcx(); } }
        }
    }

    internal enum PlayerIcon
    {
        Play,
        Pause,
        Stop,
        Restart,
        Back10,
        Forward10
    }
}
