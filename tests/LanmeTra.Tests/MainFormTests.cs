using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LanmeTra.Tests
{
    /// <summary>
    /// Drives MainForm's own private members by reflection, on a form that is built but never
    /// shown. The tests of this class run one after another and share the isolated data folder;
    /// they share the MIDI log with PlaybackTests.
    /// </summary>
    [Collection("MIDI log")]
    public class MainFormTests
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// GetMethod by name alone throws AmbiguousMatchException when the method is overloaded, so
        /// each name called here must be unique.
        /// </summary>
        private static object Call(object target, string name, params object[] args)
        {
            return typeof(MainForm).GetMethod(name, Any).Invoke(target, args);
        }

        private static T Get<T>(object target, string name)
        {
            return (T)typeof(MainForm).GetField(name, Any).GetValue(target);
        }

        private static void Set(object target, string name, object value)
        {
            typeof(MainForm).GetField(name, Any).SetValue(target, value);
        }

        private static MainForm NewMainForm()
        {
            // TestData.Root is read before the form is built.
            Assert.NotNull(TestData.Root);
            return new MainForm();
        }

        [Fact]
        public void PlaylistComesBackWithNamesSelectionAndPerSongSettings()
        {
            string first = MidiReaderTests.KarFile(), second = MidiReaderTests.KarFile();
            using (MainForm form = NewMainForm())
            {
                ListBox playlist = Get<ListBox>(form, "_playlist");
                Call(form, "RemoveAllPlaylistItems");
                Set(form, "_currentPlaylistName", "Prova playlist");
                Type itemType = typeof(MainForm).GetNestedType("PlaylistItem", BindingFlags.NonPublic);
                // The arguments are path, name and whether the name is custom. The second item has
                // no name.
                playlist.Items.Add(Activator.CreateInstance(itemType, first, "Nome mio", true));
                playlist.Items.Add(Activator.CreateInstance(itemType, second, null, false));
                playlist.SelectedIndex = 1;
                object settings = Call(form, "GetSettings", first);
                settings.GetType().GetField("Transpose").SetValue(settings, 3);
                // The chord track order 3, 2 must be kept through save and load.
                settings.GetType().GetField("ChordTracks").SetValue(settings, new List<int> { 3, 2 });
                settings.GetType().GetField("VocalTrack").SetValue(settings, 2);
                Call(form, "SaveCurrentPlaylist");
                playlist.Items.Clear();
                // Both the list and the per-song settings are emptied, so everything checked below
                // comes from the saved playlist.
                Get<IDictionary>(form, "_songSettings").Clear();

                Call(form, "LoadCurrentPlaylist");

                Assert.Equal(2, playlist.Items.Count);
                Assert.Equal(1, playlist.SelectedIndex);
                Assert.Equal("Nome mio", itemType.GetProperty("Name").GetValue(playlist.Items[0]));
                Assert.False((bool)itemType.GetField("HasCustomName").GetValue(playlist.Items[1]));
                Assert.Equal(new List<int> { 3, 2 }, Call(form, "GetSavedChordTracksForPath", first));
                Assert.Null(Call(form, "GetSavedChordTracksForPath", second));
                Call(form, "ApplyStoredSongSettings", first);
                Assert.Equal(3, Get<int>(form, "_transposeSemitones"));
                Assert.Equal(2, Get<int>(form, "_vocalTrackOverride"));
                Call(form, "ApplyStoredSongSettings", second);
                // The second song has no stored settings, so the transpose goes back to 0 instead
                // of keeping 3.
                Assert.Equal(0, Get<int>(form, "_transposeSemitones"));
            }
        }

        [Fact]
        public void VanBascoPathsAreFoundByTheirStart()
        {
            using (MainForm form = NewMainForm())
            {
                string line = "1 C:\\Basi\\Uno.kar 2 D:/Altre/Due.mid";
                // The start is the drive letter at index 2, found by searching back from the
                // extension.
                Assert.Equal(2, Call(form, "FindPathStart", line, line.IndexOf(".kar")));
                Assert.Equal(line.IndexOf("D:/"), Call(form, "FindPathStart", line, line.IndexOf(".mid")));
                // A UNC path starts at its first backslash, index 3. Text with no drive or UNC
                // start gives -1.
                Assert.Equal(3, Call(form, "FindPathStart", "xx \\\\server\\basi\\a.kar", 20));
                Assert.Equal(-1, Call(form, "FindPathStart", "nessun percorso.kar", 15));

                string song = MidiReaderTests.KarFile();
                string vpl = TestData.NewPath("serata.vpl");
                File.WriteAllText(vpl, "[vanBasco]\r\n" + song + "\r\n" + Path.Combine(Path.GetDirectoryName(song), "manca.kar") + "\r\n");
                // The header line and the missing manca.kar are left out.
                Assert.Equal(new List<string> { song }, Call(form, "ReadVanBascoPlaylistPaths", vpl));
            }
        }

        [Fact]
        public void GlobalStateSurvivesARestart()
        {
            using (MainForm form = NewMainForm())
            {
                Set(form, "_transposeSemitones", 5);
                Set(form, "_lyricsFontScaleStep", -1);
                Set(form, "_autoPlayEnabled", true);
                Set(form, "_vocalCutEnabled", true);
                Set(form, "_currentPlaylistName", "Serata");
                Get<LyricsForm>(form, "_lyrics").SetMode(4);
                Get<LyricsForm>(form, "_lyrics").SetSungColor("Magenta");
                Call(form, "SaveGlobalState");
            }
            using (MainForm again = NewMainForm())
            {
                Assert.Equal(-1, Get<int>(again, "_lyricsFontScaleStep"));
                Assert.True(Get<bool>(again, "_autoPlayEnabled"));
                Assert.True(Get<bool>(again, "_vocalCutEnabled"));
                Assert.Equal("Serata", Get<string>(again, "_currentPlaylistName"));
                Assert.Equal(4, Get<LyricsForm>(again, "_lyrics").Mode);
                Assert.Equal("Magenta", Get<LyricsForm>(again, "_lyrics").SungColorName);
                // Vocal cut is switched off and saved again, so later tests on the shared folder
                // start without it.
                Set(again, "_vocalCutEnabled", false);
                Call(again, "SaveGlobalState");
            }
        }

        [Fact]
        public void MuteSoloAndVocalCutMakeTheSilencedTracks()
        {
            using (MainForm form = NewMainForm())
            {
                Set(form, "_song", new MidiKaraokeReader().Read(MidiReaderTests.KarFile()));
                Get<HashSet<int>>(form, "_midiInfoMutedTracks").Add(1);
                Call(form, "ApplyMidiInfoSoloTracks", new HashSet<int> { 2, 3 });
                Set(form, "_vocalCutEnabled", true);
                Set(form, "_vocalTrackOverride", 3);

                Call(form, "ApplyMidiPlaybackControls");

                ControlledMidiPlayer player = Get<ControlledMidiPlayer>(form, "_player");
                Func<int[]> silenced = () => ((HashSet<int>)typeof(ControlledMidiPlayer).GetField("_silencedTracks", Any).GetValue(player)).OrderBy(t => t).ToArray();
                // Tracks 0, 1 and 4 are outside the solo set {2,3}. Track 3 is the vocal track,
                // cut.
                Assert.Equal(new[] { 0, 1, 3, 4 }, silenced());

                // The chord window lists tracks 2 and 3; its Audio choice leaves the drums (4) alone.
                Call(form, "ApplyMidiInfoSoloTracks", new HashSet<int>());
                Call(form, "ApplyAudibleTracks", new List<int> { 3 });
                // Track 1 stays muted, track 2 is a chord track left out of the audible list, and
                // track 3 is cut as the vocal track.
                Assert.Equal(new[] { 1, 2, 3 }, silenced());
                Set(form, "_vocalCutEnabled", false);
                Call(form, "ApplyAudibleTracks", new List<int>());
                // An empty audible list silences both chord tracks 2 and 3, so the set stays the
                // same with vocal cut off.
                Assert.Equal(new[] { 1, 2, 3 }, silenced());
            }
        }

        [Fact]
        public void FolderSearchListsSongsByNameAndWithTestoByTheirSungWords()
        {
            string folder = Path.GetDirectoryName(MidiReaderTests.KarFile());
            // Text meta events (type 0x01) give this file the sung words "Luna rossa". Sole.mid
            // has notes only.
            File.Move(new MidiBuilder().Track().Meta(0, 0x01, "@KMIDI KARAOKE FILE").Meta(480, 0x01, "\\Lu").Meta(720, 0x01, "na ").Meta(960, 0x01, "rossa").Save("a.kar"), Path.Combine(folder, "Luna rossa.kar"));
            File.Move(new MidiBuilder().Track().Note(0, 480, 0, 60).Save("b.mid"), Path.Combine(folder, "Sole.mid"));
            using (MainForm form = NewMainForm())
            {
                Set(form, "_currentFolder", folder);
                Set(form, "_folderSearchInsideText", false);
                TextBox search = Get<TextBox>(form, "_folderSearch");
                Func<object[]> listed = () => Get<ListBox>(form, "_folderFiles").Items.Cast<object>().Select(i => i.GetType().GetProperty("Name").GetValue(i)).ToArray();

                // Name matching ignores case.
                search.Text = "LUNA";
                Assert.Equal(new object[] { "Luna rossa.kar" }, listed());
                search.Text = "mondo";
                Assert.Empty(listed());
                Call(form, "ToggleFolderTextSearch");
                // In text mode, the list shows files whose sung words match, marked with "
                // [testo]".
                Assert.Equal(new object[] { "prova.kar  [testo]" }, listed());
            }
        }

        [Fact]
        public void TheLiveWindowPlaysTheSongChosenInItsList()
        {
            string log = TestData.NewPath("live.log");
            // This variable sends MIDI output to the log file that is checked below.
            Environment.SetEnvironmentVariable("WINMM_STANDIN_MIDI_LOG", log);
            string first = MidiReaderTests.KarFile();
            // The second song plays keys 72 and 74 on channel 2.
            string second = new MidiBuilder().Track().Tempo(0, 500000).Track().Note(0, 200, 2, 72).Note(240, 200, 2, 74).Save("live.mid");
            try
            {
                using (MainForm form = NewMainForm())
                {
                    ListBox playlist = Get<ListBox>(form, "_playlist");
                    Type itemType = typeof(MainForm).GetNestedType("PlaylistItem", BindingFlags.NonPublic);
                    playlist.Items.Clear();
                    playlist.Items.Add(Activator.CreateInstance(itemType, first, null));
                    playlist.Items.Add(Activator.CreateInstance(itemType, second, null));
                    Call(form, "ShowLiveWindow");
                    LiveForm live = Get<LiveForm>(form, "_liveWindow");

                    live.SelectedIndex = 1;
                    ((EventHandler)typeof(LiveForm).GetField("PlayClicked", Any).GetValue(live))(live, EventArgs.Empty);
                    // One second is long enough for both notes, at ticks 0 and 240, to be sent.
                    System.Threading.Thread.Sleep(1000);
                    Call(form, "StopSong");
                    live.Hide();
                }
                string[] noteOns = PlaybackTests.NoteOns(PlaybackTests.ReadLog(log)).Select(m => m.Status.ToString("X2") + " " + m.Data1.ToString("X2")).ToArray();
                // 0x92 is a note-on on channel 2, and 0x48 and 0x4A are keys 72 and 74. Nothing
                // from the first song may appear.
                Assert.Equal(new[] { "92 48", "92 4A" }, noteOns);
            }
            finally
            {
                // Clears the variable so later tests do not write to this log.
                Environment.SetEnvironmentVariable("WINMM_STANDIN_MIDI_LOG", null);
            }
        }
    }
}
