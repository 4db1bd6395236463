using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LanmeTra.Tests
{
    /// <summary>
    /// Builds a fixed test song: three chords on channel 0 and one drum note on channel 9 that
    /// lasts through all of them. The chord and piano tests below take 1920 ticks as 2000 ms.
    /// </summary>
    public class CompanionWindowTests
    {
        internal static MidiSong ChordSong()
        {
            // The chords are C-E-G from tick 0, A-C-E from 1920, and G-B-D-F from 3840 to 4800.
            string path = new MidiBuilder()
                .Track()
                .Note(0, 1920, 0, 48).Note(0, 1920, 0, 64).Note(0, 1920, 0, 67)
                .Note(1920, 1920, 0, 45).Note(1920, 1920, 0, 60).Note(1920, 1920, 0, 64)
                .Note(3840, 960, 0, 43).Note(3840, 960, 0, 59).Note(3840, 960, 0, 62).Note(3840, 960, 0, 65)
                .Note(0, 4800, 9, 38)
                .Save("accordi.mid");
            return new MidiKaraokeReader().Read(path);
        }

        [Fact]
        public void ChordNamesFollowTransposeNamingAndPosition()
        {
            using (ChordForm chords = new ChordForm())
            {
                // Transposing by 2 turns Am into Bm and G7 into A7. At 2500 ms the position is
                // inside the second chord, so the third chord is shown as the next one.
                chords.SetSong(ChordSong());
                chords.SetTranspose(2);
                chords.UpdatePosition(2500);
                string main, next;
                chords.GetCompactChordLines(out main, out next);
                Assert.Equal("Bm", main);
                Assert.Equal("A7", next);

                // The name mode changes the chord names but keeps the transpose. At 4100 ms the
                // last chord is playing, so there is no next chord.
                chords.NameMode = 1;
                chords.UpdatePosition(4100);
                chords.GetCompactChordLines(out main, out next);
                Assert.Equal("La7", main);
                Assert.Equal("", next);

                chords.SetTranspose(0);
                chords.UpdatePosition(0);
                chords.GetCompactChordLines(out main, out next);
                Assert.Equal("Do", main);
                // At the start, both following chords are listed, separated by two spaces.
                Assert.Equal("Lam  Sol7", next);
                // Each part of a slash chord is named separately, and G# is shown as Lab.
                Assert.Equal("Do#/Lab", chords.DisplayName(new ChordEvent { Name = "C#/G#" }));
            }
        }

        [Fact]
        public void PianoLightsTheSoundingKeysWithoutDrums()
        {
            using (PianoForm piano = new PianoForm())
            {
                piano.SetSong(ChordSong());
                // The drum key 38 on channel 9 is sounding at 1000 and 2000 ms but is never
                // listed. At 2000 ms the first chord's keys are already released.
                Assert.Equal(new[] { 48, 64, 67 }, Enumerable.Range(0, 128).Where(k => piano.SoundingKeys(1000)[k]));
                Assert.Equal(new[] { 45, 60, 64 }, Enumerable.Range(0, 128).Where(k => piano.SoundingKeys(2000)[k]));
                // At 5100 ms every note has ended, including the drum note.
                Assert.DoesNotContain(true, piano.SoundingKeys(5100));
            }
        }

        [Fact]
        public void EditorCopyCarriesRenamedTracksAndDropsDeletedEvents()
        {
            string path = MidiReaderTests.KarFile();
            MidiSong song = new MidiKaraokeReader().Read(path);
            using (MidiInfoEditorForm editor = new MidiInfoEditorForm())
            {
                editor.SetSong(song, path);
                DataGridView tracks = (DataGridView)editor.Controls.Find("Tracce", true).Single();
                DataGridView events = (DataGridView)editor.Controls.Find("Eventi", true).Single();
                // Rows and columns are found by their control names. Rows 2 and 4 are read back
                // below as TrackInfoEvents 2 and 4.
                tracks.Rows[2].Cells["Nome"].Value = "Pianoforte";
                tracks.Rows[4].Cells["Nome"].Value = "Batteria";
                events.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Testo"].Value == "@TCanzone").Cells["Elimina"].Value = true;
                string copy = TestData.NewPath("copia.kar");

                editor.SaveCopyTo(copy);

                MidiSong back = new MidiKaraokeReader().Read(copy);
                Assert.Equal("Pianoforte", back.TrackInfoEvents[2].TrackName);
                Assert.Equal("Batteria", back.TrackInfoEvents[4].TrackName);
                Assert.DoesNotContain(back.InfoEvents, e => e.Text == "@TCanzone");
                // The lyric lines must come through the copy unchanged.
                Assert.Equal(song.Lines.Select(l => l.Text), back.Lines.Select(l => l.Text));
                // Saving the copy over the file it was read from must throw.
                Assert.Throws<System.InvalidOperationException>(() => editor.SaveCopyTo(path));
            }
        }

        [Fact]
        public void OutputRaisesTheChosenMixAndVocalTrackAndResetsForANewSong()
        {
            string path = MidiReaderTests.KarFile();
            MidiSong song = new MidiKaraokeReader().Read(path);
            using (OutputMonitorForm output = new OutputMonitorForm())
            {
                List<MidiTrackMixerState> mixes = new List<MidiTrackMixerState>();
                List<int> vocals = new List<int>();
                output.MixerChanged += mixes.Add;
                output.VocalTrackChanged += vocals.Add;

                // Loading a song raises MixerChanged once at once. With 3 as the third argument,
                // the vocal list shows "04 Basso".
                output.SetSong(song, path, 3);
                Assert.Single(mixes);
                ((CheckBox)output.Controls.Find("Muto2", true).Single()).Checked = true;
                ((TrackBar)output.Controls.Find("Volume4", true).Single()).Value = 60;
                ComboBox vocal = (ComboBox)output.Controls.Find("TracciaCanto", true).Single();
                Assert.Equal("04 Basso", vocal.SelectedItem.ToString());
                // Choosing index 1 raises VocalTrackChanged with track 2.
                vocal.SelectedIndex = 1;

                Assert.Equal(new[] { 2 }, mixes.Last().MutedTracks);
                Assert.Equal(60, mixes.Last().TrackVolumes[4]);
                Assert.Equal(new[] { 2 }, vocals);

                // Loading the same path again keeps the mix: the mute box stays checked and no new
                // event is counted. A different path with -1 resets the mix and raises one more
                // event with no muted tracks.
                output.SetSong(song, path, 3);
                Assert.Equal(3, mixes.Count);
                Assert.True(((CheckBox)output.Controls.Find("Muto2", true).Single()).Checked);
                output.SetSong(song, MidiReaderTests.KarFile(), -1);
                Assert.Equal(4, mixes.Count);
                Assert.Empty(mixes.Last().MutedTracks);
            }
        }

        [Fact]
        public void StaffPutsEachNoteOnItsOwnLineOrSpace()
        {
            // The last two arguments are 100 and 10. In treble, note 64 lands on y 140 and note 77
            // on y 100. In bass, note 43 lands on 140 and note 57 on 100.
            MethodInfo noteToY = typeof(StaffForm).GetNestedType("StaffView", BindingFlags.NonPublic).GetMethod("NoteToY", BindingFlags.NonPublic | BindingFlags.Static);
            Func<int, bool, int> y = (note, bass) => (int)noteToY.Invoke(null, new object[] { note, 100, 10, bass });
            // Each step to the next line or space moves 5 pixels, half of 10. For example, 64 goes
            // to 65 and y goes from 140 to 135.
            Assert.Equal(new[] { 140, 135, 130, 100 }, new[] { y(64, false), y(65, false), y(67, false), y(77, false) });
            Assert.Equal(new[] { 140, 110, 100 }, new[] { y(43, true), y(53, true), y(57, true) });
        }

        [Fact]
        public void HelpDialogShowsItsWholeCloseButton()
        {
            using (HelpForm help = new HelpForm())
            {
                Button close = help.Controls.OfType<Button>().Single(b => b.Text == "Chiudi");
                // The close button must fit entirely inside the client area.
                Assert.True(close.Bottom <= help.ClientSize.Height);
            }
        }
    }
}
