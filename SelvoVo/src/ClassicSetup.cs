using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

namespace SelvoVo
{
    static class ClassicSetup
    {
        static string DetectEditionName()
        {
            string exeName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            // Free is checked before Essential, so a name containing both yields Free; any other
            // name gives Completa.
            if (exeName.IndexOf("Free", StringComparison.OrdinalIgnoreCase) >= 0)
                return "MelraFen 2026 Free";
            if (exeName.IndexOf("Essential", StringComparison.OrdinalIgnoreCase) >= 0)
                return "MelraFen 2026 Essential";
            return "MelraFen 2026 Completa";
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string editionName = DetectEditionName();
            var progress = new ProgressForm(editionName);
            // The GUID suffix gives each run its own folder, so concurrent or leftover runs never
            // share files; the finally block deletes this whole tree.
            string workDir = Path.Combine(Path.GetTempPath(), "MelraFen2026_Setup_" + Guid.NewGuid().ToString("N"));
            string payloadPath = Path.Combine(workDir, "MelraFenPayload.zip");

            try
            {
                Directory.CreateDirectory(workDir);

                progress.SetStatus("Estrazione pacchetto...", 10);
                progress.Show();
                Application.DoEvents();

                ExtractPayload(payloadPath);

                progress.SetStatus("Estrazione file...", 30);
                Application.DoEvents();
                // ExtractToDirectory throws if an entry already exists, and the payload zip itself
                // sits in workDir, so the archive must not contain a root entry with that file
                // name.
                ZipFile.ExtractToDirectory(payloadPath, workDir);

                progress.SetStatus("Installazione in corso...", 50);
                Application.DoEvents();

                string installer = Path.Combine(workDir, "Install-LanmeTra.ps1");
                if (!File.Exists(installer))
                    throw new FileNotFoundException("Script di installazione non trovato.", installer);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                // The quotes keep a temp path with spaces as one argument, and Bypass lets the
                // script run whatever the machine's execution policy is.
                psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + installer + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    // Polling with DoEvents instead of WaitForExit keeps the form repainting; the
                    // bar stays at 60 until the script exits.
                    while (!p.HasExited)
                    {
                        progress.SetStatus("Installazione in corso...", 60);
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(200);
                    }
                    // Any nonzero exit code from the script counts as a failed install.
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException("Installazione non completata. Codice errore: " + p.ExitCode);
                }

                progress.SetStatus("Completato!", 100);
                Application.DoEvents();
                System.Threading.Thread.Sleep(300);
                progress.Close();
                MessageBox.Show("Installazione di " + editionName + " completata.\r\nTrovi " + editionName + " sul Desktop e nel menu Start.",
                    editionName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                progress.Close();
                MessageBox.Show("Installazione non completata.\r\n\r\n" + ex.Message,
                    editionName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleanup errors are swallowed so a locked file cannot replace the success or
                // failure message already shown.
                try { if (Directory.Exists(workDir)) Directory.Delete(workDir, true); } catch { }
            }
        }

        static void ExtractPayload(string payloadPath)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource exactly, or the stream is null.
            using (Stream s = asm.GetManifestResourceStream("MelraFenPayload.zip"))
            {
                if (s == null)
                    throw new InvalidOperationException("Pacchetto interno non trovato.");
                using (FileStream fs = File.Create(payloadPath))
                {
                    s.CopyTo(fs);
                }
            }
        }
    }

    internal sealed class ProgressForm : Form
    {
        private readonly ProgressBar _bar;
        private readonly Label _label;

        public ProgressForm(string editionName)
        {
            Text = "Installazione " + editionName;
            Size = new System.Drawing.Size(420, 160);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // With no control box, the user cannot close the window mid-install.
            ControlBox = false;
            BackColor = System.Drawing.Color.FromArgb(30, 34, 42);

            var title = new Label
            {
                Text = editionName,
                Font = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(0, 188, 221),
                Location = new System.Drawing.Point(20, 14),
                AutoSize = true
            };
            Controls.Add(title);

            _label = new Label
            {
                Text = "Preparazione installazione...",
                Font = new System.Drawing.Font("Segoe UI", 9),
                ForeColor = System.Drawing.Color.FromArgb(200, 208, 220),
                Location = new System.Drawing.Point(20, 52),
                Size = new System.Drawing.Size(380, 20)
            };
            Controls.Add(_label);

            _bar = new ProgressBar
            {
                Location = new System.Drawing.Point(20, 80),
                Size = new System.Drawing.Size(380, 24),
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };
            Controls.Add(_bar);
        }

        public void SetStatus(string text, int percent)
        {
            _label.Text = text;
            // Clamping keeps an out-of-range percent from making ProgressBar.Value throw.
            _bar.Value = Math.Max(0, Math.Min(100, percent));
        }
    }
}
