/*
 * Plays the selected playlist entry, which may be a prayer or text document (optionally with its
 * own audio file), a video, an audio file with karaoke data, or a MIDI/KAR song. A MIDI/KAR song
 * plays either as a WAV rendered with the SoundFont or through the MIDI output player.
 * StartSelected picks the branch from the file path, loads the content into the lyrics, piano,
 * staff, chord and tap-sync views, sets the same seek range on the player and live windows, and
 * starts _timer. TimerTick then polls the active device, mirrors its position to the views, and
 * calls SelectNextSong when the end is reached. The shared flags _currentIsPrayer,
 * _currentIsVideo, _currentIsAudio and _currentIsSoundFontAudio, with _openedPlaylistIndex and
 * _openedSongPath, decide which device each pause, stop, restart, jump or fade acts on. Those
 * flags must be set before any of these calls runs.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Returns true only when the MIDI file was rendered to a temporary WAV, using the current
        /// SoundFont and transposition, and then opened in _audio. In that case _currentIsAudio and
        /// _currentIsSoundFontAudio are both set, so pause, seek, fade and tick logic treat the
        /// song as audio. On any false return the caller opens the MIDI player instead.
        /// </summary>
        private bool TryOpenSoundFontAudio(string midiPath)
        {
            // StartSelected clears this one-shot flag before it calls here and tests its own saved
            // copy instead.
            if (_bypassSoundFontOnce) return false;
            if (!_soundFontLiveEnabled) return false;

            // With no SoundFont path, or a path whose file is missing, the song falls back to MIDI
            // output.
            if (string.IsNullOrWhiteSpace(_soundFontPath) || !File.Exists(_soundFontPath))
            {
                WarnSoundFontOnce("SoundFont non impostato. Il brano viene eseguito con il MIDI OUT di Windows.");
                return false;
            }

            // A null or blank result from FindFluidSynth means no renderer is available, so
            // nothing can be rendered.
            if (string.IsNullOrWhiteSpace(SoundFontRenderer.FindFluidSynth()))
            {
                WarnSoundFontOnce(
                    "FluidSynth non trovato. Il brano viene eseguito con il MIDI OUT di Windows.\r\n\r\n" +
                    "Inserisci fluidsynth.exe nella cartella Tools\\FluidSynth del programma.");
                return false;
            }

            try
            {
                // Rendering runs on the UI thread, so the wait cursor covers it. The finally block
                // restores the cursor after success and failure alike.
                Cursor = Cursors.WaitCursor;
                string wavPath = SoundFontRenderer.RenderTempWav(midiPath, _soundFontPath, _transposeSemitones);
                _audio.Open(wavPath);
                _currentIsAudio = true;
                _currentIsSoundFontAudio = true;
                return true;
            }
            catch (Exception ex)
            {
                // The render or open error is reported, and both audio flags are cleared so the
                // caller's MIDI fallback starts from a non-audio state.
                WarnSoundFontOnce(ex.Message + "\r\n\r\nIl brano viene eseguito con il MIDI OUT di Windows.");
                _currentIsAudio = false;
                _currentIsSoundFontAudio = false;
                return false;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Only the first call shows a box. Once _soundFontWarningShown is set, every later message
        /// is dropped whatever its text, until other code clears the flag.
        /// </summary>
        private void WarnSoundFontOnce(string message)
        {
            if (_soundFontWarningShown) return;
            _soundFontWarningShown = true;
            MessageBox.Show(
                this,
                message,
                "SoundFont SF2",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Queues background renders of up to three MIDI/KAR entries after the selection and
        /// ignores their results. For example, with 10 items and index 8 selected, count = min(3,
        /// 10 - 8 - 1) = 1, so only item 9 is rendered. With the last item selected, count is 0 and
        /// nothing is queued.
        /// </summary>
        private void PreRenderNextPlaylistItems()
        {
            if (_playlist.Items.Count == 0) return;
            int currentIndex = _playlist.SelectedIndex;
            if (currentIndex < 0) return;
            int count = Math.Min(3, _playlist.Items.Count - currentIndex - 1);
            if (count <= 0) return;

            // The SoundFont path, transposition, index and count are copied into locals before
            // queueing, so the background loop uses the values from queue time even if the fields
            // change meanwhile.
            string sf2 = _soundFontPath;
            int transpose = _transposeSemitones;
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                for (int i = 1; i <= count; i++)
                {
                    // Each entry has its own try with an empty catch, so a missing or failing file
                    // does not stop the remaining renders.
                    try
                    {
                        PlaylistItem item = _playlist.Items[currentIndex + i] as PlaylistItem;
                        if (item == null || !File.Exists(item.Path))
                            continue;
                        string ext = Path.GetExtension(item.Path).ToLowerInvariant();
                        // Only .mid and .kar entries are rendered; audio, video and text entries
                        // are skipped.
                        if (ext != ".mid" && ext != ".kar") continue;
                        SoundFontRenderer.RenderTempWav(item.Path, sf2, transpose);
                    }
                    catch
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Compares the lower-cased extension with a fixed set; a path without an extension gives
        /// an empty string and returns false.
        /// </summary>
        private static bool IsVideoFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".mp4" || ext == ".mpeg" || ext == ".mpg" || ext == ".avi" || ext == ".wmv";
        }

        /// <summary>
        /// Opens and starts the selected entry from the beginning, unless TryResumeOpenedSelection
        /// can simply continue it. The branch order matters: prayer/text is tested first, then
        /// video, then audio, and anything else is read as a MIDI song. Any exception is shown in
        /// an error box, and state is left as far as loading got.
        /// </summary>
        private void StartSelected()
        {
            PlaylistItem item = _playlist.SelectedItem as PlaylistItem;
            if (item == null) return;

            // The bypass request is consumed here whichever branch runs. Clearing
            // _soundFontMixerWarningShown lets the mixer warning appear again for this song.
            bool bypassSoundFont = _bypassSoundFontOnce;
            _bypassSoundFontOnce = false;
            _soundFontMixerWarningShown = false;

            // In lite mode only .mid and .kar are allowed; other types show the upgrade message
            // and return before anything is stopped.
            if (AppInfo.LiteMode)
            {
                string liteExt = Path.GetExtension(item.Path).ToLowerInvariant();
                if (liteExt != ".mid" && liteExt != ".kar")
                {
                    ShowLiteUpgradeMessage("file audio, video e testi proiettati");
                    return;
                }
            }
            // A paused entry that is still open continues from its position instead of being
            // reloaded.
            if (TryResumeOpenedSelection(item))
                return;
            try
            {
                // Every device and timer is stopped and the lyrics overlays are cleared before
                // loading, so earlier media cannot keep playing under the new entry.
                _timer.Stop();
                _fadeTimer.Stop();
                _player.Stop();
                _audio.Stop();
                _video.StopVideo();
                _lyrics.SetSong(null);
                _lyrics.HidePendingTitle();
                _lyrics.ShowReadyIndicator(false);
                _lyrics.HideLiturgicalInfo();
                // Pending window messages are pumped so the cleared displays repaint before the
                // possibly slow load below.
                Application.DoEvents();
                // Recording the index and path ties later resume and pause checks to this playlist
                // position.
                _openedPlaylistIndex = _playlist.SelectedIndex;
                _currentIsPrayer = PrayerDocument.IsPrayerFile(item.Path) || IsTextPrayerFile(item.Path);
                if (_currentIsPrayer)
                {
                    PrayerDocument prayer = LoadPrayerOrTextDocument(item.Path);
                    _song = null;
                    _openedSongPath = item.Path;
                    _currentIsAudio = false;
                    _currentIsVideo = false;
                    string prayerTitle = GetEffectiveTitle(item, prayer.Title);
                    _title.Text = prayerTitle;
                    _playerWindow.SetTitle(prayerTitle);
                    _liveWindow.SetTitle(prayerTitle);
                    // The default is 1000 ms. When the prayer has its own audio, the audio length
                    // is used, but never less than 1000. TimerTick only auto-advances when the
                    // maximum is above 1000, so a prayer without audio never ends on its own.
                    int prayerLengthMs = 1000;
                    if (!string.IsNullOrWhiteSpace(prayer.AudioPath) && File.Exists(prayer.AudioPath))
                    {
                        _audio.Open(prayer.AudioPath);
                        prayerLengthMs = Math.Max(1000, _audio.Length());
                    }
                    SetSeekMaximum(prayerLengthMs);
                    SetSeekValue(0);
                    _lastAudioPositionMs = 0;
                    ResetSeekTimeLabels();
                    _lyrics.SetPrayerDocument(prayer);
                    _piano.SetSong(null);
                    _staff.SetSong(null);
                    // Without audio the prayer counts as not playing, and TogglePause then pages
                    // through it instead.
                    _playing = _audio.IsOpened;
                    ShowPlayer();
                    ShowLyrics();
                    if (_audio.IsOpened)
                    {
                        _audio.Play();
                        _timer.Start();
                    }
                    SaveState();
                    return;
                }
                // Videos play in the separate _video window, and no song data is loaded.
                _currentIsVideo = IsVideoFile(item.Path);
                if (_currentIsVideo)
                {
                    _song = null;
                    _openedSongPath = item.Path;
                    _currentIsAudio = false;
                    string videoTitle = GetEffectiveTitle(item, Path.GetFileNameWithoutExtension(item.Path));
                    _title.Text = videoTitle;
                    _playerWindow.SetTitle(videoTitle);
                    _liveWindow.SetTitle(videoTitle);
                    _lyrics.SetSong(null);
                    _video.OpenVideo(item.Path);
                    // The length is floored at 1000 ms, and TimerTick raises the maximum later if
                    // the video reports a longer length.
                    SetSeekMaximum(Math.Max(1000, _video.LengthVideo()));
                    SetSeekValue(0);
                    _lastAudioPositionMs = 0;
                    ShowPlayer();
                    if (!_video.Visible) _video.Show();
                    else _video.Activate();
                    _video.PlayVideo();
                    _playing = true;
                    _timer.Start();
                    SaveState();
                    return;
                }
                // For audio files, AudioKaraokeLoader supplies title and lyrics timing, while
                // _audio produces the sound.
                _currentIsAudio = IsAudioFile(item.Path);
                _currentIsSoundFontAudio = false;
                if (_currentIsAudio)
                {
                    _song = AudioKaraokeLoader.Load(item.Path);
                    _audio.Open(item.Path);
                    // The volume is chosen per file path before playback starts.
                    _audio.SetVolume(GetAutoVolumeForAudioPath(item.Path));
                    _openedSongPath = item.Path;
                    int audioLengthMs = _audio.Length();
                    SetSeekMaximum(Math.Max(1000, audioLengthMs));
                    SetSeekValue(0);
                    _lastAudioPositionMs = 0;
                    string audioTitle = GetEffectiveTitle(item, _song.Title);
                    _title.Text = audioTitle;
                    _playerWindow.SetTitle(audioTitle);
                    _liveWindow.SetTitle(audioTitle);
                    _lyrics.SetSong(_song);
                    UpdateTempoDisplay(0);
                    _lyrics.HidePendingTitle();
                    _lyrics.HideLiturgicalInfo();
                    _piano.SetSong(null);
                    _staff.SetSong(null);
                    _tapSync.SetSong(_song, item.Path);
                    // The flag is raised only while the chords load, and finally clears it even if
                    // SetSong throws.
                    _loadingSongSettings = true;
                    try
                    {
                        _chords.SetSong(_song);
                    }
                    finally
                    {
                        _loadingSongSettings = false;
                    }
                    ShowPlayer();
                    ShowLyrics();
                    _audio.Play();
                    _playing = true;
                    _timer.Start();
                    SaveState();
                    return;
                }
                _currentIsAudio = false;
                _currentIsSoundFontAudio = false;
                // MIDI/KAR branch: stored per-song settings are applied right after reading,
                // before titles and views are filled.
                _song = _reader.Read(item.Path);
                ApplyStoredSongSettings(item.Path);
                _openedSongPath = item.Path;
                ApplyAutoVolumeForSong(item.Path, _song);
                string title = GetEffectiveTitle(item, _song.Title);
                _title.Text = title;
                _playerWindow.SetTitle(title);
                _liveWindow.SetTitle(title);
                _lyrics.SetSong(_song);
                _lyrics.HidePendingTitle();
                _lyrics.HideLiturgicalInfo();
                _piano.SetSong(_song);
                _staff.SetSong(_song);
                // The suppression flag is raised only around the output's SetSong and is cleared
                // in finally.
                _suppressSoundFontMixerWarning = true;
                try
                {
                    _output.SetSong(_song, item.Path, GetCurrentVocalTrack());
                }
                finally
                {
                    _suppressSoundFontMixerWarning = false;
                }
                _tapSync.SetSong(_song, item.Path);
                _loadingSongSettings = true;
                try
                {
                    _chords.SetSong(_song);
                    ApplyStoredChordTracks(item.Path);
                }
                finally
                {
                    _loadingSongSettings = false;
                }
                // Messages are pumped again so the views repaint before the possibly long
                // SoundFont render.
                Application.DoEvents();
                // bypassSoundFont is the copy saved on entry, because the field was already
                // cleared.
                bool sf2Open = !bypassSoundFont && TryOpenSoundFontAudio(item.Path);
                if (!sf2Open)
                {
                    // MIDI fallback: choose the device, open the file, set expression to the full
                    // 127, then apply the playback controls.
                    _player.SetDevice(_midiDeviceId);
                    _player.Open(item.Path);
                    _player.SetExpressionVolume(127);
                    ApplyMidiPlaybackControls();
                }
                else
                {
                    // The SoundFont WAV plays at the stored automatic audio volume, not at a
                    // volume chosen per path.
                    _audio.SetVolume(_autoAudioVolume);
                }
                _fadeVolume = 127;
                // For a SoundFont WAV, the seek range is the song's musical length, not the WAV's
                // own length. TimerTick and ExecuteJumpBy clamp SoundFont positions to this
                // maximum.
                int lengthMs = sf2Open ? GetSongMusicalLengthMs(_song) : _player.Length();
                SetSeekMaximum(Math.Max(1000, lengthMs));
                SetSeekValue(0);
                _lastAudioPositionMs = 0;
                UpdateTempoDisplay(0);
                ShowPlayer();
                ShowLyrics();
                if (sf2Open) _audio.Play();
                else _player.Play();
                _playing = true;
                _timer.Start();
                SaveState();
                // Pre-rendering starts only after a successful SoundFont start.
                if (sf2Open) PreRenderNextPlaylistItems();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "MelraFen 2026", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true only when nothing is playing, the selection has the same index and the same
        /// path (ignoring case) as the opened entry, and the matching device is still open. It then
        /// continues from the device's current position. A prayer without audio always returns
        /// false. So does a MIDI song while SoundFont live mode is on, which forces StartSelected
        /// to rebuild it.
        /// </summary>
        private bool TryResumeOpenedSelection(PlaylistItem item)
        {
            if (item == null || _playing) return false;
            if (_playlist.SelectedIndex != _openedPlaylistIndex) return false;
            if (!string.Equals(_openedSongPath, item.Path, StringComparison.OrdinalIgnoreCase)) return false;

            if (_currentIsVideo)
            {
                if (!_video.IsOpened) return false;
                _video.PlayVideo();
                _playing = true;
                _timer.Start();
                ShowPlayer();
                return true;
            }
            if (_currentIsPrayer && _audio.IsOpened)
            {
                _audio.Play();
                _playing = true;
                _timer.Start();
                ShowPlayer();
                ShowLyrics();
                return true;
            }
            if (_currentIsPrayer) return false;
            if (_currentIsAudio)
            {
                if (!_audio.IsOpened) return false;
                _audio.Play();
                _playing = true;
                _timer.Start();
                ShowPlayer();
                ShowLyrics();
                return true;
            }
            // MIDI resumes only when SoundFont live is off. With it on, the song is reloaded, so
            // the render path is taken again.
            if (_player.IsOpened && !_soundFontLiveEnabled)
            {
                _player.Play();
                _playing = true;
                _timer.Start();
                ShowPlayer();
                ShowLyrics();
                return true;
            }

            return false;
        }

        /// <summary>
        /// A selection that differs in index or path from the opened one is started instead of
        /// paused. For a prayer without audio the key turns a page. Pausing leaves _timer running,
        /// but TimerTick requires _playing before it advances, so a paused entry never skips ahead.
        /// </summary>
        private void TogglePause()
        {
            PlaylistItem item = _playlist.SelectedItem as PlaylistItem;
            if (item == null || _playlist.SelectedIndex != _openedPlaylistIndex || !string.Equals(_openedSongPath, item.Path, StringComparison.OrdinalIgnoreCase))
            {
                StartSelected();
                return;
            }
            if (_currentIsVideo)
            {
                if (!_video.IsOpened) { StartSelected(); return; }
                if (_playing) { _video.PauseVideo(); _playing = false; }
                else { _video.PlayVideo(); _playing = true; _timer.Start(); }
                return;
            }
            if (_currentIsPrayer && _audio.IsOpened)
            {
                if (_playing) { _audio.Pause(); _playing = false; }
                else { _audio.Play(); _playing = true; _timer.Start(); }
                return;
            }
            if (_currentIsPrayer)
            {
                StepPrayerPage();
                return;
            }
            if (_currentIsAudio)
            {
                if (!_audio.IsOpened) { StartSelected(); return; }
                if (_playing) { _audio.Pause(); _playing = false; }
                else { _audio.Play(); _playing = true; _timer.Start(); }
                return;
            }
            if (!_player.IsOpened) { StartSelected(); return; }
            if (_playing) { _player.Pause(); _playing = false; }
            else { _player.Play(); _playing = true; _timer.Start(); }
        }

        /// <summary>
        /// Stops the active device and resets the seek display to 0 without clearing the opened
        /// entry. _timer keeps running. Only the song branch resets the lyrics position, and it
        /// sets expression back to 127, so a stop in the middle of a fade does not leave MIDI
        /// output silent.
        /// </summary>
        private void StopSong()
        {
            _fadeTimer.Stop();
            if (_currentIsPrayer)
            {
                if (_audio.IsOpened) _audio.Stop();
                _playing = false;
                SetSeekValue(0);
                ResetSeekTimeLabels();
                UpdateLiturgicalInfoProjection();
                UpdateReadyIndicatorProjection();
            }
            else if (_currentIsVideo)
            {
                _video.StopVideo();
                _playing = false;
                SetSeekValue(0);
                ResetSeekTimeLabels();
                UpdateLiturgicalInfoProjection();
                UpdateReadyIndicatorProjection();
            }
            else
            {
                if (_currentIsAudio) _audio.Stop();
                else
                {
                    _player.Stop();
                    _player.SetExpressionVolume(127);
                }
                _fadeVolume = 127;
                _playing = false;
                SetSeekValue(0);
                ResetSeekTimeLabels();
                _lyrics.UpdatePosition(0);
                UpdateTempoDisplay(0);
                UpdateLiturgicalInfoProjection();
                UpdateReadyIndicatorProjection();
            }
        }

        /// <summary>
        /// Both windows always get the same maximum; TimerTick and ExecuteJumpBy read it back from
        /// _playerWindow.
        /// </summary>
        private void SetSeekMaximum(int value)
        {
            _playerWindow.SeekMaximum = value;
            _liveWindow.SeekMaximum = value;
        }

        private void SetSeekValue(int value)
        {
            _playerWindow.SeekValue = value;
            _liveWindow.SeekValue = value;
        }

        private void ResetSeekTimeLabels()
        {
            _playerWindow.ResetTimeLabels();
            _liveWindow.ResetTimeLabels();
        }

        /// <summary>
        /// Plays from position 0 on the active device; the fade is cancelled first. For a prayer
        /// the page is moved by -9999 to step back toward the start. If the video, audio or MIDI
        /// device is no longer open, a full StartSelected is done instead.
        /// </summary>
        private void RestartSong()
        {
            _fadeTimer.Stop();
            if (_currentIsPrayer)
            {
                if (_audio.IsOpened)
                {
                    _audio.Seek(0);
                    _audio.Play();
                    _playing = true;
                    _timer.Start();
                }
                _lyrics.MovePrayerPage(-9999);
            }
            else if (_currentIsVideo)
            {
                if (!_video.IsOpened) { StartSelected(); return; }
                _video.SeekVideo(0);
                _video.PlayVideo();
                _playing = true;
                _timer.Start();
            }
            else if (_currentIsAudio)
            {
                if (!_audio.IsOpened) { StartSelected(); return; }
                _audio.Seek(0);
                _audio.Play();
                _playing = true;
                _timer.Start();
                _lyrics.UpdatePosition(0);
            }
            else if (!_player.IsOpened) { StartSelected(); return; }
            else
            {
                // Resetting expression and _fadeVolume undoes any partial fade before playback
                // starts again.
                _player.SetExpressionVolume(127);
                _fadeVolume = 127;
                _player.Seek(0, false);
                _player.Play();
                _playing = true;
                _timer.Start();
                _lyrics.UpdatePosition(0);
            }
        }

        /// <summary>
        /// Combines rapid jumps. Each call adds to _pendingJumpMs, clamps the sum to ±60000 and
        /// restarts _jumpTimer, so only the total is applied when the timer fires. For example,
        /// three Right presses of +10000 within one interval give a single +30000 jump, and seven
        /// presses stop at +60000. When no audio, video or MIDI device applies, the jump runs at
        /// once.
        /// </summary>
        private void JumpBy(int deltaMs)
        {
            if (_currentIsAudio || _currentIsVideo || _player.IsOpened)
            {
                _pendingJumpMs += deltaMs;
                _pendingJumpMs = Math.Max(-60000, Math.Min(60000, _pendingJumpMs));
                _jumpTimer.Stop();
                _jumpTimer.Start();
            }
            else
            {
                ExecuteJumpBy(deltaMs);
            }
        }

        /// <summary>
        /// Fires once per burst: it stops itself and clears the pending sum before applying it, and
        /// a sum of zero does nothing.
        /// </summary>
        private void JumpTimerTick(object sender, EventArgs e)
        {
            _jumpTimer.Stop();
            int delta = _pendingJumpMs;
            _pendingJumpMs = 0;
            if (delta != 0) ExecuteJumpBy(delta);
        }

        /// <summary>
        /// For prayers only the sign matters: a negative delta goes back one page, otherwise one
        /// page forward. Moving forward at the last page selects the next song. For media, the
        /// target is clamped to [0, length]; at 5000 ms, a delta of -10000 gives 0.
        /// </summary>
        private void ExecuteJumpBy(int deltaMs)
        {
            if (_currentIsPrayer)
            {
                if (deltaMs < 0)
                {
                    _lyrics.MovePrayerPage(-1);
                }
                else
                {
                    if (!_lyrics.MovePrayerPage(1) && !_lyrics.HasMorePrayerPages)
                    {
                        SelectNextSong();
                    }
                }
            }
            else if (_currentIsVideo)
            {
                if (!_video.IsOpened) return;
                int target = Math.Max(0, Math.Min(_video.LengthVideo(), _video.PositionVideo() + deltaMs));
                _video.SeekVideo(target);
                if (_playing) _video.PlayVideo();
                SetSeekValue(target);
            }
            else if (_currentIsAudio)
            {
                if (!_audio.IsOpened) return;
                // SoundFont audio is clamped to the seek maximum, which is the musical length,
                // rather than to the WAV length.
                int maxMs = _currentIsSoundFontAudio ? _playerWindow.SeekMaximum : _audio.Length();
                int target = Math.Max(0, Math.Min(maxMs, _audio.Position() + deltaMs));
                _audio.Seek(target);
                // Play is called again only if playback was running, so a paused entry stays
                // paused after the seek.
                if (_playing) _audio.Play();
                SetSeekValue(target);
                _lyrics.UpdatePosition(target);
                if (_song != null)
                {
                    UpdateSecondaryWindowsPosition(target);
                }
                ScheduleAudioSeekRealignment();
            }
            else
            {
                if (!_player.IsOpened) return;
                int target = Math.Max(0, Math.Min(_player.Length(), _player.Position() + deltaMs));
                _player.Seek(target);
                SetSeekValue(target);
                _lyrics.UpdatePosition(target);
                UpdateSecondaryWindowsPosition(target);
            }
        }

        private bool StepPrayerPage()
        {
            return StepPrayerPage(true);
        }

        /// <summary>
        /// Returns false at once when no prayer text is visible, which lets key handlers fall back
        /// to play or pause. Otherwise it moves one page, and at the last page with advancePastEnd
        /// it selects the next song. The result is true whenever the page moved or prayer mode is
        /// still on, so Enter and Space are taken while a prayer is shown even if nothing moved.
        /// </summary>
        private bool StepPrayerPage(bool advancePastEnd)
        {
            if (!IsPrayerTextCurrentlyVisible(_lyrics)) return false;
            bool moved = _lyrics.MovePrayerPage(1);
            if (!moved && !_lyrics.HasMorePrayerPages && advancePastEnd)
            {
                SelectNextSong();
            }
            KeepLyricsInFrontIfFullScreen();
            return moved || _lyrics.IsPrayerMode;
        }

        /// <summary>
        /// Polls the active device on each tick. The seek bar follows the position unless the user
        /// is dragging it (_seeking). For songs, lyrics, tempo and the secondary windows also
        /// follow, except while the tap-sync window is visible. The end is detected within 100 ms
        /// of the maximum, and only when the maximum is above 1000, so the 1000 ms placeholder
        /// never triggers it. The device is then stopped and SelectNextSong is called.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            if (_currentIsPrayer && _audio.IsOpened)
            {
                int prayerPos = _audio.Position();
                if (!_seeking) SetSeekValue(prayerPos);
                if (_playing && prayerPos >= _playerWindow.SeekMaximum - 100 && _playerWindow.SeekMaximum > 1000)
                {
                    _timer.Stop();
                    _audio.Stop();
                    _playing = false;
                    SelectNextSong();
                }
            }
            else if (_currentIsVideo)
            {
                if (!_video.IsOpened) return;
                int videoLength = _video.LengthVideo();
                // The seek maximum only grows here, to the video length once the video reports one
                // longer than the initial value.
                if (videoLength > _playerWindow.SeekMaximum) SetSeekMaximum(videoLength);
                int position = _video.PositionVideo();
                if (!_seeking) SetSeekValue(position);
                if (_playing && position >= _playerWindow.SeekMaximum - 100 && _playerWindow.SeekMaximum > 1000)
                {
                    _timer.Stop();
                    _video.StopVideo();
                    _playing = false;
                    SelectNextSong();
                }
            }
            else if (_currentIsAudio)
            {
                if (!_audio.IsOpened) return;
                int position = _audio.Position();
                // SoundFont positions are capped at the musical length, so a WAV that runs longer
                // never pushes the display past the maximum.
                int displayPosition = _currentIsSoundFontAudio
                    ? Math.Min(position, _playerWindow.SeekMaximum)
                    : position;
                if (!_seeking) SetSeekValue(displayPosition);
                _lyrics.UpdatePosition(displayPosition);
                UpdateTempoDisplay(displayPosition);
                if (_song != null && !_tapSync.Visible)
                {
                    UpdateSecondaryWindowsPosition(displayPosition);
                }
                // Audio counts as ended when one of three things is true. The position is within
                // 100 ms of the maximum; PlayState returns 8; or PlayState returns 1 while the
                // highest position seen so far is within 800 ms of the maximum. For example, with
                // a 180000 ms maximum, a peak of 179300 followed by state 1 ends the song.
                int state = _audio.PlayState();
                bool ended = displayPosition >= _playerWindow.SeekMaximum - 100 && _playerWindow.SeekMaximum > 1000;
                ended = ended || (state == 8) || (state == 1 && _lastAudioPositionMs >= _playerWindow.SeekMaximum - 800 && _playerWindow.SeekMaximum > 1000);
                // The peak only rises here; StartSelected and the seek paths reset it to 0.
                _lastAudioPositionMs = Math.Max(_lastAudioPositionMs, displayPosition);
                if (_playing && ended)
                {
                    _timer.Stop();
                    _audio.Stop();
                    _playing = false;
                    SelectNextSong();
                }
            }
            else
            {
                if (!_player.IsOpened) return;
                int position = _player.Position();
                if (!_seeking) SetSeekValue(position);
                _lyrics.UpdatePosition(position);
                UpdateTempoDisplay(position);
                if (!_tapSync.Visible)
                {
                    UpdateSecondaryWindowsPosition(position);
                }
                if (_playing && position >= _playerWindow.SeekMaximum - 100 && _playerWindow.SeekMaximum > 1000)
                {
                    _timer.Stop();
                    _player.Stop();
                    _playing = false;
                    SelectNextSong();
                }
            }
        }

        /// <summary>
        /// Does nothing with no selection or at the last item. Setting _openedPlaylistIndex to -1
        /// makes the new selection count as not opened, so TryResumeOpenedSelection and TogglePause
        /// load it fresh. With autoplay off, only the display is prepared.
        /// </summary>
        private void SelectNextSong()
        {
            if (_playlist.SelectedIndex >= 0 && _playlist.SelectedIndex + 1 < _playlist.Items.Count)
            {
                _playlist.SelectedIndex += 1;
                _openedPlaylistIndex = -1;
                if (_autoPlayEnabled)
                {
                    StartSelected();
                }
                else
                {
                    PrepareSelectedSongScreen();
                    KeepLyricsInFrontIfFullScreen();
                    FocusPlaylistSelectionSoon();
                }
                SaveState();
            }
        }

        /// <summary>
        /// The focus change is deferred with BeginInvoke until current message handling ends. The
        /// conditions are checked again inside because the window may have been hidden or
        /// minimized, or the list emptied, in the meantime.
        /// </summary>
        private void FocusPlaylistSelectionSoon()
        {
            if (!Visible || WindowState == FormWindowState.Minimized || _playlist.Items.Count == 0) return;
            BeginInvoke((Action)delegate
            {
                if (!Visible || WindowState == FormWindowState.Minimized || _playlist.Items.Count == 0) return;
                if (_playlist.SelectedIndex < 0) _playlist.SelectedIndex = 0;
                _playlist.Focus();
            });
        }

        /// <summary>
        /// Only a visible full-screen lyrics window is brought to the front again.
        /// </summary>
        private void KeepLyricsInFrontIfFullScreen()
        {
            if (!_lyrics.Visible || !_lyrics.IsFullScreen) return;
            _lyrics.Show();
            _lyrics.Activate();
            _lyrics.BringToFront();
        }

        /// <summary>
        /// Starts a fade only when a device is open and playing; otherwise it jumps straight to the
        /// next song. Audio starts from 100 and MIDI from 127, matching the level each branch of
        /// FadeTimerTick restores at the end. SoundFont songs count as audio here.
        /// </summary>
        private void StartFadeNext()
        {
            if (_currentIsAudio)
            {
                if (!_audio.IsOpened || !_playing)
                {
                    SelectNextSong();
                    return;
                }
                _fadeVolume = 100;
                _fadeTimer.Stop();
                _fadeTimer.Start();
                return;
            }

            if (!_player.IsOpened || !_playing)
            {
                SelectNextSong();
                return;
            }
            _fadeVolume = 127;
            _fadeTimer.Stop();
            _fadeTimer.Start();
        }

        /// <summary>
        /// Each tick lowers audio by 7 or MIDI expression by 8. From 100, audio reaches zero or
        /// less on tick 15 (100 - 7*14 = 2, then -5). From 127, MIDI gets there on tick 16 (127 -
        /// 8*15 = 7, then -1). At that point the level is zeroed, the device is stopped and full
        /// level is restored so the next song is not silent, and the next entry is selected.
        /// </summary>
        private void FadeTimerTick(object sender, EventArgs e)
        {
            if (_currentIsAudio)
            {
                _fadeVolume -= 7;
                if (_fadeVolume > 0)
                {
                    _audio.SetVolume(_fadeVolume);
                }
                else
                {
                    _fadeTimer.Stop();
                    _audio.SetVolume(0);
                    _audio.Stop();
                    _audio.SetVolume(100);
                    _fadeVolume = 127;
                    _playing = false;
                    _timer.Stop();
                    SetSeekValue(0);
                    SelectNextSong();
                }
                return;
            }

            _fadeVolume -= 8;
            if (_fadeVolume > 0)
            {
                _player.SetExpressionVolume(_fadeVolume);
            }
            else
            {
                _fadeTimer.Stop();
                _player.SetExpressionVolume(0);
                _player.Stop();
                _player.SetExpressionVolume(127);
                _fadeVolume = 127;
                _playing = false;
                _timer.Stop();
                SetSeekValue(0);
                SelectNextSong();
            }
        }

        /// <summary>
        /// Shows the selected entry's title and content without opening or starting any device, and
        /// leaves _openedPlaylistIndex unchanged. The _currentIs flags are set to the selection's
        /// file type here. Any failure is swallowed, and the catch only hides the pending title and
        /// the ready indicator.
        /// </summary>
        private void PrepareSelectedSongScreen()
        {
            PlaylistItem item = _playlist.SelectedItem as PlaylistItem;
            if (item == null || !File.Exists(item.Path)) return;

            try
            {
                _currentIsAudio = IsAudioFile(item.Path);
                _currentIsPrayer = PrayerDocument.IsPrayerFile(item.Path) || IsTextPrayerFile(item.Path);
                _currentIsVideo = IsVideoFile(item.Path);
                if (_currentIsPrayer)
                {
                    PrayerDocument prayer = LoadPrayerOrTextDocument(item.Path);
                    _song = null;
                    string title = GetEffectiveTitle(item, prayer.Title);
                    _title.Text = title;
                    _playerWindow.SetTitle(title);
                    _liveWindow.SetTitle(title);
                    int prayerLengthMs = 1000;
                    if (!string.IsNullOrWhiteSpace(prayer.AudioPath) && File.Exists(prayer.AudioPath))
                    {
                        prayerLengthMs = 1000;
                    }
                    SetSeekMaximum(prayerLengthMs);
                    SetSeekValue(0);
                    ResetSeekTimeLabels();
                    _lyrics.SetPrayerDocument(prayer);
                    UpdateReadyIndicatorProjection();
                    _piano.SetSong(null);
                    _staff.SetSong(null);
                    _chords.SetSong(null);
                    _tapSync.SetSong(null, null);
                    _lyrics.HidePendingTitle();
                    UpdateLiturgicalInfoProjection();
                    UpdateCompactChords();
                    return;
                }
                if (_currentIsVideo)
                {
                    _song = null;
                    string title = GetEffectiveTitle(item, Path.GetFileNameWithoutExtension(item.Path));
                    _title.Text = title;
                    _playerWindow.SetTitle(title);
                    _liveWindow.SetTitle(title);
                    SetSeekValue(0);
                    ResetSeekTimeLabels();
                    _lyrics.SetSong(null);
                    UpdateReadyIndicatorProjection();
                    _piano.SetSong(null);
                    _staff.SetSong(null);
                    _chords.SetSong(null);
                    _tapSync.SetSong(null, null);
                    return;
                }
                // Audio files use the karaoke loader and everything else the MIDI reader. Piano
                // and staff get the song only when it is not an audio file.
                _song = IsAudioFile(item.Path) ? AudioKaraokeLoader.Load(item.Path) : _reader.Read(item.Path);
                ApplyStoredSongSettings(item.Path);
                string nextTitle = GetEffectiveTitle(item, _song.Title);
                _title.Text = nextTitle;
                _playerWindow.SetTitle(nextTitle);
                _liveWindow.SetTitle(nextTitle);
                SetSeekValue(0);
                _lyrics.SetSong(_song);
                UpdateReadyIndicatorProjection();
                _piano.SetSong(IsAudioFile(item.Path) ? null : _song);
                _staff.SetSong(IsAudioFile(item.Path) ? null : _song);
                // The tap-sync view is replaced only when it holds no tap data, or holds data for
                // this same path, so taps recorded for another song are kept.
                if (!_tapSync.HasTapData || _tapSync.IsForPath(item.Path))
                {
                    _tapSync.SetSong(_song, item.Path);
                }
                _loadingSongSettings = true;
                try
                {
                    _chords.SetSong(_song);
                    ApplyStoredChordTracks(item.Path);
                }
                finally
                {
                    _loadingSongSettings = false;
                }
                // The upcoming title is shown on the lyrics window only when title preview is
                // enabled.
                if (_titlePreviewVisible) _lyrics.ShowPendingTitle(nextTitle);
                else _lyrics.HidePendingTitle();
                UpdateLiturgicalInfoProjection();
                UpdateReadyIndicatorProjection();
                UpdateCompactChords();
                QueueSoundFontPreloadAroundSelection();
            }
            catch
            {
                _lyrics.HidePendingTitle();
                _lyrics.ShowReadyIndicator(false);
                UpdateLiturgicalInfoProjection();
            }
        }

        /// <summary>
        /// Moves the selected item by delta positions and keeps it selected. A move past either end
        /// is ignored; index 0 with delta -1 gives target -1 and returns.
        /// </summary>
        private void MoveSelected(int delta)
        {
            int index = _playlist.SelectedIndex;
            int target = index + delta;
            if (index < 0 || target < 0 || target >= _playlist.Items.Count) return;
            object item = _playlist.Items[index];
            _playlist.Items.RemoveAt(index);
            _playlist.Items.Insert(target, item);
            _playlist.SelectedIndex = target;
            SaveState();
        }

        /// <summary>
        /// After removal the selection goes to the item that took the removed one's place, or to
        /// the new last item; removing index 4 of 5 selects index 3.
        /// </summary>
        private void RemoveSelected()
        {
            int index = _playlist.SelectedIndex;
            if (index < 0) return;
            _playlist.Items.RemoveAt(index);
            if (_playlist.Items.Count > 0) _playlist.SelectedIndex = Math.Min(index, _playlist.Items.Count - 1);
            SaveState();
        }

        /// <summary>
        /// Only after confirmation, it stops playback and clears the list and stored per-song
        /// settings. The opened index and path are also reset, so nothing can resume afterwards.
        /// </summary>
        private void RemoveAllPlaylistItems()
        {
            if (_playlist.Items.Count == 0) return;
            if (MessageBox.Show(this, "Togliere tutti i brani dalla playlist?", "Playlist", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            StopSong();
            _playlist.Items.Clear();
            _songSettings.Clear();
            _song = null;
            _openedPlaylistIndex = -1;
            _openedSongPath = null;
            _title.Text = "Nessun MIDI caricato";
            _playerWindow.SetTitle("Nessun MIDI caricato");
            _lyrics.SetSong(null);
            _lyrics.HidePendingTitle();
            SaveState();
        }

        /// <summary>
        /// Opens the editor modally, preloaded with the selected prayer document or text file. On
        /// OK with a saved path equal to the current item's path (ignoring case), the entry is
        /// replaced in place so its display name is refreshed. Any other saved path is added at the
        /// end and selected, and then the screen is prepared.
        /// </summary>
        private void ShowPrayerEditor()
        {
            if (AppInfo.LiteMode)
            {
                ShowLiteUpgradeMessage("editor testi e presentazioni");
                return;
            }
            using (PrayerEditorForm form = new PrayerEditorForm())
            {
                form.TopMost = true;
                PlaylistItem item = _playlist.SelectedItem as PlaylistItem;
                if (item != null && PrayerDocument.IsPrayerFile(item.Path))
                {
                    form.LoadDocument(item.Path);
                }
                else if (item != null && IsTextPrayerFile(item.Path))
                {
                    form.LoadTextFile(item.Path);
                }
                if (form.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(form.SavedPath)) return;
                int selected = _playlist.SelectedIndex;
                if (item != null && string.Equals(item.Path, form.SavedPath, StringComparison.OrdinalIgnoreCase) && selected >= 0)
                {
                    _playlist.Items[selected] = new PlaylistItem(form.SavedPath, GetDisplayNameForPath(form.SavedPath));
                    _playlist.SelectedIndex = selected;
                }
                else
                {
                    AddPlaylistPath(form.SavedPath);
                    _playlist.SelectedIndex = _playlist.Items.Count - 1;
                }
                PrepareSelectedSongScreen();
                SaveState();
            }
        }

        /// <summary>
        /// Enter turns a prayer page or starts the entry; Space turns a page or toggles pause. The
        /// key is suppressed so the list box does not act on it. Focus returns to the list later
        /// through BeginInvoke, because the action may have activated another window.
        /// </summary>
        private void PlaylistKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                if (!StepPrayerPage()) StartSelected();
                BeginInvoke((Action)delegate
                {
                    if (_playlist.Items.Count > 0) _playlist.Focus();
                });
                return;
            }
            if (e.KeyCode == Keys.Space)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                if (!StepPrayerPage()) TogglePause();
                BeginInvoke((Action)delegate
                {
                    if (_playlist.Items.Count > 0) _playlist.Focus();
                });
            }
        }

        private void FolderFilesKeyDown(object sender, KeyEventArgs e)
        {
            // Enter adds the highlighted folder file, and the key press is suppressed.
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                AddSelectedFolderFile();
            }
        }

        /// <summary>
        /// Enter and Space are taken only when StepPrayerPage reports a prayer; otherwise no later
        /// branch matches them and they pass on. Left and Right jump 10000 ms through JumpBy, so
        /// repeated presses add up. Plus and minus change the transposition by one step.
        /// </summary>
        private void MainFormKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) && StepPrayerPage())
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Left)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                JumpBy(-10000);
            }
            else if (e.KeyCode == Keys.Right)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                JumpBy(10000);
            }
            else if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                ChangeTranspose(1);
            }
            else if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                ChangeTranspose(-1);
            }
        }

        /// <summary>
        /// The single-instance message brings the windows forward and is not passed to the base
        /// handler; every other message gets default handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == SingleInstanceMessenger.BringToFrontMessageId)
            {
                BringMelraFenToFront();
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Restores the windows, shows the player window if hidden, and un-minimizes it before
        /// activating, so Activate acts on a visible, normal window.
        /// </summary>
        private void BringMelraFenToFront()
        {
            RestoreWindowsAfterPlayer();
            if (!_playerWindow.Visible) _playerWindow.Show();
            if (_playerWindow.WindowState == FormWindowState.Minimized) _playerWindow.WindowState = FormWindowState.Normal;
            _playerWindow.Activate();
        }
    }
}
