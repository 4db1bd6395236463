using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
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
}
