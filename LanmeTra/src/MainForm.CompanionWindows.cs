/*
 * Ties the playlist form to its companion windows: which of them show in the taskbar, raising them
 * together, keyboard shortcuts, show and hide toggles, live mode, shutdown, and commands that save
 * edited copies of MIDI files. When any window in the group is activated, its Activated handler
 * records it and restarts a timer. The timer tick then raises every visible window in the group,
 * with the activated one last. Two shared flags steer most paths: _closingAll tells a real
 * shutdown apart from hiding, and _bringingWindowGroupToFront stops the raise from re-entering.
 * _liveModeActive swaps the playlist and player windows for the live window.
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
        void RegisterWindowGroupActivation()
        {
            // Only the player window gets a taskbar button, so the main form and the companions
            // listed here share that single entry.
            ShowInTaskbar = false;
            _playerWindow.ShowInTaskbar = true;
            _lyrics.ShowInTaskbar = false;
            _chords.ShowInTaskbar = false;
            _piano.ShowInTaskbar = false;
            _staff.ShowInTaskbar = false;
            _midiInfo.ShowInTaskbar = false;
            _midiTools.ShowInTaskbar = false;
            _tapSync.ShowInTaskbar = false;
            _video.ShowInTaskbar = false;
            _liveWindow.ShowInTaskbar = false;

            Form[] windows = GetMelraFenWindows();
            for (int i = 0; i < windows.Length; i++)
            {
                Form window = windows[i];
                if (window == null) continue;
                // Removing the handler before adding it keeps one subscription per window, even if
                // this method runs more than once.
                window.Activated -= MelraFenWindowActivated;
                window.Activated += MelraFenWindowActivated;
            }
        }

        Form[] GetMelraFenWindows()
        {
            // The array order is the order in which BringWindowGroupToFront raises windows. The
            // same array decides which active form Alt+F4 treats as part of the group. Callers
            // skip null entries.
            return new Form[] { this, _playerWindow, _lyrics, _liveWindow, _chords, _piano, _staff, _midiInfo, _output, _midiTools, _tapSync, _video };
        }

        void MelraFenWindowActivated(object sender, EventArgs e)
        {
            // Activations raised while the group is being brought forward, or during shutdown, are
            // ignored. Without this, each BringToFront could restart the timer.
            if (_closingAll || _bringingWindowGroupToFront) return;
            Form window = sender as Form;
            if (window == null || !window.Visible) return;
            // A full-screen lyrics window is left alone so that the group is not raised over it.
            if (window == _lyrics && _lyrics.IsFullScreen) return;
            _pendingGroupActiveWindow = window;
            // Stopping and starting the timer debounces the activations. A burst of them, such as
            // clicking through several windows, produces one group raise for the last window
            // recorded.
            _lyricsGroupBringTimer.Stop();
            _lyricsGroupBringTimer.Start();
        }

        void LyricsGroupBringTimerTick(object sender, EventArgs e)
        {
            // The timer works one-shot: it is stopped first and restarted only by the next
            // activation.
            _lyricsGroupBringTimer.Stop();
            if (_closingAll || _bringingWindowGroupToFront) return;
            Form active = _pendingGroupActiveWindow;
            _pendingGroupActiveWindow = null;
            // Conditions are checked again because the window may have been hidden, minimized or
            // switched to full screen during the delay.
            if (active == null || !active.Visible || active.WindowState == FormWindowState.Minimized) return;
            if (active == _lyrics && _lyrics.IsFullScreen) return;
            BringWindowGroupToFront(active);
        }

        void BringWindowGroupToFront(Form active)
        {
            // The flag guards re-entry. The finally block resets it even if BringToFront throws,
            // so later activations are not ignored for good.
            if (_bringingWindowGroupToFront) return;
            _bringingWindowGroupToFront = true;
            try
            {
                Form[] windows = GetMelraFenWindows();
                for (int i = 0; i < windows.Length; i++)
                {
                    Form window = windows[i];
                    if (window == null || window == active || !window.Visible) continue;
                    if (window.WindowState == FormWindowState.Minimized) continue;
                    window.BringToFront();
                }
                // Raising the activated window last leaves it on top of the rest of the group.
                active.BringToFront();
            }
            finally
            {
                _bringingWindowGroupToFront = false;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Return or Space is consumed here only when StepPrayerPage reports that it turned a
            // page. Otherwise the key falls through to the checks below and to the base class.
            if ((keyData == Keys.Return || keyData == Keys.Space) && StepPrayerPage())
            {
                return true;
            }
            // The number keys on either the main row or the keypad select lyrics mode 2 or 4. The
            // arrows jump back or forward by a fixed 10000, and plus or minus changes the
            // transpose by one step.
            if (keyData == Keys.D2 || keyData == Keys.NumPad2) { SetLyricsMode(2); return true; }
            if (keyData == Keys.D4 || keyData == Keys.NumPad4) { SetLyricsMode(4); return true; }
            if (keyData == Keys.Left) { JumpBy(-10000); return true; }
            if (keyData == Keys.Right) { JumpBy(10000); return true; }
            if (keyData == Keys.Add || keyData == Keys.Oemplus) { ChangeTranspose(1); return true; }
            if (keyData == Keys.Subtract || keyData == Keys.OemMinus) { ChangeTranspose(-1); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Application-wide filter for WM_KEYDOWN (0x0100), and for WM_SYSKEYDOWN (0x0104), in
        /// which Alt+F4 arrives. Returning true swallows the key before any window sees it.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            // Any message other than a key-down or system-key-down passes on unfiltered.
            if (m.Msg != 0x0100 && m.Msg != 0x0104) return false;

            // WParam carries the virtual key code, and Alt is read separately from ModifierKeys.
            Keys key = (Keys)m.WParam.ToInt32();
            if (key == Keys.F4 && (ModifierKeys & Keys.Alt) == Keys.Alt)
            {
                Form altF4Window = ActiveForm;
                // Alt+F4 on any window in the group shuts down the whole application. On a form
                // outside the group, such as a dialog, the key passes through and closes only that
                // form.
                if (altF4Window != null && GetMelraFenWindows().Contains(altF4Window))
                {
                    CloseAllFromAnyWindow();
                    return true;
                }
            }

            // Only Enter and Space without Alt go on; every other key passes through untouched.
            if (m.Msg != 0x0100 || (key != Keys.Return && key != Keys.Space)) return false;

            Form activeForm = ActiveForm;
            // The focused control comes from this form's ActiveControl when the main form is
            // active, and from the active form's ActiveControl otherwise.
            Control active = ReferenceEquals(activeForm, this) ? ActiveControl : (activeForm == null ? null : activeForm.ActiveControl);
            // Enter and Space typed into an editing control, or into anything nested inside one,
            // are left for that control.
            if (IsEditingControl(active)) return false;

            // A running tap-sync pass gets the first claim on the key, and is checked before the
            // prayer-text and lyrics handling.
            if (_tapSync != null && _tapSync.IsSyncPassActive && _tapSync.HandleTapShortcut(key))
            {
                return true;
            }

            if (IsPrayerTextCurrentlyVisible(_lyrics))
            {
                // While prayer text is visible, Enter and Space both turn its page, whichever
                // window is active.
                StepPrayerPage();
                return true;
            }

            if (ReferenceEquals(activeForm, _lyrics))
            {
                // With the lyrics window active, Enter starts the selected entry and Space toggles
                // pause.
                if (key == Keys.Return) StartSelected();
                else TogglePause();
                return true;
            }
            return false;
        }

        void CloseAllFromAnyWindow()
        {
            // Repeat calls do nothing once shutdown has begun. State is saved before the flag is
            // set. Close then reaches MainFormClosing with _closingAll true, so the full shutdown
            // runs instead of the hide-to-player path.
            if (_closingAll) return;
            SaveState();
            _closingAll = true;
            Close();
        }

        static bool IsEditingControl(Control control)
        {
            while (control != null)
            {
                // The walk goes up the Parent chain, so a child inside a ComboBox or NumericUpDown
                // also counts as editing.
                if (control is TextBoxBase || control is ComboBox || control is NumericUpDown) return true;
                control = control.Parent;
            }
            return false;
        }

        void ShowLyrics()
        {
            // There are three cases: a hidden window is shown, a full-screen window is kept in
            // front, and a visible windowed one is activated.
            if (!_lyrics.Visible) _lyrics.Show();
            else if (_lyrics.IsFullScreen) KeepLyricsInFrontIfFullScreen();
            else _lyrics.Activate();
            UpdatePlayerToggleStates();
        }

        void ShowKaraokeWindow()
        {
            // This toggles the lyrics window. Afterwards the player window is activated again, if
            // visible, so it keeps the focus.
            if (_lyrics.Visible)
            {
                _lyrics.Hide();
            }
            else
            {
                if (!_lyrics.Visible) _lyrics.Show();
                if (_lyrics.IsFullScreen) KeepLyricsInFrontIfFullScreen();
                else _lyrics.Activate();
            }
            UpdatePlayerToggleStates();
            if (_playerWindow.Visible) _playerWindow.Activate();
        }

        void ShowPlaylistWindow()
        {
            // This toggles the playlist (this form). Hiding it also makes sure the player window
            // is shown. Restoring it un-minimizes the form, brings it forward and schedules a
            // splitter rebalance.
            if (Visible && WindowState != FormWindowState.Minimized)
            {
                Hide();
                ShowPlayer();
            }
            else
            {
                if (!Visible) base.Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
                BalanceSplitterDistanceSoon();
            }
            UpdatePlayerToggleStates();
            if (_playerWindow.Visible) _playerWindow.Activate();
        }

        void ShowPlayer()
        {
            // The player window stays hidden in live mode and while the lyrics fill the screen.
            if (_liveModeActive) return;
            if (_lyrics.Visible && _lyrics.IsFullScreen) return;
            if (!_playerWindow.Visible) _playerWindow.Show();
            else _playerWindow.Activate();
        }

        void ShowLiveWindow()
        {
            // The mode flag is set before RefreshLiveWindow and the layout below, so ShowPlayer
            // and the lyrics handlers already see live mode.
            _liveModeActive = true;
            RefreshLiveWindow();
            // The live window is placed below the lyrics window, or below a 230-pixel strip at the
            // top of the primary working area when the lyrics are hidden.
            Rectangle anchor = _lyrics.Visible ? _lyrics.Bounds : new Rectangle(Screen.PrimaryScreen.WorkingArea.Left, Screen.PrimaryScreen.WorkingArea.Top, Screen.PrimaryScreen.WorkingArea.Width, 230);
            Rectangle work = Screen.FromRectangle(anchor).WorkingArea;
            // Worked example on a work area spanning Y 0 to 1040 with the lyrics bottom at 400:
            // top = min(680, 406) = 406 and height = max(320, 626) = 626. With the lyrics bottom
            // at 900: top = min(680, 906) = 680 and height = max(320, 352) = 352. The width is at
            // most 620, or half the work area if that is narrower.
            int top = Math.Min(work.Bottom - 360, anchor.Bottom + 6);
            int height = Math.Max(320, work.Bottom - top - 8);
            _liveWindow.Bounds = KeepFormBoundsOnScreen(new Rectangle(work.Left, top, Math.Min(620, work.Width / 2), height));
            if (!_liveWindow.Visible) _liveWindow.Show();
            _liveWindow.Activate();
            _liveWindow.FocusPlaylist();
            // In live mode the main form and the player window are both hidden, leaving the live
            // window and the lyrics.
            Hide();
            _playerWindow.Hide();
        }

        void ReturnFromLiveWindow()
        {
            _liveModeActive = false;
            _liveWindow.Hide();
            // Reverses ShowLiveWindow. The flag is cleared before ShowPlayer, which would
            // otherwise refuse to show the player in live mode.
            base.Show();
            ShowPlayer();
            Activate();
        }

        void RefocusLivePlaylist()
        {
            if (!_liveModeActive || !_liveWindow.Visible) return;
            try
            {
                // BeginInvoke defers the refocus until the current message has been handled, so
                // the control that received the key does not take the focus back. The conditions
                // are checked again inside because live mode may have ended in between.
                BeginInvoke((Action)(() =>
                {
                    if (_liveModeActive && _liveWindow.Visible)
                    {
                        _liveWindow.Activate();
                        _liveWindow.FocusPlaylist();
                    }
                }));
            }
            catch
            {
                // If posting the call fails, the playlist is focused directly instead, without the
                // activation.
                _liveWindow.FocusPlaylist();
            }
        }

        /// <summary>
        /// Returns true when the move was handled and false to let the lyrics window deal with the
        /// key. The move is accepted when the live window is visible, or when it is hidden only
        /// because the lyrics are full screen.
        /// </summary>
        bool LyricsLivePlaylistMoveRequested(int delta)
        {
            if (!_liveModeActive) return false;
            if (!_liveWindow.Visible && !_lyrics.IsFullScreen) return false;
            _liveWindow.MovePlaylistSelection(delta);
            RefocusLivePlaylist();
            return true;
        }

        bool LyricsLiveCommandRequested(Keys key)
        {
            if (!_liveModeActive) return false;
            if (key == Keys.Return)
            {
                StartSelected();
                RefocusLivePlaylist();
                return true;
            }
            if (key == Keys.Space)
            {
                // Space first tries to turn a prayer page. When a page turns, it returns without
                // toggling pause or refocusing.
                if (StepPrayerPage()) return true;
                TogglePause();
                RefocusLivePlaylist();
                return true;
            }
            return false;
        }

        void LiveWindowClosing(object sender, FormClosingEventArgs e)
        {
            // Outside a full shutdown, closing the live window is cancelled and turned into a
            // return to the normal windows.
            if (_closingAll) return;
            e.Cancel = true;
            ReturnFromLiveWindow();
        }

        void MainFormClosing(object sender, FormClosingEventArgs e)
        {
            // A user close outside shutdown only hides the playlist, shows the player and saves
            // state. Every other close reason, or a close from CloseAllFromAnyWindow, runs the
            // full teardown below.
            if (!_closingAll && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                ShowPlayer();
                SaveState();
                return;
            }
            SaveState();
            // _closingAll is set before the companion windows are closed, so LiveWindowClosing
            // does not cancel its close and activations no longer start group raises.
            _closingAll = true;
            _timer.Stop();
            // The message filter is removed before the players are disposed, so no shortcut can
            // reach them afterwards.
            Application.RemoveMessageFilter(this);
            _player.Dispose();
            _audio.Dispose();
            _liveWindow.Close();
            _playerWindow.Close();
            _lyrics.Close();
            _chords.Close();
            _piano.Close();
            _staff.Close();
            _midiInfo.Close();
            if (_help != null && !_help.IsDisposed) _help.Close();
            _tapSync.Close();
            _video.Close();
        }

        void LyricsFullScreenChanged(bool fullScreen)
        {
            // Outside live mode, switching the lyrics to or from full screen changes nothing here.
            if (!_liveModeActive) return;
            if (fullScreen)
            {
                _liveWindow.Hide();
                KeepLyricsInFrontIfFullScreen();
            }
            else
            {
                // Leaving full screen refreshes the live window before showing it, so it reflects
                // playlist and transpose changes made meanwhile.
                RefreshLiveWindow();
                _liveWindow.Show();
                _liveWindow.Activate();
                _liveWindow.FocusPlaylist();
            }
        }

        void RefreshLiveWindow()
        {
            List<LivePlaylistItem> items = new List<LivePlaylistItem>();
            // Only PlaylistItem entries are copied, and the selected index is passed unchanged
            // alongside the list.
            foreach (object item in _playlist.Items)
            {
                PlaylistItem playlistItem = item as PlaylistItem;
                if (playlistItem != null) items.Add(new LivePlaylistItem(playlistItem.Path, playlistItem.Name));
            }
            _liveWindow.SetPlaylist(items, _playlist.SelectedIndex);
            _liveWindow.SetTitle(_title.Text);
            _liveWindow.SetFontSizeStep(_lyricsFontScaleStep);
            _liveWindow.SetTranspose(_transposeSemitones);
            _liveWindow.SetCompactChordsActive(_compactChordsVisible);
            _liveWindow.SeekMaximum = _playerWindow.SeekMaximum;
            _liveWindow.SeekValue = _playerWindow.SeekValue;
            try
            {
                // selectedDevice is passed by ref and may be adjusted by the first list build. The
                // second build starts from that value.
                int selectedDevice = _midiDeviceId;
                _liveWindow.SetMidiDevices(BuildMidiDeviceDisplayList(ControlledMidiPlayer.GetOutputDevices(), ref selectedDevice), selectedDevice);
                _midiTools.SetMidiDevices(BuildMidiDeviceDisplayList(ControlledMidiPlayer.GetOutputDevices(), ref selectedDevice), selectedDevice);
            }
            catch { }
        }

        void ShowChords()
        {
            // In Lite mode only the upgrade message is shown.
            if (AppInfo.LiteMode)
            {
                ShowLiteUpgradeMessage("accordi automatici");
                return;
            }
            // This toggles the full chords window. Hiding it does not change _compactChordsVisible
            // or the overlay on the lyrics.
            if (_chords.Visible)
            {
                _chords.Hide();
                UpdatePlayerToggleStates();
                SaveState();
                return;
            }
            if (!_chords.Visible) _chords.Show(this);
            else _chords.Activate();
            // The position is synced only when a song is loaded. The compact overlay is switched
            // on whenever the full window opens.
            if (_song != null) _chords.UpdatePosition(CurrentPlaybackPosition());
            _compactChordsVisible = true;
            _lyrics.ShowChordOverlay(true);
            UpdateCompactChords();
            UpdatePlayerToggleStates();
            SaveState();
        }

        void ShowCompactChordsOnly()
        {
            if (_song == null)
            {
                MessageBox.Show(this, "Avvia o seleziona prima una base MIDI.", "Accordi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The overlay is switched off only when it is on while the full chords window is
            // hidden. In any other state, the full window is hidden and the compact overlay is
            // shown on the lyrics.
            if (_compactChordsVisible && !_chords.Visible)
            {
                _compactChordsVisible = false;
                _lyrics.ShowChordOverlay(false);
                UpdatePlayerToggleStates();
                SaveState();
                return;
            }
            if (_chords.Visible) _chords.Hide();
            // The chords window is updated even though it has just been hidden.
            _chords.UpdatePosition(CurrentPlaybackPosition());
            _compactChordsVisible = true;
            _lyrics.ShowChordOverlay(true);
            ShowLyrics();
            UpdateCompactChords();
            UpdatePlayerToggleStates();
            SaveState();
        }

        void ShowTrackActivity()
        {
            if (AppInfo.LiteMode)
            {
                ShowLiteUpgradeMessage("monitor tracce e accordi");
                return;
            }
            // This goes through ShowChords, so it toggles too: if the chords window is already
            // visible, this hides it.
            ShowChords();
            if (_song != null) _chords.UpdateTrackLights(CurrentPlaybackPosition());
        }

        void ShowTapSync()
        {
            if (AppInfo.LiteMode)
            {
                ShowLiteUpgradeMessage("TapSync");
                return;
            }
            if (_song == null)
            {
                MessageBox.Show(this, "Avvia o seleziona prima una base MIDI, MP3 o WAV.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The song is passed in again every time, so the window follows the current song even
            // when it is already open.
            _tapSync.SetSong(_song, _song.Path);
            if (!_tapSync.Visible) _tapSync.Show(this);
            else _tapSync.Activate();
            _tapSync.FocusForTapping();
            UpdatePlayerToggleStates();
        }

        void ShowMidiInfo()
        {
            if (_song == null)
            {
                MessageBox.Show(this, "Avvia o seleziona prima una base MIDI.", "Tracce MIDI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The track editing controls in the info window are hidden in Lite mode.
            _output.SetEditTracksVisible(!AppInfo.LiteMode);
            _output.SetSong(_song, _song.Path, GetCurrentVocalTrack());
            if (!_output.Visible) _output.Show(this);
            else _output.Activate();
            UpdatePlayerToggleStates();
        }

        void ShowMidiEditor()
        {
            if (AppInfo.LiteMode)
            {
                ShowLiteUpgradeMessage("editor tracce MIDI");
                return;
            }
            // Without a song this returns silently, unlike the info and TapSync windows, which
            // show a message.
            if (_song == null) return;
            _midiInfo.SetSong(_song, _song.Path);
            _midiInfo.ApplyMixerState(BuildCurrentMixerState());
            if (!_midiInfo.Visible) _midiInfo.Show(this);
            else _midiInfo.Activate();
            UpdatePlayerToggleStates();
        }

        void ShowMidiTools()
        {
            // The position is set only on first show, 6 pixels below the player window (or this
            // form) and left-aligned with it. A window the user has moved keeps its place when it
            // is activated again.
            if (!_midiTools.Visible)
            {
                Rectangle anchor = _playerWindow.Visible ? _playerWindow.Bounds : Bounds;
                _midiTools.StartPosition = FormStartPosition.Manual;
                _midiTools.Location = new Point(anchor.Left, anchor.Bottom + 6);
                _midiTools.Show(this);
            }
            else
            {
                _midiTools.Activate();
            }
        }

        void ShowTapSyncServicesFromMidiTools()
        {
            if (AppInfo.LiteMode)
            {
                ShowLiteUpgradeMessage("servizi TapSync");
                return;
            }
            _tapSync.ShowServicesDialog();
        }

        string GetSelectedMidiPathForTools()
        {
            // The selected playlist file is used when it exists and ends in .mid or .kar, in any
            // letter case. Otherwise a file dialog opens. An empty string means the user
            // cancelled, and every caller treats it as abort.
            PlaylistItem item = _playlist.SelectedItem as PlaylistItem;
            string path = item == null ? "" : item.Path;
            if (!String.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".mid" || ext == ".kar") return path;
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Seleziona MIDI/KAR";
                dialog.Filter = "MIDI/KAR (*.mid;*.kar)|*.mid;*.kar";
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : "";
            }
        }

        void TransposeMidiCopyFromMain()
        {
            string path = GetSelectedMidiPathForTools();
            if (String.IsNullOrWhiteSpace(path)) return;

            // The prompt is prefilled with the current transpose, and is left blank when that is
            // zero. A blank answer cancels.
            string answer = PromptText("Trasponi MIDI", "Semitoni da applicare alla copia (-12 / +12):", _transposeSemitones == 0 ? "" : _transposeSemitones.ToString());
            if (String.IsNullOrWhiteSpace(answer)) return;
            int semitones;
            // Any whole number from -12 to +12 is accepted, zero included. Anything else shows a
            // warning and stops.
            if (!Int32.TryParse(answer.Trim(), out semitones) || semitones < -12 || semitones > 12)
            {
                MessageBox.Show(this, "Inserisci un valore tra -12 e +12.", "Trasponi MIDI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Salva copia MIDI trasposta";
                dialog.Filter = "MIDI (*.mid)|*.mid|Karaoke (*.kar)|*.kar";
                dialog.InitialDirectory = Path.GetDirectoryName(path);
                string sign = semitones > 0 ? "+" : "";
                // For +3 the default name is "<name> Trasposto +3.mid", and for -2 it is
                // "Trasposto -2", since the number carries its own minus sign.
                dialog.FileName = Path.GetFileNameWithoutExtension(path) + " Trasposto " + sign + semitones + ".mid";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    MidiInfoWriter.TransposeCopy(path, dialog.FileName, semitones);
                    MessageBox.Show(this, "Copia MIDI trasposta salvata.", "Trasponi MIDI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Errore durante il salvataggio:\r\n" + ex.Message, "Trasponi MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        void SaveMidiCurrentSettingsCopyFromMain()
        {
            // Saves a copy that reflects the current per-track volumes and mutes, plus the current
            // transpose.
            string path = GetSelectedMidiPathForTools();
            if (String.IsNullOrWhiteSpace(path)) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Salva copia con impostazioni MIDI correnti";
                dialog.Filter = "MIDI (*.mid)|*.mid|Karaoke (*.kar)|*.kar";
                dialog.InitialDirectory = Path.GetDirectoryName(path);
                dialog.FileName = Path.GetFileNameWithoutExtension(path) + " MelraFen.mid";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string tempPath = null;
                try
                {
                    List<MidiTrackPatch> patches = BuildCurrentTrackPatchesForSave();
                    string sourcePath = path;
                    if (patches.Count > 0)
                    {
                        // When there are track patches, they are written to a uniquely named
                        // temporary file. That file then becomes the source for the transpose or
                        // copy step.
                        tempPath = Path.Combine(Path.GetTempPath(), "MelraFenMidiSave_" + Guid.NewGuid().ToString("N") + ".mid");
                        MidiInfoWriter.SaveCopy(path, tempPath, null, null, null, null, patches);
                        sourcePath = tempPath;
                    }
                    // There are three outcomes: a transposed copy from the temp file or the
                    // original, a plain copy of the patched temp file, or an unchanged copy of the
                    // original. The copies overwrite because the user has already picked the
                    // target in the dialog.
                    if (_transposeSemitones != 0) MidiInfoWriter.TransposeCopy(sourcePath, dialog.FileName, _transposeSemitones);
                    else if (tempPath != null) File.Copy(tempPath, dialog.FileName, true);
                    else File.Copy(path, dialog.FileName, true);
                    MessageBox.Show(this, "Copia MIDI salvata con le impostazioni correnti.", "Salva MIDI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Errore durante il salvataggio:\r\n" + ex.Message, "Salva MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // The temporary file is deleted on success and on failure alike. A failed
                    // delete is ignored so it cannot hide the earlier result message.
                    try { if (!String.IsNullOrEmpty(tempPath) && File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            }
        }

        List<MidiTrackPatch> BuildCurrentTrackPatchesForSave()
        {
            List<MidiTrackPatch> patches = new List<MidiTrackPatch>();
            HashSet<int> tracks = new HashSet<int>();
            foreach (int track in _midiInfoTrackVolumes.Keys) tracks.Add(track);
            // The tracks are the union of those with a stored volume and those that are muted.
            foreach (int track in _midiInfoMutedTracks) tracks.Add(track);
            foreach (int track in tracks)
            {
                int volume;
                bool hasVolume = _midiInfoTrackVolumes.TryGetValue(track, out volume);
                // Mute wins over a stored volume. Values are clamped to the MIDI range, so 150
                // becomes 127, -5 becomes 0, and a muted track is saved at 0.
                if (_midiInfoMutedTracks.Contains(track)) { volume = 0; hasVolume = true; }
                if (!hasVolume) continue;
                patches.Add(new MidiTrackPatch { Track = track, Volume = Math.Max(0, Math.Min(127, volume)), Program = -1 });
            }
            return patches;
        }

        void RunMidiUtilityFromMain(bool forceFormat1, bool forceRemoveProgram)
        {
            string path = GetSelectedMidiPathForTools();
            if (String.IsNullOrWhiteSpace(path)) return;
            // With both flags false, the options dialog decides. forceFormat1 proceeds only for
            // Format 0 files and otherwise stops with a message. forceRemoveProgram alone skips
            // the dialog.
            bool useFormat1 = forceFormat1;
            bool removeProgram = forceRemoveProgram;
            int format;
            try
            {
                // The format is read before any dialog opens, so an unreadable file stops with a
                // warning straight away.
                format = MidiInfoWriter.ReadMidiFormat(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossibile leggere il MIDI:\r\n" + ex.Message, "Utilita MIDI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!forceFormat1 && !forceRemoveProgram)
            {
                if (!AskMidiUtilityOptions(format == 0, out useFormat1, out removeProgram)) return;
            }
            else if (forceFormat1 && format != 0)
            {
                MessageBox.Show(this, "Il file selezionato non e Format 0. Non serve convertirlo in Format 1.", "Format 0 > 1", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // If the dialog leaves both options unchecked, nothing is written.
            if (!useFormat1 && !removeProgram) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Salva copia MIDI preparata";
                dialog.Filter = "MIDI (*.mid)|*.mid|Karaoke (*.kar)|*.kar";
                dialog.InitialDirectory = Path.GetDirectoryName(path);
                // The default suffix follows the forcing flag. Format1 takes precedence when both
                // flags are set.
                string suffix = forceFormat1 ? " Format1" : (forceRemoveProgram ? " NoProgram" : " Preparato");
                dialog.FileName = Path.GetFileNameWithoutExtension(path) + suffix + ".mid";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    MidiUtilityResult result = MidiInfoWriter.SaveUtilityCopy(path, dialog.FileName, useFormat1, removeProgram);
                    MessageBox.Show(this, result.Message, "Utilita MIDI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Errore durante la creazione della copia:\r\n" + ex.Message, "Utilita MIDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        bool AskMidiUtilityOptions(bool isFormat0, out bool convertFormat0, out bool removeBankProgram)
        {
            // Both out values stay false when the dialog is cancelled, and the method then returns
            // false.
            convertFormat0 = false;
            removeBankProgram = false;
            using (Form form = new Form())
            using (Label message = new Label())
            using (CheckBox format0 = new CheckBox())
            using (CheckBox program = new CheckBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                form.Text = "Servizi MIDI";
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(430, 170);
                message.Text = isFormat0 ? "Il file selezionato e Format 0. Puoi convertirlo in Format 1." : "Il file selezionato non e Format 0. Puoi comunque pulire Bank/Program.";
                message.SetBounds(12, 12, 406, 28);
                format0.Text = "Se e Format 0, crea Format 1 con 16 tracce";
                format0.SetBounds(12, 48, 390, 24);
                // The Format 1 option is checked and enabled only for Format 0 files. For other
                // files, only the Bank/Program removal can be chosen.
                format0.Checked = isFormat0;
                format0.Enabled = isFormat0;
                program.Text = "Elimina Bank Select e Program Change / Patch Change";
                program.SetBounds(12, 78, 390, 24);
                ok.Text = "Crea copia";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(238, 126, 86, 30);
                cancel.Text = "Annulla";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(332, 126, 86, 30);
                form.Controls.Add(message);
                form.Controls.Add(format0);
                form.Controls.Add(program);
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                // Enter confirms and Esc cancels through the accept and cancel buttons.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog(this) != DialogResult.OK) return false;
                convertFormat0 = format0.Checked;
                removeBankProgram = program.Checked;
                return true;
            }
        }

        void TrimSilenceCopyFromMain()
        {
            string path = GetSelectedMidiPathForTools();
            if (String.IsNullOrWhiteSpace(path)) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Salva copia MIDI senza silenzi lunghi";
                dialog.Filter = "MIDI (*.mid)|*.mid|Karaoke (*.kar)|*.kar";
                dialog.InitialDirectory = Path.GetDirectoryName(path);
                dialog.FileName = Path.GetFileNameWithoutExtension(path) + " Pulito.mid";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Writes a copy with long leading and trailing silences removed, passing fixed
                    // values of 500 for both TrimSilenceCopy arguments. Errors are reported and
                    // leave the source file unchanged.
                    MidiInfoWriter.TrimSilenceCopy(path, dialog.FileName, 500, 500);
                    MessageBox.Show(this, "Copia MIDI salvata senza silenzi lunghi iniziali/finali.", "Pulisci silenzi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Errore durante la creazione della copia:\r\n" + ex.Message, "Pulisci silenzi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
