using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace LanmeTra.Tests
{
    public class LicenseTests
    {
        private static readonly string DataFolder = Path.Combine(TestData.Root, AppInfo.ProductName);

        [Fact]
        public void MachineCodeHasFourGroupsAndAWrongSerialIsRefused()
        {
            string code = LicenseManager.GetMachineCode();
            // Four groups of five, separated by dashes. The alphabet has no I, O, 0 or 1.
            Assert.Matches("^[A-HJ-NP-Z2-9]{5}(-[A-HJ-NP-Z2-9]{5}){3}$", code);
            Assert.Equal(code, LicenseManager.GetMachineCode());
            Assert.False(LicenseManager.ValidateSerial("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", code));
            // A null serial is refused and does not throw.
            Assert.False(LicenseManager.ValidateSerial(null, code));
            Assert.False(LicenseManager.IsActivatedOnThisComputer());
        }

        [Fact]
        public void TrialDaysLeftEndAtThirtyAndWhenTheDateGoesBack()
        {
            // Start 10 days ago with the last run yesterday leaves 20, so the trial lasts 30 days.
            Assert.Equal(20, TrialDaysRemaining(DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-1)));
            Assert.Equal(0, TrialDaysRemaining(DateTime.Today.AddDays(-30), null));
            // A last run dated tomorrow means the clock went back, so no days are left even though
            // only 2 have passed.
            Assert.Equal(0, TrialDaysRemaining(DateTime.Today.AddDays(-2), DateTime.Today.AddDays(1)));
        }

        [Fact]
        public void AStartedTrialLetsTheProgramStartAndRecordsTheRun()
        {
            Directory.CreateDirectory(DataFolder);
            string path = Path.Combine(DataFolder, "MelraFen2026.license");
            string start = DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd");
            // This trial file has an empty serial and a trial started 5 days ago. A successful
            // start rewrites lastRun to today.
            File.WriteAllText(path, "serial=\r\ntrialStart=" + start + "\r\nlastRun=" + start + "\r\n");

            Assert.True(LicenseManager.EnsureLicensed());
            Assert.Contains("lastRun=" + DateTime.Today.ToString("yyyy-MM-dd"), File.ReadAllText(path));
        }

        [Fact]
        public void ConversionCounterIsPerFormatClampedAndSharedByVideoAndMp4()
        {
            // "VIDEO" and ".mp4" share the MP4 counter: 5 + 3 = 8. The WAV counter ignores case
            // and the dot: 18 + 5 = 23, clamped to 20.
            TrialConversionLimiter.RegisterConverted("VIDEO", 5);
            TrialConversionLimiter.RegisterConverted(".mp4", 3);
            TrialConversionLimiter.RegisterConverted(".WAV", 18);
            TrialConversionLimiter.RegisterConverted("WAV", 5);

            Assert.Equal(8, ConversionCount("MP4"));
            Assert.Equal(20, ConversionCount("WAV"));
            Assert.Equal(0, ConversionCount("MP3"));
            // MP3 has no conversions yet, so a limit of 20 allows it.
            Assert.True(TrialConversionLimiter.CanConvert(null, ".mp3", 20));
        }

        private static int TrialDaysRemaining(DateTime start, DateTime? lastRun)
        {
            // Builds the private state object with only TrialStart and LastRun set.
            Type stateType = typeof(LicenseManager).GetNestedType("LicenseState", BindingFlags.NonPublic);
            object state = Activator.CreateInstance(stateType);
            stateType.GetField("TrialStart").SetValue(state, (DateTime?)start);
            stateType.GetField("LastRun").SetValue(state, lastRun);
            MethodInfo method = typeof(LicenseManager).GetMethod("GetTrialDaysRemaining", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)method.Invoke(null, new[] { state });
        }

        private static int ConversionCount(string format)
        {
            MethodInfo method = typeof(TrialConversionLimiter).GetMethod("ReadCount", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)method.Invoke(null, new object[] { format });
        }
    }
}
