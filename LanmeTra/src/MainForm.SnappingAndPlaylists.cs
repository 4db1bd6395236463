/*
 * Manages the MIDI output choice, transposition, the linked behaviour of the player's companion
 * windows, SoundFont pre-rendering, and the playlist files kept in PlaylistFolder. The SoundFont
 * is offered as a pseudo-device with id SoundFontDisplayDeviceId beside the real MIDI outputs.
 * Picking it turns on live SoundFont mode and starts background rendering of the selected song and
 * the next five. Minimizing or restoring the player window minimizes or restores the other windows
 * as a group. The _syncingWindowState, _snappingWindows and _loadingPlaylists flags stop the
 * events raised by these changes from re-entering the same handlers. Playlists are one .txt file
 * each; the active one is saved before another is loaded, renamed, created or imported, so unsaved
 * edits are not lost.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace LanmeTra
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Returns the device list with the SoundFont entry first, labelled with the loaded file
        /// name or a "no file" note. A null devices list gives a list holding only that entry.
        /// selectedId is changed only when live SoundFont mode is on with a path set, and then
        /// points at the SoundFont entry; otherwise the caller's value stands.
        /// </summary>
        private IList<MidiOutDevice> BuildMidiDeviceDisplayList(IList<MidiOutDevice> devices, ref int selectedId)
        {
            string sfLabel = "SoundFont SF2";
            if (!string.IsNullOrWhiteSpace(_soundFontPath))
            {
                string n = Path.GetFileName(_soundFontPath);
                // A path whose file-name part is blank, such as one ending in a separator, keeps
                // the generic label.
                if (!string.IsNullOrWhiteSpace(n))
                    sfLabel = "SF2: " + n;
            }
            else
                sfLabel = "SF2: (nessun file caricato)";

            var list = new List<MidiOutDevice>();
            list.Add(new MidiOutDevice { Id = SoundFontDisplayDeviceId, Name = sfLabel });
            if (devices != null)
                list.AddRange(devices);
            if (_soundFontLiveEnabled && !string.IsNullOrWhiteSpace(_soundFontPath))
                selectedId = SoundFontDisplayDeviceId;
            return list;
        }

        /// <summary>
        /// Switches output either to the SoundFont pseudo-device or to a real MIDI device, then
        /// refreshes the player's device list and toggles and persists the choice.
        /// </summary>
        private void ChangeMidiDevice(int deviceId)
        {
            if (deviceId == SoundFontDisplayDeviceId)
            {
                // Without an existing SoundFont file, control passes to ShowSoundFont and the
                // current output is left unchanged.
                if (string.IsNullOrWhiteSpace(_soundFontPath) || !File.Exists(_soundFontPath))
                {
                    ShowSoundFont();
                    return;
                }
                _soundFontLiveEnabled = true;
                _soundFontWarningShown = false;
                LoadMidiDevicesIntoPlayer();
                QueueSoundFontPreloadAroundSelection();
                UpdatePlayerToggleStates();
                SaveState();
                return;
            }

            try
            {
                _soundFontLiveEnabled = false;
                // A song playing as SoundFont-rendered audio must be stopped, together with its
                // timer and the MIDI player, before leaving SoundFont mode. Otherwise the WAV
                // would keep sounding after the switch.
                if (_currentIsSoundFontAudio)
                {
                    _audio.Stop();
                    _currentIsAudio = false;
                    _currentIsSoundFontAudio = false;
                    if (_playing)
                    {
                        _playing = false;
                        _timer.Stop();
                    }
                    if (_player.IsOpened)
                        _player.Stop();
                }
                // The player is closed before SetDevice so the new device is used when the song is
                // next opened.
                if (_player.IsOpened)
                    _player.Close();
                _player.SetDevice(deviceId);
                _midiDeviceId = deviceId;
                _soundFontWarningShown = false;
                LoadMidiDevicesIntoPlayer();
                UpdatePlayerToggleStates();
                SaveState();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "MIDI OUT", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After a failure the list is rebuilt so the selector shows the device actually in
                // use again.
                LoadMidiDevicesIntoPlayer();
            }
        }

        private void ChangeTranspose(int delta)
        {
            SetTranspose(_transposeSemitones + delta);
        }

        /// <summary>
        /// Clamps to one octave each way; for example, 11 plus a delta of 3 becomes 12. The value
        /// is then pushed to the player and to every window that shows pitch.
        /// </summary>
        private void SetTranspose(int semitones)
        {
            _transposeSemitones = Math.Max(-12, Math.Min(12, semitones));
            _player.SetTransposeSemitones(_transposeSemitones);
            _playerWindow.SetTranspose(_transposeSemitones);
            _liveWindow.SetTranspose(_transposeSemitones);
            _chords.SetTranspose(_transposeSemitones);

            // SoundFont audio is a WAV rendered with the transposition already in it. Changing
            // pitch while it plays therefore means rendering again with the new value, reopening
            // the file and resuming at the old position. This runs on the UI thread under a wait
            // cursor.
            if (_currentIsSoundFontAudio && _playing)
            {
                int posMs = _audio.Position();
                var item = _playlist.SelectedItem as PlaylistItem;
                string path = item != null ? item.Path : null;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    try
                    {
                        Cursor = Cursors.WaitCursor;
                        string wav = SoundFontRenderer.RenderTempWav(path, _soundFontPath, _transposeSemitones);
                        _audio.Open(wav);
                        // The resume point is kept 100 ms short of the new file's end.
                        _audio.Seek(Math.Min(posMs, _audio.Length() - 100));
                        _audio.Play();
                    }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    finally { Cursor = Cursors.Default; }
                }
            }

            SaveTransposeForCurrentSong();
            SaveState();
        }

        /// <summary>
        /// Closing the player window closes everything. Any other child window is only hidden, with
        /// the close cancelled, so it can be shown again later. _closingAll lets the real close go
        /// through when the whole application shuts down.
        /// </summary>
        private void ChildWindowClosing(object sender, FormClosingEventArgs e)
        {
            if (_closingAll)
                return;

            if (sender == _playerWindow)
            {
                CloseAllFromAnyWindow();
                return;
            }

            // The flag keeps the Hide from triggering the group minimize and restore logic in
            // PlayerWindowResize.
            _syncingWindowState = true;
            e.Cancel = true;
            try
            {
                ((Form)sender).Hide();
                UpdatePlayerToggleStates();
                SaveState();
            }
            finally
            {
                _syncingWindowState = false;
            }
        }

        /// <summary>
        /// Ties the other windows to the player window: minimizing the player minimizes them all,
        /// and returning it to Normal restores them. A Maximized state is ignored. The flag check
        /// stops the resizes made by the group operations from being handled again.
        /// </summary>
        private void PlayerWindowResize(object sender, EventArgs e)
        {
            if (_closingAll || _syncingWindowState)
                return;

            if (_playerWindow.WindowState == FormWindowState.Minimized)
            {
                CaptureWindowsForRestore();
                MinimizeVisibleWindows();
                return;
            }

            if (_playerWindow.WindowState == FormWindowState.Normal)
                RestoreWindowsAfterPlayer();
        }

        /// <summary>
        /// Snaps the main form or the player window so its top sits on the lyrics window's bottom
        /// edge when dragged near it. The moved form must be within 24 px vertically and overlap
        /// the lyrics window horizontally by min(80, max(40, width / 5)) pixels. For a 600 px wide
        /// form that is min(80, 120) = 80 px; for a 150 px form it is max(40, 30) = 40 px.
        /// </summary>
        private void SnapPrimaryWindowUnderLyrics(object sender, EventArgs e)
        {
            if (_closingAll || _syncingWindowState || _snappingWindows)
                return;

            if (!_lyrics.Visible || _lyrics.WindowState != FormWindowState.Normal)
                return;

            Form movedForm = sender as Form;
            if (movedForm == null || movedForm.WindowState != FormWindowState.Normal || !movedForm.Visible)
                return;
            if (movedForm != this && movedForm != _playerWindow)
                return;
            if (movedForm == _lyrics)
                return;

            int targetTop = _lyrics.Bottom;
            // Two 1 px tall rectangles on the same row intersect in exactly their horizontal
            // overlap; Rectangle.Intersect returns an empty rectangle, width 0, when they don't
            // touch.
            int horizontalOverlap = Rectangle.Intersect(
                new Rectangle(movedForm.Left, targetTop, movedForm.Width, 1),
                new Rectangle(_lyrics.Left, targetTop, _lyrics.Width, 1)).Width;

            int verticalDistance = Math.Abs(movedForm.Top - targetTop);
            if (verticalDistance > 24)
                return;
            if (horizontalOverlap < Math.Min(80, Math.Max(40, movedForm.Width / 5)))
                return;

            // Setting Top raises the form's Move and LocationChanged events again. The flag makes
            // any nested call to these snap handlers return at once.
            _snappingWindows = true;
            try
            {
                movedForm.Top = targetTop;
            }
            finally
            {
                _snappingWindows = false;
            }
        }

        /// <summary>
        /// Snaps the lyrics window to the top of its screen's working area when it lies within 24
        /// px of it. Full-screen and non-Normal states are left alone.
        /// </summary>
        private void SnapLyricsToScreenTop(object sender, EventArgs e)
        {
            if (_closingAll || _syncingWindowState || _snappingWindows)
                return;
            if (!_lyrics.Visible || _lyrics.WindowState != FormWindowState.Normal || _lyrics.IsFullScreen)
                return;

            Rectangle wa = Screen.FromControl(_lyrics).WorkingArea;
            int verticalDistance = Math.Abs(_lyrics.Top - wa.Top);
            if (verticalDistance > 24)
                return;

            _snappingWindows = true;
            try
            {
                _lyrics.Top = wa.Top;
            }
            finally
            {
                _snappingWindows = false;
            }
        }

        /// <summary>
        /// Records which windows to bring back after a group minimize. A window counts only if it
        /// is visible and not already minimized, so one the user minimized on its own stays
        /// minimized afterwards.
        /// </summary>
        private void CaptureWindowsForRestore()
        {
            _restoreMainAfterMinimize = Visible && WindowState != FormWindowState.Minimized;
            _restoreLyricsAfterMinimize = _lyrics.Visible && _lyrics.WindowState != FormWindowState.Minimized;
            _restoreChordsAfterMinimize = _chords.Visible && _chords.WindowState != FormWindowState.Minimized;
            _restorePianoAfterMinimize = _piano.Visible && _piano.WindowState != FormWindowState.Minimized;
            _restoreStaffAfterMinimize = _staff.Visible && _staff.WindowState != FormWindowState.Minimized;
            _restoreInfoAfterMinimize = _midiInfo.Visible && _midiInfo.WindowState != FormWindowState.Minimized;
            _restoreTapSyncAfterMinimize = _tapSync.Visible && _tapSync.WindowState != FormWindowState.Minimized;
            _restoreOutputAfterMinimize = _output.Visible && _output.WindowState != FormWindowState.Minimized;
        }

        /// <summary>
        /// _windowsMinimizedAsGroup marks that the current minimized state came from the player.
        /// RestoreWindowsAfterPlayer acts only when it is set, so a plain restore of the player
        /// does not pop up other windows.
        /// </summary>
        private void MinimizeVisibleWindows()
        {
            _syncingWindowState = true;
            try
            {
                _windowsMinimizedAsGroup = true;
                MinimizeIfVisible(_lyrics);
                MinimizeIfVisible(_chords);
                MinimizeIfVisible(_piano);
                MinimizeIfVisible(_staff);
                MinimizeIfVisible(_midiInfo);
                MinimizeIfVisible(_output);
                MinimizeIfVisible(_tapSync);
                if (Visible)
                    WindowState = FormWindowState.Minimized;
            }
            finally
            {
                _syncingWindowState = false;
            }
        }

        private static void MinimizeIfVisible(Form form)
        {
            if (form.Visible)
                form.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Returns the recorded windows to Normal and clears the group flag, so a second restore
        /// does nothing. The splitter is rebalanced after the main form comes back.
        /// </summary>
        private void RestoreWindowsAfterPlayer()
        {
            if (!_windowsMinimizedAsGroup)
                return;

            _syncingWindowState = true;
            try
            {
                if (_restoreMainAfterMinimize)
                    WindowState = FormWindowState.Normal;
                BalanceSplitterDistanceSoon();

                RestoreIfRequested(_lyrics, _restoreLyricsAfterMinimize);
                RestoreIfRequested(_chords, _restoreChordsAfterMinimize);
                RestoreIfRequested(_piano, _restorePianoAfterMinimize);
                RestoreIfRequested(_staff, _restoreStaffAfterMinimize);
                RestoreIfRequested(_midiInfo, _restoreInfoAfterMinimize);
                RestoreIfRequested(_output, _restoreOutputAfterMinimize);
                RestoreIfRequested(_tapSync, _restoreTapSyncAfterMinimize);
                _windowsMinimizedAsGroup = false;
            }
            finally
            {
                _syncingWindowState = false;
            }
        }

        /// <summary>
        /// A window that was hidden in the meantime is shown again before its state is set to
        /// Normal.
        /// </summary>
        private static void RestoreIfRequested(Form form, bool restore)
        {
            if (!restore)
                return;
            if (!form.Visible)
                form.Show();
            form.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Defers the splitter rebalance with BeginInvoke so it runs after the messages already
        /// queued, such as the layout from a restore, have been processed. If BeginInvoke throws,
        /// the rebalance runs at once instead.
        /// </summary>
        private void BalanceSplitterDistanceSoon()
        {
            if (!IsHandleCreated || IsDisposed || Disposing)
                return;
            try
            {
                Action apply = () => ApplyBalancedSplitterDistance();
                BeginInvoke(apply);
            }
            catch
            {
                ApplyBalancedSplitterDistance();
            }
        }

        /// <summary>
        /// Stopping and starting the timer restarts its countdown, so a burst of calls fires it
        /// once, one interval after the last call.
        /// </summary>
        private void RestartSplitterLayoutTimer()
        {
            if (_closingAll || _splitterLayoutTimer == null)
                return;
            _splitterLayoutTimer.Stop();
            _splitterLayoutTimer.Start();
        }

        /// <summary>
        /// Sets the splitter so the first panel takes half the width plus half the scaled playlist
        /// width, clamped to a margin at each end. Without a scaler, at width 1000 and splitter 4:
        /// half = min(220, 498) = 220, desired = (1000 + 92 - 4) / 2 = 544, max = 776, so 544 is
        /// used. At width 400: half = min(220, 198) = 198 and max = 198, so desired 244 is pulled
        /// down to 198.
        /// </summary>
        private void ApplyBalancedSplitterDistance()
        {
            if (_split.Width <= 300)
                return;

            int playlistWidth = Math.Max(48, _responsiveScaler == null ? 92 : _responsiveScaler.Scale(92));
            int splitterWidth = Math.Max(1, _split.SplitterWidth);
            int minDistance = Math.Max(120, _responsiveScaler == null ? 220 : _responsiveScaler.Scale(220));
            int available = Math.Max(1, _split.Width - splitterWidth);
            int halfDistance = Math.Min(minDistance, Math.Max(80, available / 2));
            int desired = (_split.Width + playlistWidth - splitterWidth) / 2;
            int maxDistance = Math.Max(halfDistance, _split.Width - halfDistance - splitterWidth);
            desired = Math.Max(halfDistance, Math.Min(maxDistance, desired));

            try
            {
                _split.SplitterDistance = desired;
            }
            catch { }
        }

        /// <summary>
        /// Copies the chord window's current and next compact lines onto the lyrics overlay. It
        /// does this only while the compact overlay is on and a song is loaded.
        /// </summary>
        private void UpdateCompactChords()
        {
            if (!_compactChordsVisible || _song == null)
                return;
            string mainLine;
            string nextLine;
            _chords.GetCompactChordLines(out mainLine, out nextLine);
            _lyrics.SetChordOverlayText(mainLine, nextLine);
        }

        /// <summary>
        /// Queues the selected song and up to five after it for background SoundFont rendering,
        /// stopping at the end of the list.
        /// </summary>
        private void QueueSoundFontPreloadAroundSelection()
        {
            int start = _playlist.SelectedIndex;
            if (start < 0)
                return;

            int maxLookahead = 6;
            for (int i = 0; i < maxLookahead; i++)
            {
                int idx = start + i;
                if (idx < 0 || idx >= _playlist.Items.Count)
                    break;
                var item = _playlist.Items[idx] as PlaylistItem;
                if (item == null)
                    continue;
                QueueSoundFontPreload(item.Path);
            }
        }

        /// <summary>
        /// Starts rendering a MIDI or KAR file to a cached WAV in the background. It does this only
        /// in live SoundFont mode, with an existing SoundFont, a FluidSynth found by
        /// SoundFontRenderer, and no cached WAV yet for this path, SoundFont and transpose.
        /// </summary>
        private void QueueSoundFontPreload(string path)
        {
            try
            {
                if (!_soundFontLiveEnabled)
                    return;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return;

                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext != ".mid" && ext != ".kar")
                    return;

                if (string.IsNullOrWhiteSpace(_soundFontPath) || !File.Exists(_soundFontPath))
                    return;
                if (string.IsNullOrWhiteSpace(SoundFontRenderer.FindFluidSynth()))
                    return;

                int transposeCapture = _transposeSemitones;
                if (SoundFontRenderer.HasCachedTempWav(path, _soundFontPath, transposeCapture))
                    return;

                // The key joins path, SoundFont and transpose, so one song at two pitches counts
                // as two jobs, while a repeat request for the same combination is dropped.
                string key = path + "|" + _soundFontPath + "|t=" + transposeCapture;
                lock (_soundFontPreloadSync)
                {
                    if (_soundFontPreloadQueued.Contains(key))
                        return;
                    _soundFontPreloadQueued.Add(key);
                    _soundFontPreloadQueue.Enqueue(Tuple.Create(path, _soundFontPath, transposeCapture));
                    // Only one worker runs at a time. A new item joins the running worker's queue,
                    // and a worker is started only when the running flag was clear.
                    if (_soundFontPreloadWorkerRunning)
                        return;
                    _soundFontPreloadWorkerRunning = true;
                }

                // Each queued song carries the SoundFont path and transpose read when it was
                // queued, so the worker does not read the fields from another thread.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    while (true)
                    {
                        Tuple<string, string, int> queued = null;
                        lock (_soundFontPreloadSync)
                        {
                            // The flag is cleared under the same lock that enqueuers take. An item
                            // added after this check therefore finds the flag clear and starts a
                            // new worker, and no item is left waiting.
                            if (_soundFontPreloadQueue.Count == 0)
                            {
                                _soundFontPreloadWorkerRunning = false;
                                break;
                            }
                            queued = _soundFontPreloadQueue.Dequeue();
                        }

                        try
                        {
                            // Each render failure is swallowed so the remaining queued songs still
                            // get rendered.
                            SoundFontRenderer.RenderTempWav(queued.Item1, queued.Item2, queued.Item3);
                        }
                        catch { }
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Pushes the playback position in milliseconds to each visible companion window. The chord
        /// window is also updated when only the compact overlay is shown, because the overlay text
        /// is read from it afterwards in UpdateCompactChords.
        /// </summary>
        private void UpdateSecondaryWindowsPosition(int ms)
        {
            if (_song == null)
                return;
            if (_chords.Visible || _compactChordsVisible)
                _chords.UpdatePosition(ms);
            if (_piano.Visible)
                _piano.UpdatePosition(ms);
            if (_staff.Visible)
                _staff.UpdatePosition(ms);
            if (_midiInfo.Visible)
                _midiInfo.UpdatePosition(ms);
            if (_output.Visible)
                _output.UpdatePosition(ms);
            UpdateCompactChords();
        }

        /// <summary>
        /// Fills the playlist selector from the .txt files in PlaylistFolder, sorted by path with
        /// the default string comparer. The current playlist's file is created first if missing, so
        /// it always appears in the list.
        /// </summary>
        private void LoadPlaylistNames()
        {
            Directory.CreateDirectory(PlaylistFolder);
            if (!File.Exists(Path.Combine(PlaylistFolder, SafeFileName(_currentPlaylistName) + ".txt")))
            {
                using (File.Create(Path.Combine(PlaylistFolder, SafeFileName(_currentPlaylistName) + ".txt"))) { }
            }

            // Suppresses PlaylistNameChanged while the items and selection are replaced, so no
            // save or load happens part-way through.
            _loadingPlaylists = true;
            try
            {
                _playlistNames.Items.Clear();
                foreach (string f in Directory.GetFiles(PlaylistFolder, "*.txt").OrderBy(f => f))
                {
                    _playlistNames.Items.Add(Path.GetFileNameWithoutExtension(f));
                }
                if (_playlistNames.Items.Count == 0)
                    _playlistNames.Items.Add("Principale");
                // A current name with no matching file falls back to the first entry. The name is
                // then rewritten from the selection, so it always matches an existing list entry.
                int index = _playlistNames.Items.IndexOf(SafeFileName(_currentPlaylistName));
                if (index < 0)
                    index = 0;
                _playlistNames.SelectedIndex = index;
                _currentPlaylistName = _playlistNames.SelectedItem.ToString();
            }
            finally
            {
                _loadingPlaylists = false;
            }
        }

        /// <summary>
        /// Saves the outgoing playlist under its old name before switching the name and loading the
        /// newly selected one. Reversing the order would write the old songs into the new file.
        /// </summary>
        private void PlaylistNameChanged(object sender, EventArgs e)
        {
            if (_loadingPlaylists)
                return;
            if (_playlistNames.SelectedItem == null)
                return;
            SaveCurrentPlaylist();
            _currentPlaylistName = _playlistNames.SelectedItem.ToString();
            LoadCurrentPlaylist();
            SaveGlobalState();
        }

        /// <summary>
        /// Creates an empty playlist file and switches to it. A blank name falls back to the next
        /// free "Nuova Playlist" number. An existing file of that name stops the operation with a
        /// message.
        /// </summary>
        private void CreatePlaylist()
        {
            string suggested = GetNextNewPlaylistName();
            string name = AskText("Nuova playlist", "Nome playlist:", suggested);
            if (string.IsNullOrWhiteSpace(name))
                name = suggested;
            name = SafeFileName(name);
            Directory.CreateDirectory(PlaylistFolder);
            string path = Path.Combine(PlaylistFolder, name + ".txt");
            if (File.Exists(path))
            {
                MessageBox.Show(this, "Esiste gia una playlist con questo nome.", "Playlist", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            File.WriteAllText(path, "");
            SaveCurrentPlaylist();
            LoadPlaylistNames();
            // Selecting the new entry lets the name-change handler switch to it.
            _playlistNames.SelectedItem = name;
        }

        /// <summary>
        /// Appends the song selected in the folder list to the Preferiti playlist file, creating
        /// the file if needed, then makes Preferiti the current playlist. A song already present,
        /// compared by path ignoring case, is not added twice.
        /// </summary>
        private void AddToPreferiti()
        {
            string path = null;
            string customName = "";
            var item = _folderFiles.SelectedItem as PlaylistItem;
            if (item != null)
            {
                path = item.Path;
                customName = item.Name;
            }
            if (string.IsNullOrEmpty(path))
            {
                MessageBox.Show(this, "Seleziona un file MIDI dall'elenco a destra.", "Preferiti", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "File non trovato: " + path, "Preferiti", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The current playlist is saved before Preferiti, which may be that playlist, gets the
            // song, since Preferiti becomes the current one below.
            SaveCurrentPlaylist();
            string favName = "Preferiti";
            string favPath = Path.Combine(PlaylistFolder, favName + ".txt");
            if (!File.Exists(favPath))
            {
                Directory.CreateDirectory(PlaylistFolder);
                File.WriteAllText(favPath, "");
            }

            var existing = new List<PlaylistItem>();
            foreach (string line in File.ReadAllLines(favPath))
            {
                string trimmed = line.Trim();
                // Only "#item=" lines carry songs; blank lines and other "#" lines are skipped.
                if (trimmed.Length == 0 || (trimmed.StartsWith("#") && !trimmed.StartsWith("#item=")))
                    continue;
                if (!trimmed.StartsWith("#item="))
                    continue;
                // After the "#item=" prefix the fields are separated by "|": encoded path,
                // transpose, chord tracks, encoded display name and vocal track. Index 3 is the
                // name, used only when present and non-empty.
                string itemEnc = trimmed.Substring(6);
                var itemParts = itemEnc.Split('|');
                string itemFullPath = Decode(itemParts[0]);
                if (string.IsNullOrEmpty(itemFullPath))
                    continue;
                if (string.Equals(itemFullPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "Il brano e gia presente nei Preferiti.", "Preferiti", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                existing.Add(new PlaylistItem(itemFullPath, itemParts.Length > 3 && !string.IsNullOrEmpty(itemParts[3]) ? Decode(itemParts[3]) : GetDisplayNameForPath(itemFullPath)));
            }

            SongSettings settings = GetSettings(path);
            // Appends a line in the same field order. With transpose 2, chord tracks 1 and 3 and
            // vocal track 4, the line reads "#item=<encoded path>|2|1,3|<encoded name>|4".
            using (var w = new StreamWriter(favPath, true))
            {
                w.WriteLine("#item=" + Encode(path)
                    + "|" + settings.Transpose
                    + "|" + string.Join(",", settings.ChordTracks.Select(t => t.ToString()).ToArray())
                    + "|" + Encode(customName)
                    + "|" + settings.VocalTrack);
            }

            LoadPlaylistNames();
            // The name handler is suppressed here, as the previous list is already saved, so
            // Preferiti is made the current playlist here.
            _loadingPlaylists = true;
            _playlistNames.SelectedItem = favName;
            _loadingPlaylists = false;
            _currentPlaylistName = favName;
            LoadCurrentPlaylist();
            SaveGlobalState();
            MessageBox.Show(this, "Brano aggiunto ai Preferiti.", "Preferiti", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Copies the existing files listed in Preferiti into a subfolder of a folder the user
        /// picks. Entries whose file is missing are left out before any dialog appears.
        /// </summary>
        private void CopyPreferiti()
        {
            string favName = "Preferiti";
            string favPath = Path.Combine(PlaylistFolder, favName + ".txt");
            if (!File.Exists(favPath))
            {
                MessageBox.Show(this, "La playlist Preferiti non esiste.", "Copia Preferiti", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var paths = new List<string>();
            foreach (string line in File.ReadAllLines(favPath))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || !trimmed.StartsWith("#item="))
                    continue;
                string itemEnc = trimmed.Substring(6);
                var parts = itemEnc.Split('|');
                if (parts.Length == 0)
                    continue;
                string itemPath = Decode(parts[0]);
                if (!string.IsNullOrEmpty(itemPath) && File.Exists(itemPath))
                    paths.Add(itemPath);
            }

            if (paths.Count == 0)
            {
                MessageBox.Show(this, "Nessun brano trovato nei Preferiti.", "Copia Preferiti", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Seleziona la cartella di destinazione";
                fbd.ShowNewFolderButton = true;
                if (fbd.ShowDialog(this) != DialogResult.OK)
                    return;

                // The Visual Basic InputBox returns an empty string on Cancel, so cancelling is
                // treated like a blank name and stops here.
                string subName = Microsoft.VisualBasic.Interaction.InputBox(
                    "Nome sottocartella per i brani Preferiti:",
                    "Copia Preferiti",
                    "Preferiti",
                    -1, -1);
                if (string.IsNullOrWhiteSpace(subName))
                    return;

                string dest = Path.Combine(fbd.SelectedPath, subName.Trim());
                if (!Directory.Exists(dest))
                {
                    try
                    {
                        Directory.CreateDirectory(dest);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "Impossibile creare la cartella:\r\n" + ex.Message,
                            "Copia Preferiti", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                int copied = 0, skipped = 0;
                foreach (string src in paths)
                {
                    // Targets are named by file name only and never overwritten. Two favourites
                    // with the same file name from different folders therefore copy only the
                    // first; the second is counted as skipped.
                    string target = Path.Combine(dest, Path.GetFileName(src));
                    try
                    {
                        if (File.Exists(target))
                        {
                            skipped++;
                            continue;
                        }
                        File.Copy(src, target);
                        copied++;
                    }
                    catch
                    {
                        skipped++;
                    }
                }

                MessageBox.Show(this,
                    "Copia completata.\r\nCopiati: " + copied + "\r\nSaltati (gia esistenti o errori): " + skipped + "\r\nCartella: " + dest,
                    "Copia Preferiti", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Renames the current playlist's file. A blank name, or one equal to the old name ignoring
        /// case, does nothing, so a change of letter case alone is not applied.
        /// </summary>
        private void RenamePlaylist()
        {
            string oldName = _currentPlaylistName;
            string name = AskText("Rinomina playlist", "Nuovo nome:", oldName);
            if (string.IsNullOrWhiteSpace(name))
                return;
            name = SafeFileName(name);
            if (string.Equals(oldName, name, StringComparison.OrdinalIgnoreCase))
                return;
            string oldPath = Path.Combine(PlaylistFolder, SafeFileName(oldName) + ".txt");
            string newPath = Path.Combine(PlaylistFolder, name + ".txt");
            if (File.Exists(newPath))
            {
                MessageBox.Show(this, "Esiste gia una playlist con questo nome.", "Playlist", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Saving first makes the moved file hold the latest contents. If no old file exists,
            // only the name changes.
            SaveCurrentPlaylist();
            if (File.Exists(oldPath))
                File.Move(oldPath, newPath);
            _currentPlaylistName = name;
            LoadPlaylistNames();
            _playlistNames.SelectedItem = name;
            SaveGlobalState();
        }

        /// <summary>
        /// Deletes the current playlist file after confirmation, without saving it first, then
        /// switches to "Principale" if that file exists, otherwise to the first file
        /// alphabetically. At least one playlist must remain.
        /// </summary>
        private void DeletePlaylist()
        {
            if (_playlistNames.Items.Count <= 1)
            {
                MessageBox.Show(this, "Deve rimanere almeno una playlist.", "Playlist", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string name = _currentPlaylistName;
            DialogResult r = MessageBox.Show(this, "Eliminare definitivamente la playlist \"" + name + "\"?", "Playlist", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes)
                return;
            string path = Path.Combine(PlaylistFolder, SafeFileName(name) + ".txt");
            if (File.Exists(path))
                File.Delete(path);
            if (string.Equals(_currentPlaylistName, name, StringComparison.OrdinalIgnoreCase))
                _currentPlaylistName = File.Exists(Path.Combine(PlaylistFolder, "Principale.txt")) ? "Principale" : Path.GetFileNameWithoutExtension(Directory.GetFiles(PlaylistFolder, "*.txt").OrderBy(f => f).FirstOrDefault() ?? "Principale");
            // LoadPlaylistNames creates the chosen name's file if needed and resets the name from
            // the selection before that list is loaded.
            LoadPlaylistNames();
            _currentPlaylistName = _playlistNames.SelectedItem.ToString();
            LoadCurrentPlaylist();
            SaveGlobalState();
        }

        /// <summary>
        /// Returns the first unused numbered name; with "Nuova Playlist1" and "Nuova Playlist2"
        /// present, it returns "Nuova Playlist3".
        /// </summary>
        private string GetNextNewPlaylistName()
        {
            Directory.CreateDirectory(PlaylistFolder);
            int i = 1;
            while (File.Exists(Path.Combine(PlaylistFolder, "Nuova Playlist" + i + ".txt")))
            {
                i++;
            }
            return "Nuova Playlist" + i;
        }

        /// <summary>
        /// Imports a vanBasco .vpl file as a new playlist named after the file. The first song is
        /// selected, and the name gets " 2", " 3" and so on while taken; for example "Party"
        /// becomes "Party 2". The dialog opens in the vanBasco VirtualStore folder when that folder
        /// exists.
        /// </summary>
        private void ImportVanBascoPlaylist()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Importa playlist vanBasco";
                dlg.Filter = "Playlist vanBasco (*.vpl)|*.vpl|Tutti i file (*.*)|*.*";
                string vanRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VirtualStore", "Program Files (x86)", "vanBasco's Karaoke Player");
                if (Directory.Exists(vanRoot))
                    dlg.InitialDirectory = vanRoot;

                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                List<string> importedPaths;
                try
                {
                    importedPaths = ReadVanBascoPlaylistPaths(dlg.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Non riesco a leggere la playlist vanBasco.\r\n\r\n" + ex.Message,
                        "Importa vanBasco", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (importedPaths.Count == 0)
                {
                    MessageBox.Show(this, "Non ho trovato brani validi nella playlist selezionata.",
                        "Importa vanBasco", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The current playlist is saved before its list is cleared and refilled with the
                // imported songs.
                SaveCurrentPlaylist();
                string newName = SafeFileName(Path.GetFileNameWithoutExtension(dlg.FileName));
                if (string.IsNullOrWhiteSpace(newName))
                    newName = "vanBasco";
                string baseName = newName;
                int suffix = 2;
                while (File.Exists(Path.Combine(PlaylistFolder, newName + ".txt")))
                {
                    newName = baseName + " " + suffix;
                    suffix++;
                }

                // _loadingPlaylistItems is held while the list is cleared and refilled. Song
                // settings are cleared too, so none from the previous playlist carry over to the
                // imported songs.
                _loadingPlaylistItems = true;
                try
                {
                    _playlist.Items.Clear();
                    _songSettings.Clear();
                    foreach (string path in importedPaths)
                        AddPlaylistPath(path);
                    if (_playlist.Items.Count > 0)
                        _playlist.SelectedIndex = 0;
                }
                finally
                {
                    _loadingPlaylistItems = false;
                }

                _currentPlaylistName = newName;
                // The name is switched before saving, so the imported songs are written to the new
                // file and the previous playlist keeps its own contents.
                SaveCurrentPlaylist();
                LoadPlaylistNames();
                _playlistNames.SelectedItem = newName;
                SaveGlobalState();
                PrepareSelectedSongScreen();

                MessageBox.Show(this, "Importati " + _playlist.Items.Count + " brani dalla playlist vanBasco.",
                    "Importa vanBasco", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Finds file paths in the raw playlist bytes without knowing its encoding. The bytes are
        /// decoded with Encoding.Default, UTF-8 and UTF-16 little-endian, and the candidates from
        /// all three are pooled. Only paths that exist and pass IsSupportedFile are kept, with
        /// duplicates ignoring case removed.
        /// </summary>
        private List<string> ReadVanBascoPlaylistPaths(string playlistPath)
        {
            byte[] bytes = File.ReadAllBytes(playlistPath);
            List<string> found = new List<string>();

            AddVanBascoPathsFromText(found, Encoding.Default.GetString(bytes));
            AddVanBascoPathsFromText(found, Encoding.UTF8.GetString(bytes));
            AddVanBascoPathsFromText(found, Encoding.Unicode.GetString(bytes));

            return found
                .Where(p => File.Exists(p) && IsSupportedFile(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Control characters and the quote, "&lt;", "&gt;" and "|" characters cannot occur in a
        /// Windows path, so each is turned into a line break and acts as a separator. Runs of them
        /// collapse because empty pieces are dropped.
        /// </summary>
        private void AddVanBascoPathsFromText(List<string> found, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            StringBuilder normalized = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c >= 32 && c != '\"' && c != '<' && c != '>' && c != '|')
                    normalized.Append(c);
                else
                    normalized.Append('\n');
            }
            string[] lines = normalized.ToString().Split(new char[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                ExtractVanBascoPathsFromLine(found, line);
            }
        }

        /// <summary>
        /// Looks for every occurrence of each supported extension. FindPathStart is asked where the
        /// path ending there begins, and the text from that start to the end of the extension
        /// becomes a candidate. Only rooted candidates not already found are kept.
        /// </summary>
        private void ExtractVanBascoPathsFromLine(List<string> found, string line)
        {
            if (line.Length < 5)
                return;

            string lower = line.ToLowerInvariant();
            string[] exts = new[] { ".mid", ".kar", ".mp3", ".wav", ".mp4", ".mpeg", ".mpg", ".avi", ".wmv" };
            foreach (string ext in exts)
            {
                int search = 0;
                while (true)
                {
                    int idx = lower.IndexOf(ext, search, StringComparison.OrdinalIgnoreCase);
                    if (idx < 0)
                        break;
                    // idx now points just past the extension. In "C:\Songs\a.kar" the match at 10
                    // gives idx 14, so a start of 0 would take the whole 14 characters.
                    idx += ext.Length;
                    int start = FindPathStart(line, idx - ext.Length);
                    if (start >= 0 && idx > start)
                    {
                        string candidate = line.Substring(start, idx - start).Trim();
                        if (Path.IsPathRooted(candidate) && !found.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                            found.Add(candidate);
                    }
                    // The next search starts after this match, so the same occurrence is not found
                    // again.
                    search = idx;
                }
            }
        }
    }
}
