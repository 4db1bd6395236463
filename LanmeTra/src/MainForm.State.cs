using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// Saved state, playlists, window helpers and the members that drive the player's mix.
    /// Everything is kept under LocalApplicationData\ProductName, beside the licence: a key=value
    /// settings file, the custom song names and the Playlist folder.
    /// </summary>
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// The tracks the chord window's "Audio" switches leave audible among those it lists;
        /// null means all.
        /// </summary>
        private List<int> _audibleTracks;

        private static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.ProductName); }
        }

        private string PlaylistFolder
        {
            get { return Path.Combine(DataFolder, "Playlist"); }
        }

        private static string SettingsPath
        {
            get { return Path.Combine(DataFolder, "MelraFen2026.settings"); }
        }

        private static string CustomNamesPath
        {
            get { return Path.Combine(DataFolder, "MelraFen2026.customnames"); }
        }

        private void SaveState()
        {
            SaveCurrentPlaylist();
            SaveGlobalState();
        }

        private void SaveGlobalState()
        {
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "folder", _currentFolder },
                { "playlist", _currentPlaylistName },
                { "midiDevice", _midiDeviceId.ToString() },
                { "soundFont", _soundFontPath },
                { "soundFontLive", Flag(_soundFontLiveEnabled) },
                { "transpose", _transposeSemitones.ToString() },
                { "chordNameMode", _chords.NameMode.ToString() },
                { "fontStep", _lyricsFontScaleStep.ToString() },
                { "titlePreview", Flag(_titlePreviewVisible) },
                { "introOutro", Flag(_introOutroVisible) },
                { "liturgicalInfo", Flag(_liturgicalInfoVisible) },
                { "psalms", Flag(_psalmsEnabled) },
                { "compactChords", Flag(_compactChordsVisible) },
                { "graphicKaraoke", Flag(_graphicKaraokeEnabled) },
                { "autoVolume", Flag(_autoVolumeEnabled) },
                { "vocalCut", Flag(_vocalCutEnabled) },
                { "autoPlay", Flag(_autoPlayEnabled) },
                { "layoutScale", _layoutScalePercent.ToString() },
                { "lyricsMode", _lyrics.Mode.ToString() },
                { "lyricsColor", _lyrics.SungColorName },
                { "bounds.main", FormatBounds(GetNormalBounds(this)) },
                { "bounds.player", FormatBounds(GetNormalBounds(_playerWindow)) },
                { "bounds.lyrics", FormatBounds(_lyrics.CompactBounds) }
            };
            foreach (KeyValuePair<string, Form> window in OtherSavedWindows()) values["bounds." + window.Key] = FormatBounds(GetNormalBounds(window.Value));
            // Null values are written as empty strings, so a null field comes back as "".
            WriteFile(SettingsPath, values.Select(v => v.Key + "=" + (v.Value ?? "")));
        }

        /// <summary>
        /// Sets the fields and child windows straight from the file; MainForm's own setters would
        /// save, and so overwrite the playlist before it is loaded. A missing or damaged file
        /// leaves the defaults.
        /// </summary>
        private void LoadGlobalState()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            try
            {
                if (File.Exists(SettingsPath))
                {
                    foreach (string line in File.ReadAllLines(SettingsPath, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        // Only the first '=' splits, so values may contain '='. A line without a
                        // key or without '=' is skipped, and a later duplicate key wins.
                        if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                }
            }
            catch { }
            string text;
            // The folder is restored only if it still exists.
            if (values.TryGetValue("folder", out text) && Directory.Exists(text)) _currentFolder = text;
            // A blank playlist name keeps the current one.
            if (values.TryGetValue("playlist", out text) && !string.IsNullOrWhiteSpace(text)) _currentPlaylistName = text;
            if (values.TryGetValue("soundFont", out text)) _soundFontPath = text;
            // Out-of-range numbers are clamped, not rejected. For example, transpose=20 loads as
            // 12.
            _midiDeviceId = Int(values, "midiDevice", _midiDeviceId, -1, 255);
            _transposeSemitones = Int(values, "transpose", _transposeSemitones, -12, 12);
            _chordNameMode = Int(values, "chordNameMode", _chordNameMode, 0, 1);
            _lyricsFontScaleStep = Int(values, "fontStep", _lyricsFontScaleStep, -2, 2);
            int scale = Int(values, "layoutScale", _layoutScalePercent, 60, 100);
            // The clamp and this check together allow only 60, 80 or 100. For example, 90 keeps
            // the current value, while 150 is clamped to 100 and accepted.
            if (scale == 60 || scale == 80 || scale == 100) _layoutScalePercent = scale;
            _soundFontLiveEnabled = Bool(values, "soundFontLive", _soundFontLiveEnabled);
            _titlePreviewVisible = Bool(values, "titlePreview", _titlePreviewVisible);
            _introOutroVisible = Bool(values, "introOutro", _introOutroVisible);
            _liturgicalInfoVisible = Bool(values, "liturgicalInfo", _liturgicalInfoVisible);
            _psalmsEnabled = Bool(values, "psalms", _psalmsEnabled);
            _autoVolumeEnabled = Bool(values, "autoVolume", _autoVolumeEnabled);
            _vocalCutEnabled = Bool(values, "vocalCut", _vocalCutEnabled);
            _autoPlayEnabled = Bool(values, "autoPlay", _autoPlayEnabled);
            _compactChordsVisible = Bool(values, "compactChords", _compactChordsVisible);
            _lyrics.ShowChordOverlay(_compactChordsVisible);
            _graphicKaraokeEnabled = Bool(values, "graphicKaraoke", _graphicKaraokeEnabled);
            _lyrics.SetGraphicKaraokeEnabled(_graphicKaraokeEnabled);
            // The mode is clamped to 2..99. A value that is missing or not a number keeps the
            // current mode.
            _lyrics.SetMode(Int(values, "lyricsMode", _lyrics.Mode, 2, 99));
            if (values.TryGetValue("lyricsColor", out text) && !string.IsNullOrWhiteSpace(text)) _lyrics.SetSungColor(text);

            Rectangle main, player, lyrics;
            // The three main windows are restored only together. If any of their entries is
            // missing or invalid, none of them moves and _hasSavedWindowLayout is left as it was.
            if (TryBounds(values, "bounds.main", out main) && TryBounds(values, "bounds.player", out player) && TryBounds(values, "bounds.lyrics", out lyrics))
            {
                // With any other start position, WinForms places the form itself on first show and
                // ignores these Bounds.
                StartPosition = FormStartPosition.Manual;
                Bounds = KeepFormBoundsOnScreen(main);
                _playerWindow.StartPosition = FormStartPosition.Manual;
                _playerWindow.Bounds = KeepFormBoundsOnScreen(player);
                _lyrics.RestoreCompactBounds(KeepFormBoundsOnScreen(lyrics));
                _hasSavedWindowLayout = true;
            }
            foreach (KeyValuePair<string, Form> window in OtherSavedWindows())
            {
                Rectangle bounds;
                if (!TryBounds(values, "bounds." + window.Key, out bounds)) continue;
                window.Value.StartPosition = FormStartPosition.Manual;
                window.Value.Bounds = KeepFormBoundsOnScreen(bounds);
            }
        }

        /// <summary>
        /// Each key becomes the "bounds.&lt;key&gt;" entry in the settings file. Renaming a key
        /// loses that window's saved position.
        /// </summary>
        private IEnumerable<KeyValuePair<string, Form>> OtherSavedWindows()
        {
            yield return new KeyValuePair<string, Form>("chords", _chords);
            yield return new KeyValuePair<string, Form>("tapSync", _tapSync);
            yield return new KeyValuePair<string, Form>("piano", _piano);
            yield return new KeyValuePair<string, Form>("staff", _staff);
            yield return new KeyValuePair<string, Form>("midiInfo", _midiInfo);
            yield return new KeyValuePair<string, Form>("live", _liveWindow);
        }

        private static string Flag(bool value)
        {
            return value ? "1" : "0";
        }

        private static bool Bool(Dictionary<string, string> values, string key, bool fallback)
        {
            string text;
            // Only the exact text "1" counts as true. Any other stored value, such as "true",
            // gives false rather than the fallback.
            return values.TryGetValue(key, out text) ? text == "1" : fallback;
        }

        private static int Int(Dictionary<string, string> values, string key, int fallback, int min, int max)
        {
            string text;
            int value;
            if (!values.TryGetValue(key, out text) || !int.TryParse(text, out value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        private static string FormatBounds(Rectangle r)
        {
            // This format must match what TryBounds parses: four integers separated by commas, as
            // in "-1920,0,800,600".
            return r.X + "," + r.Y + "," + r.Width + "," + r.Height;
        }

        private static bool TryBounds(Dictionary<string, string> values, string key, out Rectangle bounds)
        {
            bounds = Rectangle.Empty;
            string text;
            if (!values.TryGetValue(key, out text)) return false;
            string[] p = text.Split(',');
            int x, y, w, h;
            // Width and height must be positive, but negative X or Y are accepted, because a
            // monitor may sit left of or above the primary one.
            if (p.Length != 4 || !int.TryParse(p[0], out x) || !int.TryParse(p[1], out y) || !int.TryParse(p[2], out w) || !int.TryParse(p[3], out h) || w <= 0 || h <= 0) return false;
            bounds = new Rectangle(x, y, w, h);
            return true;
        }

        /// <summary>
        /// Writes a temporary file first and then replaces the target, so a failed write never
        /// leaves half a file. Failures are swallowed: saving must not stop the program.
        /// </summary>
        private static void WriteFile(string path, IEnumerable<string> lines)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                // The file is written as UTF-8 without a BOM. Reading with Encoding.UTF8 accepts
                // it with or without one.
                File.WriteAllLines(temp, lines.ToArray(), new UTF8Encoding(false));
                // File.Move will not overwrite an existing file, so the old one is deleted first.
                // If the move then fails, only the .tmp file is left and the next load finds no
                // file, which means defaults.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            catch { }
        }

        /// <summary>
        /// One "#item=" line per song: encoded path, transpose, chord tracks, encoded custom name
        /// (only for renamed songs) and vocal track; "#selected=" keeps the selection.
        /// </summary>
        private void SaveCurrentPlaylist()
        {
            List<string> lines = new List<string>();
            foreach (PlaylistItem item in _playlist.Items.OfType<PlaylistItem>())
            {
                SongSettings settings;
                // The same lock is taken by GetSavedChordTracksForPath, which also runs on the
                // batch conversion thread.
                lock (_songSettings)
                {
                    // Songs without stored settings are written with the defaults of a new
                    // SongSettings.
                    if (!_songSettings.TryGetValue(item.Path, out settings)) settings = new SongSettings();
                    lines.Add("#item=" + Encode(item.Path)
                        + "|" + settings.Transpose
                        + "|" + string.Join(",", settings.ChordTracks.Select(t => t.ToString()).ToArray())
                        + "|" + (item.HasCustomName ? Encode(item.Name) : "")
                        + "|" + settings.VocalTrack);
                }
            }
            // The selection is stored as an index, so it is only valid for the same item order.
            if (_playlist.SelectedIndex >= 0) lines.Add("#selected=" + _playlist.SelectedIndex);
            string name = SafeFileName(_currentPlaylistName);
            WriteFile(Path.Combine(PlaylistFolder, (name.Length == 0 ? "Principale" : name) + ".txt"), lines);
        }

        /// <summary>
        /// Loads the playlist named by _currentPlaylistName, never the one the combo shows. Songs
        /// whose file is missing stay listed (a NAS may be offline). The guard keeps the selection
        /// handler from saving a half-filled list.
        /// </summary>
        private void LoadCurrentPlaylist()
        {
            _loadingPlaylistItems = true;
            try
            {
                _playlist.Items.Clear();
                int selected = -1;
                lock (_songSettings)
                {
                    // Settings of songs that are not in this playlist are dropped from memory.
                    _songSettings.Clear();
                    string path = Path.Combine(PlaylistFolder, SafeFileName(_currentPlaylistName) + ".txt");
                    string[] lines = new string[0];
                    try { if (File.Exists(path)) lines = File.ReadAllLines(path, Encoding.UTF8); }
                    catch { }
                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();
                        // "#selected=" is ten characters and "#item=" six, so these Substring
                        // offsets must change with the prefixes.
                        if (line.StartsWith("#selected=")) int.TryParse(line.Substring(10), out selected);
                        if (!line.StartsWith("#item=")) continue;
                        // Fields are '|'-separated and read by position: path, transpose, chord
                        // tracks, custom name, vocal track. The order must match
                        // SaveCurrentPlaylist, and older lines with fewer fields keep the defaults
                        // for the rest.
                        string[] parts = line.Substring(6).Split('|');
                        string songPath = Decode(parts[0]);
                        // A line whose path decodes to empty adds no song.
                        if (string.IsNullOrEmpty(songPath)) continue;
                        SongSettings settings = new SongSettings();
                        int number;
                        if (parts.Length > 1 && int.TryParse(parts[1], out number)) settings.Transpose = Math.Max(-12, Math.Min(12, number));
                        // Entries that are not numbers are dropped. For example, "1,x,3" gives
                        // [1,3], and an empty field gives an empty list.
                        if (parts.Length > 2) settings.ChordTracks = parts[2].Split(',').Where(t => int.TryParse(t, out number)).Select(int.Parse).ToList();
                        // The vocal track is not clamped. A negative value lets
                        // GetCurrentVocalTrack detect the track instead.
                        if (parts.Length > 4 && int.TryParse(parts[4], out number)) settings.VocalTrack = number;
                        // A path listed twice appears twice in the list, but the later line's
                        // settings replace the earlier ones.
                        _songSettings[songPath] = settings;
                        string name = parts.Length > 3 ? Decode(parts[3]) : "";
                        string customName;
                        // The name comes from the playlist line first, then from the custom names
                        // file, then from the path. Only the first two are marked custom, so only
                        // they are written back into the name field.
                        if (!string.IsNullOrWhiteSpace(name)) _playlist.Items.Add(new PlaylistItem(songPath, name, true));
                        else if (_customNames.TryGetValue(songPath, out customName) && !string.IsNullOrWhiteSpace(customName)) _playlist.Items.Add(new PlaylistItem(songPath, customName, true));
                        else _playlist.Items.Add(new PlaylistItem(songPath, GetDisplayNameForPath(songPath)));
                    }
                }
                // The selection is applied while the guard is still set, so the selection handler
                // does not save. An index beyond the loaded items is ignored.
                if (selected >= 0 && selected < _playlist.Items.Count) _playlist.SelectedIndex = selected;
            }
            finally
            {
                _loadingPlaylistItems = false;
            }
        }

        private void LoadCustomNames()
        {
            _customNames.Clear();
            try
            {
                if (!File.Exists(CustomNamesPath)) return;
                foreach (string line in File.ReadAllLines(CustomNamesPath, Encoding.UTF8))
                {
                    string[] parts = line.Split('|');
                    // Lines with fewer than two fields are skipped, and extra fields are ignored.
                    if (parts.Length < 2) continue;
                    string path = Decode(parts[0]);
                    string name = Decode(parts[1]);
                    // Entries with an empty path or name are dropped.
                    if (path.Length > 0 && name.Length > 0) _customNames[path] = name;
                }
            }
            catch { }
        }

        private void SaveCustomNames()
        {
            WriteFile(CustomNamesPath, _customNames.Select(n => Encode(n.Key) + "|" + Encode(n.Value)));
        }

        private SongSettings GetSettings(string path)
        {
            lock (_songSettings)
            {
                SongSettings settings;
                // Asking for settings creates and keeps an entry. It is saved only if its song is
                // in the playlist.
                if (!_songSettings.TryGetValue(path, out settings)) _songSettings[path] = settings = new SongSettings();
                return settings;
            }
        }

        private static string Encode(string s)
        {
            return AudioKaraokeLoader.ToBase64(s);
        }

        private static string Decode(string s)
        {
            return AudioKaraokeLoader.FromBase64(s);
        }

        /// <summary>
        /// Characters the file system rejects become '_'. Blank input gives "", so callers can
        /// fall back to a name of their own.
        /// </summary>
        private string SafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Trimming happens after the replacement, so blanks at either end are removed.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        private string AskText(string title, string prompt, string defaultValue)
        {
            return PromptText(title, prompt, defaultValue);
        }

        /// <summary>
        /// Where the path that ends at extIndex begins: the last drive prefix (X:\ or X:/) before
        /// it, else the last UNC "\\", else on a system with '/' roots the first '/'; -1 without
        /// one.
        /// </summary>
        private int FindPathStart(string line, int extIndex)
        {
            // Starting at extIndex - 3 keeps i + 2 below extIndex and inside the line. Scanning
            // backwards returns the drive prefix closest to the extension.
            for (int i = Math.Min(extIndex, line.Length) - 3; i >= 0; i--)
            {
                if (char.IsLetter(line[i]) && line[i + 1] == ':' && (line[i + 2] == '\\' || line[i + 2] == '/')) return i;
            }
            // LastIndexOf searches backwards from extIndex - 1. The extIndex > 1 check keeps that
            // start index from going negative.
            int unc = extIndex > 1 ? line.LastIndexOf("\\\\", extIndex - 1, StringComparison.Ordinal) : -1;
            if (unc >= 0) return unc;
            // On Windows the separator is '\', so this step never applies there. Elsewhere the
            // first '/' is taken, not the last.
            int root = Path.DirectorySeparatorChar == '/' ? line.IndexOf('/') : -1;
            return root >= 0 && root < extIndex ? root : -1;
        }

        /// <summary>
        /// loaded tells an unreadable folder from an empty one, since both return an empty array.
        /// </summary>
        private static string[] SafeGetFileSystemEntries(string path, bool directories, out bool loaded)
        {
            try
            {
                string[] entries = directories ? Directory.GetDirectories(path) : Directory.GetFiles(path);
                loaded = true;
                return entries;
            }
            catch
            {
                loaded = false;
                return new string[0];
            }
        }

        /// <summary>
        /// Shrinks the rectangle to the working area of its screen, then moves it inside.
        /// </summary>
        private Rectangle KeepFormBoundsOnScreen(Rectangle bounds)
        {
            // Screen.FromRectangle picks the screen with the largest overlap, or the nearest one
            // if the rectangle lies off every screen.
            Rectangle area = Screen.FromRectangle(bounds).WorkingArea;
            int width = Math.Min(bounds.Width, area.Width);
            int height = Math.Min(bounds.Height, area.Height);
            // Example: a working area of 0,0,1920,1040 and saved bounds 1800,900,400,300 give x =
            // 1520 and y = 740. A 2000x1200 window is first cut to 1920x1040 and placed at 0,0.
            int x = Math.Max(area.Left, Math.Min(bounds.X, area.Right - width));
            int y = Math.Max(area.Top, Math.Min(bounds.Y, area.Bottom - height));
            return new Rectangle(x, y, width, height);
        }

        private static Rectangle GetNormalBounds(Form form)
        {
            // A minimised or maximised window reports its restore bounds, so the normal size is
            // what gets saved.
            return form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
        }

        /// <summary>
        /// Fits the transfer buttons to the column width, then centres them. Resize also fires
        /// before the buttons exist.
        /// </summary>
        private void LayoutTransferToolButtons(FlowLayoutPanel panel)
        {
            // The 40-pixel minimum covers a panel with no width yet, for example on the first
            // Resize.
            int width = Math.Max(40, panel.ClientSize.Width - panel.Padding.Horizontal);
            // The margin is subtracted so each button and its margin fit in one row without
            // wrapping.
            foreach (Control c in panel.Controls) c.Width = Math.Max(40, width - c.Margin.Horizontal);
            CenterTransferButtons(panel);
        }

        private int GetCurrentVocalTrack()
        {
            return _vocalTrackOverride >= 0 ? _vocalTrackOverride : DetectVocalTrack(_song);
        }

        /// <summary>
        /// Silences the muted tracks, the song's tracks outside a solo, the chord window's tracks
        /// outside its audible choice, and the vocal track while Canto# is on; the editor's volumes
        /// go with them.
        /// </summary>
        private void ApplyMidiPlaybackControls()
        {
            // This is a copy, so adding solo, chord and vocal tracks leaves the user's muted set
            // unchanged.
            HashSet<int> silenced = new HashSet<int>(_midiInfoMutedTracks);
            HashSet<int> songTracks = new HashSet<int>();
            if (_song != null)
            {
                songTracks.UnionWith(_song.TrackInfoEvents.Select(t => t.Track));
                songTracks.UnionWith(_song.ChordSourceNotes.Select(n => n.Track));
            }
            // A solo silences only tracks the song knows of, from its track info or chord notes.
            // Other track numbers are left alone.
            if (_midiInfoSoloTracks.Count > 0) silenced.UnionWith(songTracks.Where(t => !_midiInfoSoloTracks.Contains(t)));
            // Only the chord window's listed tracks are affected. A null _audibleTracks restricts
            // nothing.
            if (_audibleTracks != null && _song != null) silenced.UnionWith(_song.ChordTrackInfos.Select(i => i.Track).Where(t => !_audibleTracks.Contains(t)));
            if (_vocalCutEnabled)
            {
                int vocal = GetCurrentVocalTrack();
                // A negative track means no vocal track was set or detected, so nothing extra is
                // silenced.
                if (vocal >= 0) silenced.Add(vocal);
            }
            _player.SetTrackMix(silenced, _midiInfoTrackVolumes);
        }

        private void ApplyMidiInfoMixerState(MidiTrackMixerState state)
        {
            // The incoming state replaces the current mix rather than merging into it. A null
            // state clears everything.
            _midiInfoMutedTracks.Clear();
            _midiInfoSoloTracks.Clear();
            _midiInfoTrackVolumes.Clear();
            if (state != null)
            {
                _midiInfoMutedTracks.UnionWith(state.MutedTracks);
                _midiInfoSoloTracks.UnionWith(state.SoloTracks);
                foreach (KeyValuePair<int, int> volume in state.TrackVolumes) _midiInfoTrackVolumes[volume.Key] = volume.Value;
            }
            ApplyMidiPlaybackControls();
            // A rendered SoundFont WAV cannot be remixed, so a mix asked for is answered once per
            // song.
            bool mixAsked = _midiInfoMutedTracks.Count > 0 || _midiInfoSoloTracks.Count > 0 || _midiInfoTrackVolumes.Count > 0;
            if (mixAsked && !_suppressSoundFontMixerWarning && !_soundFontMixerWarningShown && (_soundFontLiveEnabled || _currentIsSoundFontAudio))
            {
                _soundFontMixerWarningShown = true;
                MessageBox.Show(this, "Con la SoundFont SF2 il brano suona come audio gia generato: le modifiche del mixer tracce valgono per l'uscita MIDI e per le copie salvate.", "SoundFont SF2", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ApplyMidiInfoSoloTracks(HashSet<int> solo)
        {
            _midiInfoSoloTracks.Clear();
            if (solo != null) _midiInfoSoloTracks.UnionWith(solo);
            ApplyMidiPlaybackControls();
        }

        private void ApplyAudibleTracks(List<int> audible)
        {
            _audibleTracks = audible;
            ApplyMidiPlaybackControls();
        }

        private void SaveVocalTrackForCurrentSong(int track)
        {
            _vocalTrackOverride = track;
            // The override applies even to a song without a path, but only a song with a path
            // keeps it.
            if (_song != null && !string.IsNullOrEmpty(_song.Path)) GetSettings(_song.Path).VocalTrack = track;
            ApplyMidiPlaybackControls();
            // The vocal track lives in the playlist file, which SaveState rewrites.
            SaveState();
        }

        /// <summary>
        /// The song's saved vocal track and key, or none and 0; pushed like SetTranspose but
        /// without its re-render and save.
        /// </summary>
        private void ApplyStoredSongSettings(string path)
        {
            SongSettings settings = null;
            lock (_songSettings)
            {
                if (path != null) _songSettings.TryGetValue(path, out settings);
            }
            // Without stored settings, the track falls back to detection and the key to 0, so the
            // previous song's choice does not carry over.
            _vocalTrackOverride = settings != null ? settings.VocalTrack : -1;
            _transposeSemitones = settings != null ? Math.Max(-12, Math.Min(12, settings.Transpose)) : 0;
            _player.SetTransposeSemitones(_transposeSemitones);
            _playerWindow.SetTranspose(_transposeSemitones);
            _liveWindow.SetTranspose(_transposeSemitones);
            _chords.SetTranspose(_transposeSemitones);
        }

        private void SaveTransposeForCurrentSong()
        {
            // This changes memory only. The value reaches disk with the next SaveState.
            if (_song != null && !string.IsNullOrEmpty(_song.Path)) GetSettings(_song.Path).Transpose = _transposeSemitones;
        }

        private void SaveChordTracksForCurrentSong(List<int> tracks)
        {
            // While song settings are loading, chord tracks pushed back by the chord window must
            // not overwrite the stored ones.
            if (_loadingSongSettings || _song == null || string.IsNullOrEmpty(_song.Path)) return;
            // The tracks are copied, so later changes to the caller's list do not alter the stored
            // settings.
            GetSettings(_song.Path).ChordTracks = tracks == null ? new List<int>() : new List<int>(tracks);
            SaveState();
        }

        private void ApplyStoredChordTracks(string path)
        {
            _chords.SetChordTracks(GetSavedChordTracksForPath(path));
        }

        /// <summary>
        /// Also called from the batch conversion thread, hence the lock.
        /// </summary>
        private List<int> GetSavedChordTracksForPath(string path)
        {
            lock (_songSettings)
            {
                SongSettings settings;
                // An empty list returns null, the same as no stored tracks.
                if (path == null || !_songSettings.TryGetValue(path, out settings) || settings.ChordTracks.Count == 0) return null;
                // A copy is returned, so the caller can use it after the lock is released.
                return new List<int>(settings.ChordTracks);
            }
        }
    }
}
