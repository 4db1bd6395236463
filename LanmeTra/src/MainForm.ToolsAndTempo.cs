/*
 * Tool and tempo actions for the main player window: saving a MIDI copy at a new tempo, toggling
 * the piano, staff, help and secondary-control windows, opening the sound-font and layout editors,
 * starting TapSync, showing the current BPM, and finishing seeks. Most methods read shared
 * playback state: the loaded _song, the _currentIsAudio/_currentIsVideo/_currentIsPrayer flags,
 * and the audio, video and MIDI players. Tempo work converts microseconds-per-quarter into BPM.
 * TempoTickToMs maps tempo-event ticks to milliseconds so GetTempoText can pick the tempo in force
 * at a playback time. Seeking ends in FinishSeek, which resumes playback only when _playing was
 * set before the call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LanmeTra
{
    partial class MainForm
    {
        /// <summary>
        /// Asks for a new BPM or a percentage, turns it into a tempo factor and writes a changed
        /// copy to a path the user picks. Cancelling the prompt, entering no text, or a factor of
        /// about 1 (within 0.0001) ends the method without writing anything.
        /// </summary>
        void ChangeTempoCopyFromMain()
        {
            string path = GetSelectedMidiPathForTools();

            if (string.IsNullOrWhiteSpace(path))
                return;

            // The current value pre-fills the prompt; GetCurrentInitialBpm falls back to 120, so
            // the prompt normally shows a number.
            int currentBpm = GetCurrentInitialBpm();
            string value = PromptText("Cambia BPM", "Nuovo BPM iniziale oppure percentuale (+10% / -5%):", currentBpm > 0 ? currentBpm.ToString() : "");

            if (string.IsNullOrWhiteSpace(value))
                return;

            double factor;
            string suffix;

            if (!TryParseTempoFactor(value, currentBpm, out factor, out suffix))
            {
                MessageBox.Show(this, "Inserisci un BPM valido oppure una percentuale tipo +10% o -5%.", "Cambia BPM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (Math.Abs(factor - 1.0) < 0.0001)
                return;

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Salva copia MIDI con BPM modificato";
                sfd.Filter = "MIDI (*.mid)|*.mid|Karaoke (*.kar)|*.kar";
                sfd.InitialDirectory = Path.GetDirectoryName(path);
                // The suggested name always ends in .mid, even when the .kar filter is picked. For
                // example, entering 150 for "Song.mid" suggests "Song BPM 150.mid", and "+10%"
                // suggests "Song BPM piu10perc.mid".
                sfd.FileName = Path.GetFileNameWithoutExtension(path) + " BPM " + suffix + ".mid";

                if (sfd.ShowDialog(this) != DialogResult.OK)
                    return;

                MidiInfoWriter.ChangeTempoCopy(path, sfd.FileName, factor);
                MessageBox.Show(this, "Copia MIDI con BPM modificato salvata.", "Cambia BPM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Builds a new MidiTrackMixerState from the form's mute, solo and volume collections by
        /// adding their items one by one. Later changes to those collections therefore do not alter
        /// the returned state's sets.
        /// </summary>
        MidiTrackMixerState BuildCurrentMixerState()
        {
            MidiTrackMixerState state = new MidiTrackMixerState();

            foreach (int track in _midiInfoMutedTracks)
                state.MutedTracks.Add(track);

            foreach (int track in _midiInfoSoloTracks)
                state.SoloTracks.Add(track);

            // Volumes are assigned by key, so a track that is already present keeps the last value
            // seen.
            foreach (KeyValuePair<int, int> v in _midiInfoTrackVolumes)
                state.TrackVolumes[v.Key] = v.Value;

            return state;
        }

        /// <summary>
        /// Toggles the piano window. In lite mode it only shows the upgrade notice; otherwise a
        /// visible window is hidden, and a hidden one is shown for MIDI content.
        /// </summary>
        void ShowPiano()
        {
            if (AppInfo.LiteMode)
            {
                ShowLiteUpgradeMessage("piano virtuale");
                return;
            }

            if (_piano.Visible)
            {
                _piano.Hide();
                UpdatePlayerToggleStates();
                SaveState();
                return;
            }

            // An audio file with no parsed song has no notes to draw, so the piano is refused.
            if (_currentIsAudio && _song == null)
            {
                MessageBox.Show(this, "La tastiera piano e disponibile per i file MIDI.", "Piano", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_song != null)
                _piano.SetSong(_song);

            _piano.Show(this);

            // The position is pushed after Show so the newly shown keyboard starts at the current
            // playback time rather than at zero.
            if (_song != null)
                _piano.UpdatePosition(CurrentPlaybackPosition());

            UpdatePlayerToggleStates();
            SaveState();
        }

        /// <summary>
        /// Opens the sound-font dialog modally. A MIDI path is passed only when the selected
        /// playlist item ends in .mid or .kar (case-insensitive); otherwise it gets an empty
        /// string.
        /// </summary>
        void ShowSoundFont()
        {
            string midiPath = "";
            PlaylistItem selected = _playlist.SelectedItem as PlaylistItem;

            if (selected != null && (Path.GetExtension(selected.Path).Equals(".mid", StringComparison.OrdinalIgnoreCase) ||
                                     Path.GetExtension(selected.Path).Equals(".kar", StringComparison.OrdinalIgnoreCase)))
            {
                midiPath = selected.Path;
            }

            using (SoundFontForm form = new SoundFontForm(midiPath))
            {
                form.SoundFontPath = _soundFontPath;
                form.LiveEnabled = _soundFontLiveEnabled;
                form.ChordTracksProvider = GetSavedChordTracksForPath;
                // Settings are applied while the dialog is still open each time it raises
                // SettingsChanged, so device reloads and preloading happen live.
                form.SettingsChanged += delegate
                {
                    _soundFontPath = form.SoundFontPath;
                    _soundFontLiveEnabled = form.LiveEnabled;
                    _soundFontWarningShown = false;

                    LoadMidiDevicesIntoPlayer();

                    UpdatePlayerToggleStates();
                    QueueSoundFontPreloadAroundSelection();
                    SaveState();
                };

                form.ShowDialog(this);

                // The same apply steps run again after the dialog closes, so the final values are
                // stored and saved even if SettingsChanged never fired. Clearing
                // _soundFontWarningShown lets the warning appear again for the new settings.
                _soundFontPath = form.SoundFontPath;
                _soundFontLiveEnabled = form.LiveEnabled;
                _soundFontWarningShown = false;

                LoadMidiDevicesIntoPlayer();

                UpdatePlayerToggleStates();
                QueueSoundFontPreloadAroundSelection();
                SaveState();
            }
        }

        /// <summary>
        /// Reuses one help window and creates a new one only when none exists or the old one has
        /// been disposed, for example after it was closed.
        /// </summary>
        void ShowHelp()
        {
            if (_help == null || _help.IsDisposed)
                _help = new HelpForm();

            if (!_help.Visible)
                _help.Show(this);
            else
                _help.Activate();
        }

        /// <summary>
        /// Yes edits the player layout file and No edits the playlist layout file. After the modal
        /// editor closes, the player always reloads its layout, while the playlist layout is
        /// reapplied only if the designer playlist layout is currently active.
        /// </summary>
        void OpenLayoutEditor()
        {
            DialogResult result = MessageBox.Show(
                "Quale layout vuoi modificare?\r\n\r\nSÌ = Player\r\nNO = Playlist",
                "Editor Layout",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);

            if (result == DialogResult.Cancel)
                return;

            string fileName;

            if (result == DialogResult.Yes)
                fileName = "layout-player.dklayout";
            else
                fileName = "layout-playlist.dklayout";

            string layoutPath = FindDesignerLayoutPath(fileName);

            using (LayoutEditorForm editor = new LayoutEditorForm(layoutPath))
            {
                editor.ShowDialog(this);
            }

            _playerWindow.ReloadLayout();

            if (_designerPlaylistLayoutActive)
            {
                ApplyDesignerPlaylistLayoutIfPresent();
            }
        }

        /// <summary>
        /// Only one secondary-controls window exists at a time; calling this again brings the
        /// existing window to the front instead of creating another.
        /// </summary>
        void OpenSecondaryControls()
        {
            if (_secondaryControlsForm != null && !_secondaryControlsForm.IsDisposed)
            {
                _secondaryControlsForm.Activate();
                return;
            }

            Point anchor = _playerWindow.GetComandiButtonScreenLocation();
            // The window is anchored at the player window's bottom-left corner in screen
            // coordinates.
            anchor = new Point(_playerWindow.Left, _playerWindow.Top + _playerWindow.Height);
            _secondaryControlsForm = new SecondaryControlsForm(anchor);

            _secondaryControlsForm.ChordsClicked += (s, ev) => ShowChords();
            _secondaryControlsForm.CompactChordsClicked += (s, ev) => ShowCompactChordsOnly();
            _secondaryControlsForm.TitlePreviewClicked += (s, ev) => ToggleTitlePreview();
            _secondaryControlsForm.IntroOutroClicked += (s, ev) => ToggleIntroOutro();
            _secondaryControlsForm.LiturgicalInfoClicked += (s, ev) => ToggleLiturgicalInfo();
            _secondaryControlsForm.PsalmsClicked += (s, ev) => TogglePsalms();
            _secondaryControlsForm.TapSyncClicked += (s, ev) => ShowTapSync();
            _secondaryControlsForm.PianoClicked += (s, ev) => ShowPiano();
            _secondaryControlsForm.SoundFontClicked += (s, ev) => ShowSoundFont();
            _secondaryControlsForm.Lyrics2Clicked += (s, ev) => SetLyricsMode(2);
            _secondaryControlsForm.Lyrics4Clicked += (s, ev) => SetLyricsMode(4);
            _secondaryControlsForm.VocalCutClicked += (s, ev) => ToggleVocalCut();
            _secondaryControlsForm.GraphicKaraokeClicked += (s, ev) => ToggleGraphicKaraoke();
            _secondaryControlsForm.AutoPlayClicked += (s, ev) => ToggleAutoPlay();
            _secondaryControlsForm.ColorRedClicked += (s, ev) => SetLyricsColor("Red");
            _secondaryControlsForm.ColorYellowClicked += (s, ev) => SetLyricsColor("Yellow");
            _secondaryControlsForm.ColorGreenClicked += (s, ev) => SetLyricsColor("LightGreen");
            _secondaryControlsForm.ColorMagentaClicked += (s, ev) => SetLyricsColor("Magenta");
            // Each button event is wired to the matching main-form action, so the secondary window
            // holds no playback logic of its own.
            _secondaryControlsForm.FontSizeStepChanged += (step) => ChangeLyricsFontSize(step);
            _secondaryControlsForm.LayoutScaleChanged += (pct) => SetLayoutScalePercent(pct);

            _secondaryControlsForm.Show(this);
            UpdatePlayerToggleStates();
        }

        /// <summary>
        /// Keeps only the scales 60, 80 and 100. Values are first clamped to 60–100, then anything
        /// else becomes 100: 40 becomes 60, 70 becomes 100, and 120 becomes 100. If the scale does
        /// not change, nothing is redone.
        /// </summary>
        void SetLayoutScalePercent(int percent)
        {
            percent = Math.Max(60, Math.Min(100, percent));
            if (percent != 60 && percent != 80 && percent != 100) percent = 100;
            if (_layoutScalePercent == percent) return;
            _layoutScalePercent = percent;
            _playerWindow.SetLayoutScale(_layoutScalePercent);
            // Clearing the saved-layout flag makes ApplyDefaultWindowLayout recompute window sizes
            // for the new scale instead of keeping stored positions.
            _hasSavedWindowLayout = false;
            ApplyDefaultWindowLayout();
            BalanceSplitterDistanceSoon();
            SaveState();
        }

        /// <summary>
        /// Toggles the staff window under the same rules as the piano, except that lite mode is not
        /// checked here.
        /// </summary>
        void ShowStaff()
        {
            if (_staff.Visible)
            {
                _staff.Hide();
                UpdatePlayerToggleStates();
                SaveState();
                return;
            }

            if (_currentIsAudio && _song == null)
            {
                MessageBox.Show(this, "Il pentagramma e disponibile per i file MIDI.", "Pentagramma", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_song != null)
                _staff.SetSong(_song);

            _staff.Show(this);

            if (_song != null)
                _staff.UpdatePosition(CurrentPlaybackPosition());

            UpdatePlayerToggleStates();
            SaveState();
        }

        /// <summary>
        /// Starts the selected item from the beginning and opens TapSync on the loaded song,
        /// beginning a new sync pass.
        /// </summary>
        void StartTapSyncPlayback()
        {
            if (AppInfo.LiteMode)
            {
                ShowLiteUpgradeMessage("TapSync");
                return;
            }

            // The flag is raised just before StartSelected, so that one start sees it.
            _bypassSoundFontOnce = true;
            StartSelected();

            if (_song != null)
            {
                _tapSync.SetSong(_song, _song.Path);

                if (!_tapSync.Visible)
                    _tapSync.Show(this);

                _tapSync.BeginNewSyncPass();
                // Focusing is posted through BeginInvoke so it runs after the window has finished
                // showing and activating, leaving the tapping control with keyboard focus.
                _tapSync.BeginInvoke(new Action(delegate { _tapSync.FocusForTapping(); }));
            }
        }

        /// <summary>
        /// Starts or resumes playback at startMs for TapSync. The selected item is loaded only when
        /// no song is present; the second null check stops here if loading produced no song.
        /// </summary>
        void StartTapSyncFromPosition(int startMs)
        {
            if (AppInfo.LiteMode)
            {
                ShowLiteUpgradeMessage("TapSync");
                return;
            }

            if (_song == null)
            {
                _bypassSoundFontOnce = true;
                StartSelected();
            }

            if (_song == null)
                return;

            if (!_tapSync.Visible)
                _tapSync.Show(this);

            // _playing must be true before FinishSeek, because FinishSeek only resumes audio and
            // video when it is set. Negative start times are clamped to 0.
            _playing = true;

            FinishSeek(Math.Max(0, startMs));

            if (_currentIsVideo && _video.IsOpened)
                _video.PlayVideo();
            else if (_currentIsAudio && _audio.IsOpened)
                _audio.Play();
            else if (_player.IsOpened)
                _player.Play();

            _timer.Start();

            _tapSync.BeginInvoke(new Action(delegate { _tapSync.FocusForTapping(); }));
        }

        /// <summary>
        /// Gives the audio position when an audio file is open, otherwise the MIDI player position,
        /// otherwise 0. CurrentPlaybackPosition below uses the same order.
        /// </summary>
        int GetTapSyncPosition()
        {
            if (_currentIsAudio && _audio.IsOpened)
                return _audio.Position();

            if (_player.IsOpened)
                return _player.Position();

            return 0;
        }

        int CurrentPlaybackPosition()
        {
            if (_currentIsAudio && _audio.IsOpened)
                return _audio.Position();

            if (_player.IsOpened)
                return _player.Position();

            return 0;
        }

        /// <summary>
        /// Estimates song length as the later of the last note end and the last lyric line time or
        /// end, plus 1200 ms, and never less than 1000. For example, notes ending at 95000 and a
        /// line ending at 96000 give 97200; a null song gives 1000.
        /// </summary>
        static int GetSongMusicalLengthMs(MidiSong song)
        {
            if (song == null)
                return 1000;

            int value = 0;

            if (song.ChordSourceNotes != null && song.ChordSourceNotes.Count > 0)
                value = Math.Max(value, song.ChordSourceNotes.Max(n => n.EndMs));

            if (song.Lines != null && song.Lines.Count > 0)
                value = Math.Max(value, song.Lines.Max(l => l == null ? 0 : Math.Max(l.TimeMs, l.EndMs)));

            return Math.Max(1000, value + 1200);
        }

        void UpdateTempoDisplay(int ms)
        {
            string text = GetTempoText(_song, ms);
            _playerWindow.SetTempoText(text);
            _liveWindow.SetTempoText(text);
        }

        /// <summary>
        /// Picks the last valid tempo event whose time is at or before ms and formats it as BPM.
        /// For example, 500000 µs per quarter gives 60000000 / 500000 = 120, shown as "BPM 120".
        /// </summary>
        static string GetTempoText(MidiSong song, int ms)
        {
            if (song == null || song.ChordTempoEvents == null || song.ChordTempoEvents.Count == 0)
                return "BPM --";

            MidiTempo current = null;
            // Events are walked in tick order, so the first event past ms ends the search; events
            // with a non-positive tempo are skipped.
            foreach (MidiTempo t in song.ChordTempoEvents.OrderBy(t => t.Tick))
            {
                if (t == null || t.MicrosecondsPerQuarter <= 0)
                    continue;

                int tempoMs = TempoTickToMs(t.Tick, song.ChordTempoEvents, song.Division);

                if (tempoMs <= ms)
                    current = t;
                else
                    break;
            }

            // When ms is before every valid event, the first valid event in list order is shown
            // instead of "--".
            if (current == null)
                current = song.ChordTempoEvents.FirstOrDefault(t => t != null && t.MicrosecondsPerQuarter > 0);

            if (current == null)
                return "BPM --";

            int bpm = (int)Math.Round(60000000.0 / Math.Max(1, current.MicrosecondsPerQuarter));
            return "BPM " + bpm;
        }

        /// <summary>
        /// Returns the BPM of the lowest-tick event with a positive tempo, or 120 when there is no
        /// song, no tempo list, or no valid event.
        /// </summary>
        int GetCurrentInitialBpm()
        {
            if (_song == null || _song.ChordTempoEvents == null)
                return 120;

            MidiTempo t = _song.ChordTempoEvents.OrderBy(x => x.Tick).FirstOrDefault(x => x.MicrosecondsPerQuarter > 0);

            return t == null ? 120 : (int)Math.Round(60000000.0 / Math.Max(1, t.MicrosecondsPerQuarter));
        }

        /// <summary>
        /// Parses either a percentage or an absolute BPM into a factor applied to the current
        /// tempo, plus a file-name suffix. Commas count as decimal points, so "12,5%" works. "+10%"
        /// gives factor 1.1 with suffix "piu10perc", and "-5%" gives 0.95 with "meno5perc".
        /// </summary>
        static bool TryParseTempoFactor(string text, int currentBpm, out double factor, out string suffix)
        {
            factor = 1.0;
            suffix = "120";

            text = (text ?? "").Trim().Replace(",", ".");

            if (text.EndsWith("%"))
            {
                double p;

                if (!double.TryParse(text.Substring(0, text.Length - 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p))
                    return false;

                factor = 1.0 + (p / 100.0);

                // The factor range 0.25 to 4 limits percentages to between -75% and +300%.
                if (factor < 0.25 || factor > 4.0)
                    return false;

                suffix = text.Replace("+", "piu").Replace("-", "meno").Replace("%", "perc");

                return true;
            }

            double bpm;

            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out bpm))
                return false;

            // Absolute values must be 20–320 BPM. For example, 150 with a current 120 gives factor
            // 1.25 and suffix "150".
            if (bpm < 20 || bpm > 320 || currentBpm <= 0)
                return false;

            factor = bpm / currentBpm;

            suffix = Math.Round(bpm).ToString(System.Globalization.CultureInfo.InvariantCulture);

            return true;
        }

        /// <summary>
        /// Shows a small modal text prompt and returns the edited text on OK, or null on Cancel or
        /// close. Enter and Escape are mapped to the OK and Cancel buttons.
        /// </summary>
        static string PromptText(string title, string labelText, string value)
        {
            using (Form f = new Form())
            using (Label l = new Label())
            using (TextBox txt = new TextBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ClientSize = new Size(380, 118);

                l.Text = labelText;
                l.SetBounds(12, 12, 356, 24);

                txt.Text = value ?? "";
                txt.SetBounds(12, 40, 356, 24);

                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(200, 78, 78, 28);

                cancel.Text = "Annulla";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(286, 78, 82, 28);

                f.Controls.Add(l);
                f.Controls.Add(txt);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);

                f.AcceptButton = ok;
                f.CancelButton = cancel;

                return f.ShowDialog() == DialogResult.OK ? txt.Text : null;
            }
        }

        /// <summary>
        /// Converts a tick to milliseconds by adding up each segment between tempo changes at the
        /// tempo in force in that segment, starting from 500000 µs per quarter. Example with
        /// division 480, events at tick 0 (500000) and tick 960 (250000), and tick 1440:
        /// 960·500000/480 = 1000000 µs, plus 480·250000/480 = 250000 µs, which gives 1250 ms.
        /// </summary>
        static int TempoTickToMs(int tick, List<MidiTempo> tempos, int division)
        {
            if (tempos == null || tempos.Count == 0)
                return 0;

            List<MidiTempo> sorted = tempos.Where(t => t != null).OrderBy(t => t.Tick).ToList();

            int tempoUs = 500000;
            int lastTick = 0;
            long value = 0;

            foreach (MidiTempo t in sorted)
            {
                if (t.Tick > tick)
                    break;

                // The product is computed as a long before dividing, so large tick spans at slow
                // tempos do not overflow an int. Math.Max keeps a division of 0 from dividing by
                // zero.
                value += (long)(t.Tick - lastTick) * tempoUs / Math.Max(1, division);

                lastTick = t.Tick;

                if (t.MicrosecondsPerQuarter > 0)
                    tempoUs = t.MicrosecondsPerQuarter;
            }

            value += (long)(tick - lastTick) * tempoUs / Math.Max(1, division);

            return (int)(value / 1000L);
        }

        /// <summary>
        /// Restarting the timer debounces repeated seeks, so realignment runs once, a settle delay
        /// after the last seek of an audio song.
        /// </summary>
        void ScheduleAudioSeekRealignment()
        {
            if (!_currentIsAudio || !_audio.IsOpened || _song == null)
                return;

            _audioSeekSettleTimer.Stop();
            _audioSeekSettleTimer.Start();
        }

        /// <summary>
        /// Once the audio seek has settled, reads the real audio position and realigns the lyrics
        /// and secondary windows. The seek bar is moved only if the user is not dragging it.
        /// </summary>
        void AudioSeekSettleTimerTick(object sender, EventArgs e)
        {
            _audioSeekSettleTimer.Stop();

            if (!_currentIsAudio || !_audio.IsOpened || _song == null)
                return;

            int ms = _audio.Position();

            if (!_seeking)
                SetSeekValue(ms);

            _lyrics.UpdatePosition(ms);
            UpdateSecondaryWindowsPosition(ms);
        }

        /// <summary>
        /// Notice shown when a feature is unavailable in lite mode; feature names the blocked
        /// function.
        /// </summary>
        void ShowLiteUpgradeMessage(string feature)
        {
            MessageBox.Show(
                this,
                "La funzione " + feature + " e disponibile in MelraFen 2026 e MelraFen 2026 Essential.\r\n\r\n" +
                "Per informazioni contatta:\r\n" +
                "Tel. 000 0000000\r\n" +
                "Email: info@vendor.example",
                "MelraFen 2026 Free",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Moves the seek bar and the active media to target. Branch order matters: prayer audio,
        /// then video, then audio with a song, then MIDI. Only the song branches update the lyrics
        /// and secondary windows.
        /// </summary>
        void FinishSeek(int target)
        {
            SetSeekValue(target);

            if (_currentIsPrayer && _audio.IsOpened)
            {
                _audio.Seek(target);

                if (_playing)
                    _audio.Play();
            }
            else if (_currentIsVideo && _video.IsOpened)
            {
                _video.SeekVideo(target);

                if (_playing)
                    _video.PlayVideo();
            }
            else if (_song != null && _currentIsAudio && _audio.IsOpened)
            {
                _audio.Seek(target);

                // Audio resumes only when _playing is set; the MIDI branch never calls Play here.
                if (_playing)
                    _audio.Play();

                _lyrics.UpdatePosition(target);
                UpdateSecondaryWindowsPosition(target);
                ScheduleAudioSeekRealignment();
            }
            else if (_song != null && _player.IsOpened)
            {
                _player.Seek(target);
                _lyrics.UpdatePosition(target);
                UpdateSecondaryWindowsPosition(target);
            }

            // _seeking is cleared in every case, so a drag that reaches no branch still ends the
            // seek state.
            _seeking = false;
        }
    }
}
