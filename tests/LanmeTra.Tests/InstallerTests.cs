using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace LanmeTra.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void PayloadScriptInstallsTheProgramForTheUser()
        {
            // Climbs five folders from the test output to the setup project's Debug build.
            string setup = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../SelvoVo/bin/Debug/net48/MelraFen2026FreeSetup.exe"));
            string work = Path.GetDirectoryName(TestData.NewPath("x"));
            using (Stream payload = Assembly.LoadFile(setup).GetManifestResourceStream("MelraFenPayload.zip"))
            using (ZipArchive zip = new ZipArchive(payload))
            {
                // The payload must not contain a copy of itself.
                Assert.DoesNotContain(zip.Entries, e => e.FullName == "MelraFenPayload.zip");
                // Entries with an empty Name are folders and have nothing to extract.
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    string target = Path.Combine(work, "pacchetto", entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target);
                }
            }
            string home = Path.Combine(work, "utente");
            // Uses pwsh installed as a dotnet tool under the user profile when it exists, and
            // otherwise the pwsh found on the path.
            string tools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "pwsh");
            ProcessStartInfo start = new ProcessStartInfo(File.Exists(tools) ? tools : "pwsh", "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(work, "pacchetto", "Install-LanmeTra.ps1") + "\"") { UseShellExecute = false, RedirectStandardError = true };
            // HOME and XDG_DATA_HOME point into the work folder, so the install stays there. The
            // expected folder below is under XDG_DATA_HOME.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "dati");
            start.EnvironmentVariables["HOME"] = home;
            using (Process pwsh = Process.Start(start))
            {
                // Standard error is read to the end before waiting for exit, so a full pipe cannot
                // block the script.
                string error = pwsh.StandardError.ReadToEnd();
                pwsh.WaitForExit();
                Assert.True(pwsh.ExitCode == 0, error);
            }
            string installed = Path.Combine(home, "dati", "Programs", "MelraFen 2026 Free");
            Assert.True(File.Exists(Path.Combine(installed, "LanmeTra.exe")));
            Assert.True(File.Exists(Path.Combine(installed, "docs", "Guida MelraFen 2026 Free.pdf")));
        }
    }
}
