/*
 * Decides whether the program may run and handles activation by serial or trial. A machine code is
 * a SHA-256 of the Windows MachineGuid, or of the machine, domain and user names when that can't
 * be read. The matching serial is a SHA-256 of a per-product secret joined to that code, and both
 * are written in a 32-symbol alphabet in dash-separated groups of five. State (serial, trial
 * start, last run) lives in a key=value file under local application data and is reread on every
 * check. A stored serial counts only if it still matches this machine's code.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanmeTra
{
    internal static class LicenseManager
    {
        /// <summary>
        /// GetEditionSecret joins this with the product name, so the same machine code yields a
        /// different serial for each product name.
        /// </summary>
        private const string BaseSecret = "YOUR_LICENSE_SECRET";
        private const int TrialDays = 30;

        /// <summary>
        /// Returns true in lite mode, with a valid stored serial, or during a trial with days left.
        /// An expired trial shows a message and returns false without offering serial entry. With
        /// neither a trial nor a serial, the activation dialog decides: cancelling returns false,
        /// and starting a trial or entering a valid serial saves state and returns true.
        /// </summary>
        public static bool EnsureLicensed()
        {
            if (AppInfo.LiteMode) return true;
            LicenseState state = LoadState();
            if (IsActivated(state)) return true;

            if (state.TrialStart.HasValue)
            {
                int days = GetTrialDaysRemaining(state);
                if (days > 0)
                {
                    // Persists the LastRun that GetTrialDaysRemaining just set to today; it is the
                    // reference for spotting a clock moved backwards.
                    SaveState(state);
                    return true;
                }
                MessageBox.Show("Periodo Gratuito Terminato\r\n\r\nper informazioni supporto@karaoke.example", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            using (ActivationForm form = new ActivationForm(GetMachineCode(), TrialDays))
            {
                DialogResult result = form.ShowDialog();
                if (result != DialogResult.OK) return false;

                if (form.StartTrialRequested)
                {
                    state.TrialStart = DateTime.Today;
                    state.LastRun = DateTime.Today;
                    state.Serial = "";
                    SaveState(state);
                    return true;
                }

                if (ValidateSerial(form.SerialText, GetMachineCode()))
                {
                    state.Serial = NormalizeSerial(form.SerialText);
                    state.TrialStart = null;
                    state.LastRun = DateTime.Today;
                    SaveState(state);
                    return true;
                }

                MessageBox.Show("Numero seriale non valido.", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // After a wrong serial, the whole check runs again with freshly loaded state,
                // reopening the dialog until the user cancels or succeeds.
                return EnsureLicensed();
            }
        }

        /// <summary>
        /// The on-demand version of the check, reporting every outcome in a message box. Starting a
        /// trial here keeps any existing trial start, so an expired trial doesn't restart; a valid
        /// serial clears the trial.
        /// </summary>
        public static void ShowActivationDialog(IWin32Window owner)
        {
            if (AppInfo.LiteMode)
            {
                string code = GetMachineCode();
                // A clipboard failure is ignored; the message still shows the code.
                try { Clipboard.SetText(code); }
                catch { }
                MessageBox.Show(owner,
                    AppInfo.ProductName + " e gratuita.\r\n\r\nPer richiedere gratuitamente il seriale comunica questo codice macchina:\r\n\r\n" + code + "\r\n\r\nEmail: supporto@karaoke.example\r\nTel. 000 0000000\r\n\r\nIl codice e stato copiato negli appunti.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            LicenseState state = LoadState();
            if (IsActivated(state))
            {
                MessageBox.Show(owner, AppInfo.ProductName + " risulta gia attivato su questo computer.", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (ActivationForm form = new ActivationForm(GetMachineCode(), TrialDays))
            {
                DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                if (result != DialogResult.OK) return;

                if (form.StartTrialRequested)
                {
                    if (!state.TrialStart.HasValue) state.TrialStart = DateTime.Today;
                    state.LastRun = DateTime.Today;
                    SaveState(state);
                    MessageBox.Show(owner, "Periodo gratuito attivato.", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (ValidateSerial(form.SerialText, GetMachineCode()))
                {
                    state.Serial = NormalizeSerial(form.SerialText);
                    state.TrialStart = null;
                    state.LastRun = DateTime.Today;
                    SaveState(state);
                    MessageBox.Show(owner, AppInfo.ProductName + " attivato correttamente.", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(owner, "Numero seriale non valido.", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// The 32-byte hash gives 52 symbols; the first 20 are kept and shown as four groups of
        /// five, such as XXXXX-XXXXX-XXXXX-XXXXX.
        /// </summary>
        public static string GetMachineCode()
        {
            string raw = ReadMachineGuid();
            if (string.IsNullOrWhiteSpace(raw)) raw = Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.UserName;
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(raw));
            return FormatGroups(ToBase32(hash).Substring(0, 20));
        }

        public static string GenerateSerial(string machineCode)
        {
            // Normalising first means dashes, spaces and letter case in the machine code don't
            // change the serial. The 25 kept symbols form five groups.
            string code = NormalizeSerial(machineCode);
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(GetEditionSecret() + "|" + code));
            return FormatGroups(ToBase32(hash).Substring(0, 25));
        }

        public static bool ValidateSerial(string serial, string machineCode)
        {
            // Both sides are normalised, so lowercase input or a missing dash still matches. A
            // null serial becomes empty, which can't equal a 25-symbol serial.
            return string.Equals(NormalizeSerial(serial), NormalizeSerial(GenerateSerial(machineCode)), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsActivatedOnThisComputer()
        {
            if (AppInfo.LiteMode) return true;
            return IsActivated(LoadState());
        }

        private static bool IsActivated(LicenseState state)
        {
            return !string.IsNullOrWhiteSpace(state.Serial) && ValidateSerial(state.Serial, GetMachineCode());
        }

        private static string GetEditionSecret()
        {
            return BaseSecret + "|" + AppInfo.ProductName;
        }

        /// <summary>
        /// Returns 0 when today is earlier than the recorded last run. Otherwise it subtracts the
        /// days since the trial start from 30, never going below 0: a trial started 10 days ago has
        /// 20 left. It also sets LastRun to today, which the caller must save.
        /// </summary>
        private static int GetTrialDaysRemaining(LicenseState state)
        {
            DateTime now = DateTime.Today;
            if (state.LastRun.HasValue && now < state.LastRun.Value) return 0;
            // Precondition: TrialStart has a value; EnsureLicensed checks HasValue before calling.
            DateTime start = state.TrialStart.Value;
            int elapsed = (now - start).Days;
            state.LastRun = now;
            return Math.Max(0, TrialDays - elapsed);
        }

        private static string LicensePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.ProductName);
                // The folder is created on every access, so reads and writes never fail just for a
                // missing directory.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "MelraFen2026.license");
            }
        }

        /// <summary>
        /// A missing file gives an empty state. Read errors are swallowed, keeping whatever was
        /// parsed before the failure. Unknown lines are ignored, and a repeated key overwrites the
        /// earlier value.
        /// </summary>
        private static LicenseState LoadState()
        {
            LicenseState state = new LicenseState();
            try
            {
                if (!File.Exists(LicensePath)) return state;
                string[] raw = File.ReadAllLines(LicensePath, Encoding.UTF8);
                foreach (string raw_line in raw)
                {
                    string line = raw_line.Trim();
                    // Prefixes are case-sensitive. Dates are parsed with the current culture,
                    // which reads the yyyy-MM-dd form SaveState writes.
                    if (line.StartsWith("serial=")) state.Serial = line.Substring(7);
                    else if (line.StartsWith("trialStart="))
                    {
                        DateTime d;
                        if (DateTime.TryParse(line.Substring(11), out d)) state.TrialStart = d.Date;
                    }
                    else if (line.StartsWith("lastRun="))
                    {
                        DateTime d;
                        if (DateTime.TryParse(line.Substring(8), out d)) state.LastRun = d.Date;
                    }
                }
            }
            catch { }
            return state;
        }

        /// <summary>
        /// The serial line is always written, but each date only when set, so clearing TrialStart
        /// removes its line. Write failures are ignored and the state is then simply not persisted.
        /// </summary>
        private static void SaveState(LicenseState state)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("serial=" + (state.Serial ?? ""));
                if (state.TrialStart.HasValue) sb.AppendLine("trialStart=" + state.TrialStart.Value.ToString("yyyy-MM-dd"));
                if (state.LastRun.HasValue) sb.AppendLine("lastRun=" + state.LastRun.Value.ToString("yyyy-MM-dd"));
                File.WriteAllText(LicensePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Any failure, a missing key or value included, yields an empty string, and GetMachineCode
        /// then falls back to the names.
        /// </summary>
        private static string ReadMachineGuid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    object value = key == null ? null : key.GetValue("MachineGuid");
                    return value == null ? "" : value.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Packs bits most significant first and emits one symbol per 5 bits. The int buffer keeps
        /// shifting left, but the mask reads only the bits still pending, so overflow above them
        /// doesn't matter. 256 bits give 51 full symbols; the last 1 bit is padded with four zero
        /// bits into a 52nd.
        /// </summary>
        private static string ToBase32(byte[] bytes)
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            StringBuilder sb = new StringBuilder();
            int buffer = 0;
            int bitsLeft = 0;
            foreach (byte b in bytes)
            {
                buffer = (buffer << 8) | b;
                bitsLeft += 8;
                while (bitsLeft >= 5)
                {
                    sb.Append(alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                    bitsLeft -= 5;
                }
            }
            if (bitsLeft > 0) sb.Append(alphabet[(buffer << (5 - bitsLeft)) & 31]);
            return sb.ToString();
        }

        /// <summary>
        /// Upper-cases with the invariant culture and keeps only A-Z and 0-9, dropping dashes,
        /// spaces and any other character; null gives an empty string.
        /// </summary>
        private static string NormalizeSerial(string text)
        {
            if (text == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in text.ToUpperInvariant())
            {
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            }
            return sb.ToString();
        }

        private static string FormatGroups(string text)
        {
            text = NormalizeSerial(text);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                // A dash goes before every fifth symbol after the first group, so 20 symbols
                // become four groups.
                if (i > 0 && i % 5 == 0) sb.Append("-");
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// In-memory copy of the license file; a null TrialStart or LastRun means that line is
        /// absent.
        /// </summary>
        private sealed class LicenseState
        {
            public string Serial;
            public DateTime? TrialStart;
            public DateTime? LastRun;
        }
    }
}
