/*
 * Connects the player, live, MIDI tools, output, chords, info and tap-sync windows to one shared
 * set of handlers on the main form, so the same button behaves alike wherever it is pressed. Most
 * handlers flip a flag, push the new state to the lyrics window and the control windows through
 * UpdatePlayerToggleStates, and end with SaveState so the choice persists. Auto volume scores each
 * MIDI by duration-weighted velocity, takes the playlist median as a target, and scales MIDI
 * velocity or audio volume toward it. Renaming a MIDI or KAR song writes a retitled copy and swaps
 * it into the playlist; other files only get a custom display name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Subscribes every window event once. Calling this again would attach each handler a
        /// second time, so each click would then run its action twice.
        /// </summary>
        private void WirePlayerWindow()
        {
            _playerWindow.PlayClicked += delegate { StartSelected(); };
            _playerWindow.PauseClicked += delegate { TogglePause(); };
            // StepPrayerPage runs first: when it returns true the key is treated as used to turn a
            // prayer page. Otherwise only Space does anything, toggling pause, and other keys are
            // ignored.
            _playerWindow.TextStepClicked += key =>
            {
                if (StepPrayerPage()) return;
                if (key == Keys.Space) TogglePause();
            };
            _playerWindow.StopClicked += delegate { StopSong(); };
            _playerWindow.RestartClicked += delegate { RestartSong(); };
            _playerWindow.Back10Clicked += delegate { JumpBy(-10000); };
            _playerWindow.Forward10Clicked += delegate { JumpBy(10000); };
            _playerWindow.FadeNextClicked += delegate { StartFadeNext(); };
            _playerWindow.AutoVolumeClicked += delegate { ToggleAutoVolume(); };
            _playerWindow.VocalCutClicked += delegate { ToggleVocalCut(); };
            _playerWindow.ChordsClicked += delegate { ShowChords(); };
            _playerWindow.CompactChordsClicked += delegate { ShowCompactChordsOnly(); };
            _playerWindow.TitlePreviewClicked += delegate { ToggleTitlePreview(); };
            _playerWindow.IntroOutroClicked += delegate { ToggleIntroOutro(); };
            _playerWindow.LiturgicalInfoClicked += delegate { ToggleLiturgicalInfo(); };
            _playerWindow.PsalmsClicked += delegate { TogglePsalms(); };
            _playerWindow.MidiInfoClicked += delegate { ShowMidiInfo(); };
            _playerWindow.PlaylistClicked += delegate { ShowPlaylistWindow(); };
            _playerWindow.KaraokeClicked += delegate { ShowKaraokeWindow(); };
            _playerWindow.TapSyncClicked += delegate { ShowTapSync(); };
            _tapSync.SongNameClicked += delegate { RenameSelectedSong(); };
            _playerWindow.LiveClicked += delegate { ShowLiveWindow(); };
            _playerWindow.PianoClicked += delegate { ShowPiano(); };
            _playerWindow.SoundFontClicked += delegate { ShowSoundFont(); };
            _playerWindow.MidiClicked += delegate { ShowMidiTools(); };
            _playerWindow.LayoutScaleChanged += SetLayoutScalePercent;
            _playerWindow.HelpClicked += delegate { ShowHelp(); };
            _playerWindow.LayoutEditorClicked += delegate { OpenLayoutEditor(); };
            _playerWindow.SecondaryControlsClicked += delegate { OpenSecondaryControls(); };
            _playerWindow.StaffClicked += delegate { ShowStaff(); };
            _chords.AudibleTracksChanged += ApplyAudibleTracks;
            _chords.ChordTracksChanged += SaveChordTracksForCurrentSong;
            _midiInfo.SoloTracksChanged += ApplyMidiInfoSoloTracks;
            _midiInfo.MixerChanged += ApplyMidiInfoMixerState;
            _output.MixerChanged += ApplyMidiInfoMixerState;
            _output.VocalTrackChanged += SaveVocalTrackForCurrentSong;
            _output.EditTracksClicked += delegate { ShowMidiEditor(); };
            _output.SaveCopyClicked += delegate { SaveMidiCurrentSettingsCopyFromMain(); };
            _output.VisibleChanged += delegate { UpdatePlayerToggleStates(); };
            _midiTools.MidiDeviceChanged += ChangeMidiDevice;
            _midiTools.EditorTracksClicked += delegate { ShowMidiEditor(); };
            _midiTools.ServicesClicked += delegate { ShowTapSyncServicesFromMidiTools(); };
            _midiTools.BpmClicked += delegate { ChangeTempoCopyFromMain(); };
            _midiTools.TransposeFileClicked += delegate { TransposeMidiCopyFromMain(); };
            _midiTools.TransposeDownClicked += delegate { ChangeTranspose(-1); };
            _midiTools.TransposeResetClicked += delegate { SetTranspose(0); };
            _midiTools.TransposeUpClicked += delegate { ChangeTranspose(1); };
            _midiTools.SaveClicked += delegate { SaveMidiCurrentSettingsCopyFromMain(); };
            _midiTools.TrimSilenceClicked += delegate { TrimSilenceCopyFromMain(); };
            _midiTools.Format1Clicked += delegate { RunMidiUtilityFromMain(true, false); };
            _midiTools.RemoveProgramChangeClicked += delegate { RunMidiUtilityFromMain(false, true); };
            _playerWindow.Lyrics2Clicked += delegate { SetLyricsMode(2); };
            _playerWindow.Lyrics4Clicked += delegate { SetLyricsMode(4); };
            _playerWindow.LyricsAllClicked += delegate { SetLyricsMode(99); };
            _playerWindow.GraphicKaraokeClicked += delegate { ToggleGraphicKaraoke(); };
            _playerWindow.ColorRedClicked += delegate { SetLyricsColor("Red"); };
            _playerWindow.ColorYellowClicked += delegate { SetLyricsColor("Yellow"); };
            _playerWindow.ColorGreenClicked += delegate { SetLyricsColor("LightGreen"); };
            _playerWindow.ColorMagentaClicked += delegate { SetLyricsColor("Magenta"); };
            _playerWindow.MidiDeviceChanged += ChangeMidiDevice;
            _playerWindow.FontSizeStepChanged += ChangeLyricsFontSize;
            _playerWindow.TransposeDownClicked += delegate { ChangeTranspose(-1); };
            _playerWindow.TransposeResetClicked += delegate { SetTranspose(0); };
            _playerWindow.TransposeUpClicked += delegate { ChangeTranspose(1); };
            // SeekStarted only sets _seeking; the new position is applied when SeekFinished passes
            // the slider value to FinishSeek.
            _playerWindow.SeekStarted += delegate { _seeking = true; };
            _playerWindow.SeekFinished += delegate { FinishSeek(_playerWindow.SeekValue); };
            // Live-window actions match the player window's, but each one ends with
            // RefocusLivePlaylist so focus goes back to the live playlist after the button is
            // clicked.
            _liveWindow.PlayClicked += delegate { StartSelected(); RefocusLivePlaylist(); };
            _liveWindow.PauseClicked += delegate { TogglePause(); RefocusLivePlaylist(); };
            _liveWindow.StopClicked += delegate { StopSong(); RefocusLivePlaylist(); };
            _liveWindow.RestartClicked += delegate { RestartSong(); RefocusLivePlaylist(); };
            _liveWindow.Back10Clicked += delegate { JumpBy(-10000); RefocusLivePlaylist(); };
            _liveWindow.Forward10Clicked += delegate { JumpBy(10000); RefocusLivePlaylist(); };
            _liveWindow.FadeNextClicked += delegate { StartFadeNext(); RefocusLivePlaylist(); };
            _liveWindow.CompactChordsClicked += delegate { ShowCompactChordsOnly(); RefocusLivePlaylist(); };
            _liveWindow.ReturnClicked += delegate { ReturnFromLiveWindow(); };
            _liveWindow.SelectedIndexChanged += delegate
            {
                // The live index is copied to the main playlist only when it is within range, so
                // -1 (no selection) or a stale index past the end leaves the main selection
                // unchanged.
                if (_liveWindow.SelectedIndex >= 0 && _liveWindow.SelectedIndex < _playlist.Items.Count)
                {
                    _playlist.SelectedIndex = _liveWindow.SelectedIndex;
                }
            };
            _liveWindow.TextStepClicked += key =>
            {
                if (StepPrayerPage()) return;
                if (key == Keys.Space) TogglePause();
            };
            _liveWindow.MidiDeviceChanged += ChangeMidiDevice;
            _liveWindow.FontSizeStepChanged += ChangeLyricsFontSize;
            _liveWindow.TransposeDownClicked += delegate { ChangeTranspose(-1); };
            _liveWindow.TransposeResetClicked += delegate { SetTranspose(0); };
            _liveWindow.TransposeUpClicked += delegate { ChangeTranspose(1); };
            _liveWindow.SeekStarted += delegate { _seeking = true; };
            _liveWindow.SeekFinished += delegate { FinishSeek(_liveWindow.SeekValue); };
        }

        /// <summary>
        /// Keeps the lyrics window and the player window's mode display in sync. It shows the
        /// lyrics window if hidden, moves the main form off it, brings the lyrics to the front,
        /// then saves.
        /// </summary>
        private void SetLyricsMode(int mode)
        {
            _lyrics.SetMode(mode);
            _playerWindow.SetLyricsMode(mode);
            if (!_lyrics.Visible)
            {
                _lyrics.Show();
            }
            // Runs after Show, because AvoidPlaylistBehindLyrics does nothing while the lyrics
            // window is not visible.
            AvoidPlaylistBehindLyrics();
            _lyrics.Activate();
            SaveState();
        }

        private void ToggleGraphicKaraoke()
        {
            _graphicKaraokeEnabled = !_graphicKaraokeEnabled;
            _lyrics.SetGraphicKaraokeEnabled(_graphicKaraokeEnabled);
            UpdatePlayerToggleStates();
            SaveState();
        }

        /// <summary>
        /// Moves the main form when it overlaps the lyrics window, trying below first and then
        /// above, with an 8-pixel gap and its Left unchanged. Example: lyrics bottom 500, form
        /// height 300, working area bottom 1040: 508 + 300 = 808 fits, so the form moves to top
        /// 508.
        /// </summary>
        private void AvoidPlaylistBehindLyrics()
        {
            // Skipped when either window is minimized or maximized, because Bounds only fits a
            // normal window.
            if (!_lyrics.Visible || WindowState != FormWindowState.Normal || _lyrics.WindowState != FormWindowState.Normal)
            {
                return;
            }

            Rectangle overlap = Rectangle.Intersect(Bounds, _lyrics.Bounds);
            if (overlap.Width <= 0 || overlap.Height <= 0)
            {
                return;
            }

            Rectangle work = Screen.FromControl(this).WorkingArea;
            int gap = 8;
            int belowTop = _lyrics.Bottom + gap;
            if (belowTop + Height <= work.Bottom)
            {
                Bounds = KeepFormBoundsOnScreen(new Rectangle(Left, belowTop, Width, Height));
                return;
            }

            int aboveTop = _lyrics.Top - Height - gap;
            if (aboveTop >= work.Top)
            {
                Bounds = KeepFormBoundsOnScreen(new Rectangle(Left, aboveTop, Width, Height));
                return;
            }
            // When neither placement fits, the form stays where it is and is only brought to the
            // front over the lyrics.
            Activate();
        }

        private void SetLyricsColor(string colorName)
        {
            _lyrics.SetSungColor(colorName);
            SaveState();
        }

        private void ChangeLyricsFontSize(int step)
        {
            // Clamps the step to -2..2, so a step of 5 is stored as 2. The clamped value then goes
            // to the lyrics, player and live windows so all three show the same size.
            _lyricsFontScaleStep = Math.Max(-2, Math.Min(2, step));
            _lyrics.SetFontScaleStep(_lyricsFontScaleStep);
            _playerWindow.SetFontSizeStep(_lyricsFontScaleStep);
            _liveWindow.SetFontSizeStep(_lyricsFontScaleStep);
            SaveState();
        }

        /// <summary>
        /// Turning on recalculates the gain at once, but only for a loaded MIDI song; audio, prayer
        /// and video items keep their current level until they are loaded again. Turning off puts
        /// velocity gain back to 1.0 and the audio volume back to 100, and applies 100 to audio
        /// that is open now.
        /// </summary>
        private void ToggleAutoVolume()
        {
            _autoVolumeEnabled = !_autoVolumeEnabled;
            if (_autoVolumeEnabled && _song != null && !_currentIsAudio && !_currentIsPrayer && !_currentIsVideo)
            {
                ApplyAutoVolumeForSong(_song.Path, _song);
            }
            else if (!_autoVolumeEnabled)
            {
                _player.SetVelocityGain(1.0);
                _autoAudioVolume = 100;
                if (_currentIsAudio && _audio.IsOpened) _audio.SetVolume(100);
            }
            UpdatePlayerToggleStates();
            SaveState();
        }

        private void ToggleAutoPlay()
        {
            _autoPlayEnabled = !_autoPlayEnabled;
            UpdatePlayerToggleStates();
            SaveState();
        }

        /// <summary>
        /// Sets the MIDI velocity gain to the playlist target score divided by this song's score,
        /// and stores a matching audio percentage. If the feature is off, the input is missing, or
        /// either score is near zero (no notes, or no scorable playlist items), the gain is 1.0 and
        /// the volume 100.
        /// </summary>
        private void ApplyAutoVolumeForSong(string path, MidiSong song)
        {
            if (!_autoVolumeEnabled || song == null || string.IsNullOrWhiteSpace(path))
            {
                _player.SetVelocityGain(1.0);
                _autoAudioVolume = 100;
                return;
            }

            double songScore = GetVolumeScore(path, song);
            double targetScore = GetPlaylistTargetVolumeScore();
            if (songScore <= 0.001 || targetScore <= 0.001)
            {
                _player.SetVelocityGain(1.0);
                _autoAudioVolume = 100;
                return;
            }

            // The gain is clamped to 0.45..1.8. Example: target 0.30, song 0.50 gives 0.6, so the
            // audio volume is 60. Song 0.15 gives 2.0, clamped to 1.8; for audio that is capped at
            // 1.0, so the volume is 100. With the 0.45 floor, the stored volume is never below 45.
            double percentGain = Math.Max(0.45, Math.Min(1.8, targetScore / songScore));
            _player.SetVelocityGain(percentGain);
            _autoAudioVolume = Math.Max(35, Math.Min(100, (int)Math.Round(100.0 * Math.Min(1.0, percentGain))));
        }

        /// <summary>
        /// Audio files carry no notes, so the level is judged from a MIDI or KAR file with the same
        /// name beside the audio file. No partner file, a read failure, or a near-zero score leaves
        /// the volume at 100.
        /// </summary>
        private int GetAutoVolumeForAudioPath(string path)
        {
            if (!_autoVolumeEnabled || string.IsNullOrWhiteSpace(path)) return 100;
            string midiPath = FindRelatedMidiForAudio(path);
            if (string.IsNullOrWhiteSpace(midiPath)) return 100;
            try
            {
                MidiSong midi = _reader.Read(midiPath);
                double songScore = GetVolumeScore(midiPath, midi);
                double targetScore = GetPlaylistTargetVolumeScore();
                if (songScore <= 0.001 || targetScore <= 0.001) return 100;
                // Volume limiter only for MP3/OGG karaoke playlists: never boost
                // the audio above 100%, only reduce songs louder than the playlist.
                double percentGain = Math.Max(0.45, Math.Min(1.0, targetScore / songScore));
                return Math.Max(35, Math.Min(100, (int)Math.Round(100.0 * percentGain)));
            }
            catch
            {
                return 100;
            }
        }

        /// <summary>
        /// For dir\Song.mp3 it checks dir\Song.mid and then dir\Song.kar, and returns the first one
        /// that exists. It returns null when neither exists or when the path cannot be split.
        /// </summary>
        private static string FindRelatedMidiForAudio(string audioPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(audioPath);
                string stem = Path.GetFileNameWithoutExtension(audioPath);
                if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(stem)) return null;
                string mid = Path.Combine(dir, stem + ".mid");
                if (File.Exists(mid)) return mid;
                string kar = Path.Combine(dir, stem + ".kar");
                if (File.Exists(kar)) return kar;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Scores only MIDI-like playlist entries that exist on disk, skipping audio, prayer, text
        /// prayer and video files. Entries that fail to load are left out. Returns 0.0 when nothing
        /// could be scored, which callers treat as "no adjustment".
        /// </summary>
        private double GetPlaylistTargetVolumeScore()
        {
            List<double> scores = new List<double>();
            foreach (object item in _playlist.Items)
            {
                PlaylistItem pl = item as PlaylistItem;
                if (pl == null || !File.Exists(pl.Path) || IsAudioFile(pl.Path) || PrayerDocument.IsPrayerFile(pl.Path) || IsTextPrayerFile(pl.Path) || IsVideoFile(pl.Path)) continue;
                try
                {
                    scores.Add(GetVolumeScore(pl.Path, null));
                }
                catch
                {
                }
            }
            if (scores.Count == 0) return 0.0;
            // Median is less sensitive to one outlier than average.
            scores.Sort();
            // Takes the upper middle for an even count. Example: sorted [0.2, 0.3, 0.5, 0.9] gives
            // index 2, which is 0.5.
            return scores[scores.Count / 2];
        }

        /// <summary>
        /// Scores are cached by path. Once a path is stored, later calls return that value without
        /// reading the file, whether or not alreadyLoaded is passed. A null alreadyLoaded makes the
        /// reader load the file, and read errors pass to the caller.
        /// </summary>
        private double GetVolumeScore(string path, MidiSong alreadyLoaded)
        {
            double cached;
            if (_songVolumeScores.TryGetValue(path, out cached)) return cached;
            MidiSong song = alreadyLoaded ?? _reader.Read(path);
            cached = EstimateSongVolumeScore(song);
            _songVolumeScores[path] = cached;
            return cached;
        }

        /// <summary>
        /// The score is 0.0 when there are no notes. Otherwise it is the square root of velocity² ×
        /// length summed over the notes, divided by the song length.
        /// </summary>
        private static double EstimateSongVolumeScore(MidiSong song)
        {
            if (song == null || song.ChordSourceNotes == null || song.ChordSourceNotes.Count == 0) return 0.0;
            // Weighted RMS: MIDI velocity squared, weighted by note duration.
            int duration = Math.Max(1000, song.ChordSourceNotes.Max(n => n.EndMs));
            double weighted = 0.0;
            foreach (MidiNote n in song.ChordSourceNotes)
            {
                // Each note counts as at least 35 long and has velocity at least 1. Example: a
                // single velocity-64 note covering a 2000-long song gives v ≈ 0.504 and a score of
                // about 0.504. Overlapping notes add together, so the score can go above 1.
                int len = Math.Max(35, n.EndMs - n.StartMs);
                double v = Math.Max(1, n.Velocity) / 127.0;
                weighted += v * v * len;
            }
            return Math.Sqrt(weighted / duration);
        }

        /// <summary>
        /// Flips the flag, then reapplies the MIDI playback controls so the change is heard in the
        /// current song.
        /// </summary>
        private void ToggleVocalCut()
        {
            _vocalCutEnabled = !_vocalCutEnabled;
            ApplyVocalCutForSong(_song);
            UpdatePlayerToggleStates();
            SaveState();
        }

        private void ApplyVocalCutForSong(MidiSong song)
        {
            ApplyMidiPlaybackControls();
        }

        /// <summary>
        /// Returns -1 for a null or empty song. Otherwise it collects the tracks that have notes,
        /// so only a track that plays something can be chosen as the vocal track.
        /// </summary>
        private static int DetectVocalTrack(MidiSong song)
        {
            if (song == null || song.ChordSourceNotes == null || song.ChordSourceNotes.Count == 0) return -1;
            HashSet<int> tracksWithNotes = new HashSet<int>(song.ChordSourceNotes.Select(n => n.Track));
            return DetectVocalTrackByName(song, tracksWithNotes);
        }

        /// <summary>
        /// Joins the track name and instrument name in lower case and matches them by substring, so
        /// "Melody Lead" matches "melody". Returns the first matching track in TrackInfoEvents
        /// order, or -1 when nothing matches or there are no track info events.
        /// </summary>
        private static int DetectVocalTrackByName(MidiSong song, HashSet<int> tracksWithNotes)
        {
            string[] names = { "canto", "cantato", "melodia", "melody", "voice", "voce", "vocal", "karaoke" };
            if (song.TrackInfoEvents == null) return -1;
            foreach (MidiTrackInfoEvent info in song.TrackInfoEvents)
            {
                if (info == null || !tracksWithNotes.Contains(info.Track)) continue;
                string label = ((info.TrackName ?? "") + " " + (info.InstrumentName ?? "")).ToLowerInvariant();
                if (names.Any(n => label.Contains(n))) return info.Track;
            }
            return -1;
        }

        /// <summary>
        /// The title is shown only when the preview is turned on while stopped. Turning it off, or
        /// turning it on during playback, hides the pending title. The ready indicator is then
        /// recalculated because it is hidden whenever the title preview is on.
        /// </summary>
        private void ToggleTitlePreview()
        {
            _titlePreviewVisible = !_titlePreviewVisible;
            _lyrics.SetPendingTitleEnabled(_titlePreviewVisible);
            if (_titlePreviewVisible && !_playing)
            {
                // With no song loaded yet, the selected song's screen is prepared first so _song
                // exists. If it is still null afterward, no title is shown.
                if (_song == null) PrepareSelectedSongScreen();
                PlaylistItem selectedItem = _playlist.SelectedItem as PlaylistItem;
                if (_song != null) _lyrics.ShowPendingTitle(GetEffectiveTitle(selectedItem, _song.Title));
            }
            else
            {
                _lyrics.HidePendingTitle();
            }
            UpdatePlayerToggleStates();
            UpdateReadyIndicatorProjection();
            SaveState();
        }

        /// <summary>
        /// Asks for a new name for the selected playlist entry. A blank answer cancels the rename.
        /// For .mid and .kar files, cancelling or failing to save the copy also stops the rename,
        /// so the playlist stays unchanged.
        /// </summary>
        private void RenameSelectedSong()
        {
            PlaylistItem selectedItem = _playlist.SelectedItem as PlaylistItem;
            if (selectedItem == null)
            {
                MessageBox.Show(this, "Seleziona prima un brano nella playlist.", "Nome brano", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string input = AskText("Nome brano", "Nome Brano da inserire:", selectedItem.Name);
            if (string.IsNullOrWhiteSpace(input)) return;

            int selectedIndex = _playlist.SelectedIndex;
            string targetPath = selectedItem.Path;
            string extension = Path.GetExtension(selectedItem.Path).ToLowerInvariant();

            if (extension == ".mid" || extension == ".kar")
            {
                targetPath = SaveMidiCopyWithTitle(selectedItem.Path, input.Trim());
                if (string.IsNullOrEmpty(targetPath)) return;
                SongSettings oldSettings;
                // Per-song settings are copied to the new file's path, so the copy keeps the same
                // settings as the original.
                if (_songSettings.TryGetValue(selectedItem.Path, out oldSettings)) _songSettings[targetPath] = oldSettings;
            }

            PlaylistItem newItem = new PlaylistItem(targetPath, input.Trim(), true);
            // The flag is raised only while the playlist item is replaced and reselected, and the
            // finally block clears it even if that assignment throws.
            _loadingPlaylistItems = true;
            try
            {
                _playlist.Items[selectedIndex] = newItem;
                _playlist.SelectedIndex = selectedIndex;
            }
            finally
            {
                _loadingPlaylistItems = false;
            }

            _title.Text = newItem.Name;
            _playerWindow.SetTitle(newItem.Name);
            _liveWindow.SetTitle(newItem.Name);
            if (_titlePreviewVisible && !_playing) _lyrics.ShowPendingTitle(newItem.Name);
            if (_liveWindow.Visible) RefreshLiveWindow();
            // The custom name is stored under the new path: the saved copy for MIDI and KAR files,
            // or the unchanged path for other files.
            _customNames[targetPath] = input.Trim();
            SaveCustomNames();
            _playlist.Invalidate();
            SaveState();
        }

        /// <summary>
        /// Reads the source first so its text events can be searched. Returns the chosen file name
        /// on success. Returns null, after an error message where there is one, if reading fails,
        /// the dialog is cancelled, or writing fails.
        /// </summary>
        private string SaveMidiCopyWithTitle(string sourcePath, string title)
        {
            MidiSong song;
            try
            {
                song = _reader.Read(sourcePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Non riesco a leggere il MIDI.\r\n\r\n" + ex.Message, "Nome brano", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            string extension = Path.GetExtension(sourcePath);
            using (SaveFileDialog save = new SaveFileDialog())
            {
                save.Title = "Salva copia MIDI con il nuovo titolo";
                // The source's own extension is listed first, so the default file type matches the
                // original.
                save.Filter = string.Equals(extension, ".kar", StringComparison.OrdinalIgnoreCase)
                    ? "Karaoke (*.kar)|*.kar|MIDI (*.mid)|*.mid"
                    : "MIDI (*.mid)|*.mid|Karaoke (*.kar)|*.kar";
                save.InitialDirectory = Path.GetDirectoryName(sourcePath);
                // The suggested name is the original name plus " - " and the title made safe for a
                // file name. Example: Song.kar renamed Ave gives "Song - Ave.kar".
                save.FileName = Path.GetFileNameWithoutExtension(sourcePath) + " - " + SafeFileName(title) + extension;
                if (save.ShowDialog(this) != DialogResult.OK) return null;

                Dictionary<int, string> edits = new Dictionary<int, string>();
                List<MidiTextAddition> additions = new List<MidiTextAddition>();
                // Looks for MIDI meta type 0x03 (track name) text, preferring track 0 and then the
                // earliest tick. If one exists it is edited by Id; otherwise a new track-name
                // event is added on track 0.
                MidiInfoEvent trackName = song.InfoEvents == null ? null : song.InfoEvents.Where(e => e.Type == 0x03).OrderBy(e => e.Track == 0 ? 0 : 1).ThenBy(e => e.Tick).FirstOrDefault();
                if (trackName != null) edits[trackName.Id] = title;
                else additions.Add(new MidiTextAddition { Track = 0, Type = 0x03, Text = title });

                try
                {
                    MidiInfoWriter.SaveCopy(sourcePath, save.FileName, edits, additions, null);
                    MessageBox.Show(this, "Copia MIDI salvata con il nuovo titolo e inserita nella playlist.", "Nome brano", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return save.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Non riesco a salvare il nuovo titolo.\r\n\r\n" + ex.Message, "Nome brano", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// A custom name wins. Otherwise the file name without extension is used, and with no item
        /// it falls back to the given title or an empty string.
        /// </summary>
        private static string GetEffectiveTitle(PlaylistItem item, string fallback)
        {
            if (item != null && item.HasCustomName) return item.Name;
            return item == null ? (fallback ?? "") : Path.GetFileNameWithoutExtension(item.Path);
        }

        private void ToggleLiturgicalInfo()
        {
            // Does nothing unless AppInfo.IncludeLiturgy is set, so the flag cannot be turned on
            // where liturgy is left out.
            if (!AppInfo.IncludeLiturgy) return;
            _liturgicalInfoVisible = !_liturgicalInfoVisible;
            UpdateLiturgicalInfoProjection();
            UpdatePlayerToggleStates();
            SaveState();
        }

        private void ToggleIntroOutro()
        {
            _introOutroVisible = !_introOutroVisible;
            _lyrics.SetIntroOutroEnabled(_introOutroVisible);
            UpdatePlayerToggleStates();
            UpdateReadyIndicatorProjection();
            SaveState();
        }

        private void TogglePsalms()
        {
            if (!AppInfo.IncludeLiturgy) return;
            _psalmsEnabled = !_psalmsEnabled;
            // Only turning psalms on inserts today's psalm; turning them off here leaves the
            // playlist as it is.
            if (_psalmsEnabled) InsertTodayPsalmIntoPlaylist(true);
            UpdatePlayerToggleStates();
            SaveState();
        }

        /// <summary>
        /// Shows today's description, based on DateTime.Now, only when liturgy is included, the
        /// flag is on and nothing is playing. Every other case hides it.
        /// </summary>
        private void UpdateLiturgicalInfoProjection()
        {
            if (!AppInfo.IncludeLiturgy)
            {
                _lyrics.HideLiturgicalInfo();
                return;
            }

            if (!_liturgicalInfoVisible || _playing)
            {
                _lyrics.HideLiturgicalInfo();
                return;
            }

            _lyrics.ShowLiturgicalInfo(LiturgicalCalendar.GetTodayDescription(DateTime.Now));
        }

        private void UpdateReadyIndicatorProjection()
        {
            bool hasSelectedSong = (_playlist.SelectedItem as PlaylistItem) != null;
            // The indicator needs a selected playlist item and no playback. It is also hidden when
            // the title preview or the intro/outro is showing on the lyrics screen.
            bool show = hasSelectedSong && !_playing && !_titlePreviewVisible && !_introOutroVisible;
            _lyrics.ShowReadyIndicator(show);
        }

        /// <summary>
        /// Pushes the current flags to the player window, live window and secondary controls form.
        /// One player toggle lights when either the output window or the MIDI info window is
        /// visible, and Visible is this main form's own visibility.
        /// </summary>
        private void UpdatePlayerToggleStates()
        {
            _playerWindow.SetToggleStates(
                _chords.Visible,
                _compactChordsVisible,
                _titlePreviewVisible,
                _introOutroVisible,
                _liturgicalInfoVisible,
                _psalmsEnabled,
                _output.Visible || _midiInfo.Visible,
                Visible,
                _lyrics.Visible,
                _graphicKaraokeEnabled,
                _tapSync.Visible,
                _piano.Visible,
                _staff.Visible,
                _autoVolumeEnabled,
                _vocalCutEnabled,
                _soundFontLiveEnabled);
            if (_secondaryControlsForm != null && !_secondaryControlsForm.IsDisposed)
            {
                // The secondary form gets a different set of values than the player window: it
                // also receives the lyrics mode, sung color name and auto-play flag.
                _secondaryControlsForm.SetToggleStates(
                    _chords.Visible,
                    _compactChordsVisible,
                    _titlePreviewVisible,
                    _introOutroVisible,
                    _liturgicalInfoVisible,
                    _psalmsEnabled,
                    _graphicKaraokeEnabled,
                    _tapSync.Visible,
                    _piano.Visible,
                    _soundFontLiveEnabled,
                    _vocalCutEnabled,
                    _lyrics.Mode,
                    _lyrics.SungColorName,
                    _autoPlayEnabled);
            }
            _liveWindow.SetCompactChordsActive(_compactChordsVisible);
            if (_secondaryControlsForm != null)
            {
                _secondaryControlsForm.SetToggleStates(_chords.Visible, _compactChordsVisible, _titlePreviewVisible, _introOutroVisible, _liturgicalInfoVisible, _psalmsEnabled, _graphicKaraokeEnabled, _tapSync.Visible, _piano.Visible, _soundFontLiveEnabled, _vocalCutEnabled, _lyrics.Mode, _lyrics.SungColorName, _autoPlayEnabled);
            }
        }

        /// <summary>
        /// Checks the saved device id against the devices present now, and resets it to -1 if the
        /// device is gone. Any failure while listing devices also leaves it at -1.
        /// </summary>
        private void LoadMidiDevicesIntoPlayer()
        {
            try
            {
                List<MidiOutDevice> devices = ControlledMidiPlayer.GetOutputDevices();
                bool exists = false;
                foreach (MidiOutDevice device in devices)
                {
                    if (device.Id == _midiDeviceId) exists = true;
                }
                if (!exists) _midiDeviceId = -1;
                int selected = _midiDeviceId;
                // A copy of the id is passed by ref, so the display list builder can set which
                // entry is selected without changing _midiDeviceId. The same list and selection
                // then go to all three device pickers so they agree.
                IList<MidiOutDevice> displayDevices = BuildMidiDeviceDisplayList(devices, ref selected);
                _playerWindow.SetMidiDevices(displayDevices, selected);
                _liveWindow.SetMidiDevices(displayDevices, selected);
                _midiTools.SetMidiDevices(displayDevices, selected);
            }
            catch
            {
                _midiDeviceId = -1;
            }
        }
    }
}
