using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LanmeTra.Tests
{
    public class LyricsFormTests
    {
        internal static MidiSong TwoLineSong()
        {
            // The first line's last syllable starts at 2300 and the line ends at 4000. The second
            // line runs from 4000 to 8000.
            LyricLine first = new LyricLine { TimeMs = 1000, EndMs = 4000, Text = "Ciao a tutti" };
            first.Syllables.AddRange(new[] { Syl(1000, "Ciao "), Syl(1500, "a "), Syl(2000, "tut"), Syl(2300, "ti") });
            LyricLine second = new LyricLine { TimeMs = 4000, EndMs = 8000, Text = "Seconda" };
            second.Syllables.AddRange(new[] { Syl(4000, "Se"), Syl(4400, "con"), Syl(4800, "da") });
            MidiSong song = new MidiSong { Title = "Prova", Division = 480 };
            song.Lines.AddRange(new[] { first, second });
            return song;
        }

        private static LyricSyllable Syl(int ms, string text) { return new LyricSyllable { TimeMs = ms, Text = text }; }

        [Fact]
        public void LinesAndSyllablesCountAsSungOnceTheirTimeIsReached()
        {
            using (LyricsForm lyrics = new LyricsForm())
            {
                MidiSong song = TwoLineSong();
                lyrics.SetSong(song);
                LyricLine first = song.Lines[0], second = song.Lines[1];

                // Before the first line starts, both lines are shown.
                Assert.Equal(new[] { first, second }, lyrics.RowsAt(500));
                // A syllable counts as sung from its own start time onward.
                Assert.Equal(0, LyricsForm.SungSyllables(first, 999));
                Assert.Equal(1, LyricsForm.SungSyllables(first, 1000));
                Assert.Equal(2, LyricsForm.SungSyllables(first, 1750));
                // Syllable 1 runs from 1500 until the next one at 2000, so 1750 gives
                // (1750-1500)/500 = 0.5.
                Assert.Equal(0.5f, LyricsForm.WipeFraction(first, 1, 1750), 3);
                // The last syllable runs until the line's EndMs of 4000.
                Assert.Equal(1f, LyricsForm.WipeFraction(first, 3, 4000), 3);
                Assert.Equal(new[] { second }, lyrics.RowsAt(4100));
                // After the last line ends at 8000, nothing is shown.
                Assert.Empty(lyrics.RowsAt(9900));

                lyrics.SetMode(4);
                // Changing the mode does not change which rows are shown.
                Assert.Equal(new[] { second }, lyrics.RowsAt(4100));
                Assert.Equal(4, lyrics.Mode);

                // A null song clears the rows.
                lyrics.SetSong(null);
                Assert.Empty(lyrics.RowsAt(1500));
            }
        }

        [Fact]
        public void InfoLinesFollowTheIntroOutroSwitch()
        {
            using (LyricsForm lyrics = new LyricsForm())
            {
                MidiSong song = TwoLineSong();
                LyricLine intro = new LyricLine { TimeMs = 0, EndMs = 1000, Text = "(Musica di Prova)", IsInfo = true };
                intro.Syllables.Add(Syl(0, "(Musica di Prova)"));
                song.Lines.Insert(0, intro);
                lyrics.SetSong(song);

                // Info lines stay hidden until the intro/outro switch is on.
                Assert.DoesNotContain(intro, lyrics.RowsAt(0));
                lyrics.SetIntroOutroEnabled(true);
                Assert.Contains(intro, lyrics.RowsAt(0));
            }
        }

        [Fact]
        public void PrayerPagesClampAndASongLeavesPrayerMode()
        {
            using (LyricsForm lyrics = new LyricsForm())
            {
                // Pages are split on "---" lines, giving 3 pages.
                lyrics.SetPrayerDocument(new PrayerDocument { Body = "uno\n---\ndue\n---\ntre" });
                Assert.True(lyrics.IsPrayerMode);
                Assert.Equal(3, lyrics.PrayerPageCount);
                Assert.True(lyrics.HasMorePrayerPages);
                // MovePrayerPage returns whether the page changed. Moves past either end stop at
                // the first or last page.
                Assert.False(lyrics.MovePrayerPage(-1));
                Assert.True(lyrics.MovePrayerPage(5));
                Assert.False(lyrics.HasMorePrayerPages);
                Assert.False(lyrics.MovePrayerPage(1));
                Assert.True(lyrics.MovePrayerPage(-9999));
                Assert.True(lyrics.HasMorePrayerPages);

                // Loading a song leaves prayer mode and drops the pages.
                lyrics.SetSong(TwoLineSong());
                Assert.False(lyrics.IsPrayerMode);
                Assert.Equal(0, lyrics.PrayerPageCount);
                Assert.False(lyrics.MovePrayerPage(1));
            }
        }

        [Fact]
        public void ModeAndColourValuesRoundTrip()
        {
            using (LyricsForm lyrics = new LyricsForm())
            {
                Assert.Equal(2, lyrics.Mode);
                Assert.Equal("Red", lyrics.SungColorName);
                // The mode value is stored as given, with no range check.
                lyrics.SetMode(99);
                lyrics.SetSungColor("LightGreen");
                Assert.Equal(99, lyrics.Mode);
                Assert.Equal("LightGreen", lyrics.SungColorName);
            }
        }
    }
}
