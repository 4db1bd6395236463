using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace LanmeTra.Tests
{
    public class CalendarAndPrayerTests
    {
        [Fact]
        public void LiturgicalDaysFollowEasterAndItsCycle()
        {
            // Easter 2024 falls in cycle B and Easter 2025 in cycle C.
            Assert.Equal("Domenica di Pasqua - Anno B", LiturgicalCalendar.GetTodayDescription(new DateTime(2024, 3, 31, 10, 0, 0)));
            Assert.Equal("Domenica di Pasqua - Anno C", LiturgicalCalendar.GetTodayDescription(new DateTime(2025, 4, 20, 10, 0, 0)));
            Assert.Equal("Natale del Signore", LiturgicalCalendar.GetTodayDescription(new DateTime(2026, 12, 25, 9, 0, 0)));
            // The Sunday cycle turns at the first Sunday of Advent, so this date already gives A.
            Assert.Equal("A", LiturgicalCalendar.GetSundayCycleForDate(new DateTime(2025, 11, 30)));
            // After Pentecost the weeks count back from XXXIV, and a Sunday opens its week.
            Assert.Equal("IX Domenica del Tempo Ordinario - Anno B", LiturgicalCalendar.GetTodayDescription(new DateTime(2024, 6, 2, 10, 0, 0)));
            Assert.Equal("Lunedì della X settimana del Tempo Ordinario - Anno dispari", LiturgicalCalendar.GetTodayDescription(new DateTime(2025, 6, 9, 10, 0, 0)));
            Assert.Equal("XXXIV Domenica del Tempo Ordinario - Anno C", LiturgicalCalendar.GetTodayDescription(new DateTime(2025, 11, 23, 10, 0, 0)));
        }

        [Fact]
        public void SaturdayEveningCountsAsSunday()
        {
            // Before 16:00 Saturday is still Saturday; 16:00 already counts as the Sunday.
            Assert.Equal(new DateTime(2024, 3, 30), LiturgicalCalendar.GetEffectiveDate(new DateTime(2024, 3, 30, 15, 59, 0)));
            Assert.Equal("Domenica di Pasqua - Anno B", LiturgicalCalendar.GetTodayDescription(new DateTime(2024, 3, 30, 16, 0, 0)));
        }

        [Fact]
        public void PrayerDocumentRoundTripsAndSplitsPages()
        {
            string path = TestData.NewPath("Ave" + PrayerDocument.Extension);
            PrayerDocument doc = new PrayerDocument { Title = "Ave Maria", Body = "Titolo: prima riga\r\nseconda\r\n---\r\nterza\r\n---\r\n", FontSize = 200, TextColorArgb = Color.Gold.ToArgb() };
            doc.Save(path);

            PrayerDocument back = PrayerDocument.Load(path);
            Assert.True(PrayerDocument.IsPrayerFile(path.ToUpperInvariant()));
            Assert.Equal("Ave Maria", back.Title);
            // A saved size of 200 comes back as 80, so the loaded font size is capped.
            Assert.Equal(80, back.FontSize);
            Assert.Equal(Color.Gold.ToArgb(), back.TextColorArgb);
            // "---" lines split pages. Lines within a page are joined with Environment.NewLine,
            // and the trailing separator adds no empty page.
            Assert.Equal(new[] { "Titolo: prima riga" + Environment.NewLine + "seconda", "terza" }, back.Pages);

            // A hand-written file with header lines, a blank line, then the text. The test expects
            // "giallo" to load as white text and "nero" as a black background.
            File.WriteAllLines(path, new[] { "ColoreTesto: giallo", "ColoreSfondo: nero", "", "testo" });
            back = PrayerDocument.Load(path);
            Assert.Equal(Color.White.ToArgb(), back.TextColorArgb);
            Assert.Equal(Color.Black.ToArgb(), back.BackgroundColorArgb);
        }

        [Fact]
        public void PsalmRefrainsOpenPagesAndATrailingRefrainIsDropped()
        {
            // Each "Rit." line opens a page, and the refrain at the very end is dropped, leaving
            // two pages.
            PrayerDocument doc = new PrayerDocument { Body = "Salmo 23\nRit. Il Signore e il mio pastore\nstrofa uno\nverso uno\nRit. Il Signore e il mio pastore\nstrofa due\nverso due\nRit. Il Signore e il mio pastore" };
            Assert.Equal(2, doc.Pages.Count);
            Assert.EndsWith("verso due", doc.Pages[1]);
            // An empty body still yields one page.
            Assert.Single(new PrayerDocument { Body = "" }.Pages);
        }
    }
}
