/*
 * Builds the main window, which pairs a playlist list on the left with a folder browser on the
 * right, and starts up the players, timers and child windows that share its state. The constructor
 * creates every field first. It then lays out a three-row grid: a title, a playlist-manager bar,
 * and a split container holding the two lists. Next it hooks up the timers, may swap the whole
 * layout for one read from a designer file, and loads saved state before pushing those settings
 * into the players and child windows. ApplyDesignerPlaylistLayoutIfPresent uses
 * FindDesignerLayoutPath to find that file. When the file is used, it sets
 * _designerPlaylistLayoutActive, which the designer timer and the Resize handler read to choose
 * how the window is resized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// The body runs in a fixed order: fields, then controls, then state loading, then event
        /// wiring. Later calls such as LoadCurrentPlaylist and WirePlayerWindow use objects created
        /// at the top, so new setup code must go after what it depends on.
        /// </summary>
        public MainForm()
        {
            // Every control and child window is created here, before any layout or load call,
            // because ApplyDesignerPlaylistLayoutIfPresent and LoadGlobalState run further down
            // and expect these fields to be non-null.
            _playlist = new ListBox();
            _playlistNames = new ComboBox();
            _folderFiles = new ListBox();
            _folderPath = new TextBox();
            _folderSearch = new TextBox();
            _tips = new ToolTip();
            _title = new Label();
            _seek = new TrackBar();
            _split = new SplitContainer();
            _timer = new System.Windows.Forms.Timer();
            _fadeTimer = new System.Windows.Forms.Timer();
            _splitterLayoutTimer = new System.Windows.Forms.Timer();
            _designerPlaylistLayoutTimer = new System.Windows.Forms.Timer();
            _jumpTimer = new System.Windows.Forms.Timer();
            _audioSeekSettleTimer = new System.Windows.Forms.Timer();
            _lyricsGroupBringTimer = new System.Windows.Forms.Timer();
            _player = new ControlledMidiPlayer();
            _audio = new AudioPlayer();
            _reader = new MidiKaraokeReader();
            _lyrics = new LyricsForm();
            _playerWindow = new PlayerForm();
            _liveWindow = new LiveForm();
            _chords = new ChordForm();
            _piano = new PianoForm();
            _staff = new StaffForm();
            _midiInfo = new MidiInfoEditorForm();
            _output = new OutputMonitorForm();
            _midiTools = new MidiToolsForm();
            _help = new HelpForm();
            _video = new VideoForm();
            // The preload set compares entries ignoring letter case, so two strings that differ
            // only in case count as one entry and are not queued twice.
            _soundFontPreloadSync = new object();
            _soundFontPreloadQueue = new Queue<Tuple<string, string, int>>();
            _soundFontPreloadQueued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // These are only starting values; LoadGlobalState runs later and can replace them.
            // _midiDeviceId, for example, reaches _player.SetDevice only after that load has run.
            _fadeVolume = 127;
            _autoAudioVolume = 100;
            _midiDeviceId = -1;
            _vocalTrackOverride = -1;
            _layoutScalePercent = 100;
            _openedPlaylistIndex = -1;
            _currentPlaylistName = "Principale";
            // All four dictionaries use case-insensitive string keys, so keys that differ only in
            // letter case share one entry.
            _songSettings = new Dictionary<string, SongSettings>(StringComparer.OrdinalIgnoreCase);
            _customNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _songVolumeScores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _karaokeTextSearchCache = new Dictionary<string, Tuple<DateTime, string>>(StringComparer.OrdinalIgnoreCase);
            _midiInfoMutedTracks = new HashSet<int>();
            _midiInfoSoloTracks = new HashSet<int>();
            _midiInfoTrackVolumes = new Dictionary<int, int>();
            // The desktop is only the folder shown before saved state is loaded;
            // RefreshFolderFiles is called after LoadGlobalState.
            _currentFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // TapSyncForm is built after _player because it receives that instance and a callback
            // for reading the current position.
            _tapSync = new TapSyncForm(_player, GetTapSyncPosition);

            Text = "MelraFen 2026 Free";
            StartPosition = FormStartPosition.CenterScreen;
            Icon = AppBranding.LoadIcon();
            MinimumSize = new Size(380, 360);
            Size = new Size(980, 620);
            SizeGripStyle = SizeGripStyle.Show;
            BackColor = AppTheme.AppBackground;
            KeyPreview = true;
            // Registering the form as an application message filter requires MainForm to implement
            // IMessageFilter; it then sees messages on this thread before they are sent to the
            // target control.
            Application.AddMessageFilter(this);

            // Row heights are 36 and 60 pixels for the title and the playlist bar; the third row
            // takes all remaining height for the split area.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.BackColor = AppTheme.AppBackground;
            root.RowCount = 3;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            _title.Dock = DockStyle.Fill;
            _title.TextAlign = ContentAlignment.MiddleLeft;
            _title.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            AppTheme.StyleTitleBar(_title);
            _title.Padding = new Padding(8, 0, 8, 0);
            _title.Text = "Nessun MIDI caricato";
            root.Controls.Add(_title, 0, 0);

            Panel playlistActions = new Panel();
            playlistActions.Dock = DockStyle.Fill;
            playlistActions.Margin = new Padding(6, 3, 6, 3);
            playlistActions.Padding = new Padding(6, 4, 6, 4);
            playlistActions.BackColor = AppTheme.CardBackground;
            playlistActions.BorderStyle = BorderStyle.FixedSingle;
            root.Controls.Add(playlistActions, 0, 1);

            FlowLayoutPanel top = new FlowLayoutPanel();
            top.Dock = DockStyle.Fill;
            top.Padding = new Padding(4, 2, 4, 2);
            top.WrapContents = false;
            top.BackColor = AppTheme.CardBackground;
            playlistActions.Controls.Add(top);

            Label playlistLabel = new Label();
            playlistLabel.Text = "Playlist:";
            playlistLabel.Width = 70;
            playlistLabel.TextAlign = ContentAlignment.MiddleLeft;
            playlistLabel.Height = 32;
            playlistLabel.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            playlistLabel.ForeColor = AppTheme.TextPrimary;
            playlistLabel.BackColor = AppTheme.CardBackground;
            top.Controls.Add(playlistLabel);

            // The DropDownList style allows picking only existing names. The handler is attached
            // before LoadPlaylistNames runs, so any selection that call makes goes through
            // PlaylistNameChanged.
            _playlistNames.Width = 260;
            _playlistNames.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
            _playlistNames.Margin = new Padding(2, 2, 6, 2);
            _playlistNames.DropDownStyle = ComboBoxStyle.DropDownList;
            AppTheme.StyleCombo(_playlistNames);
            _playlistNames.SelectedIndexChanged += PlaylistNameChanged;
            top.Controls.Add(_playlistNames);
            AddPlaylistManagerButton(top, "Nuova", 70, delegate { CreatePlaylist(); });
            AddPlaylistManagerButton(top, "Rinomina", 88, delegate { RenamePlaylist(); });
            AddPlaylistManagerButton(top, "Elimina", 78, delegate { DeletePlaylist(); });
            AddPlaylistManagerButton(top, "Importa VB", 92, delegate { ImportVanBascoPlaylist(); });

            _split.Dock = DockStyle.Fill;
            // 460 is only an initial distance; ApplyBalancedSplitterDistance recomputes it once
            // the splitter timer fires after the form is shown or resized.
            _split.SplitterDistance = 460;
            root.Controls.Add(_split, 0, 2);

            // The left column fills the width, and the second column is a fixed 92 pixels for the
            // transfer buttons.
            TableLayoutPanel playlistLayout = new TableLayoutPanel();
            playlistLayout.Dock = DockStyle.Fill;
            playlistLayout.RowCount = 1;
            playlistLayout.ColumnCount = 2;
            playlistLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            playlistLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            _split.Panel1.Controls.Add(playlistLayout);

            TableLayoutPanel playlistList = new TableLayoutPanel();
            playlistList.Dock = DockStyle.Fill;
            playlistList.RowCount = 2;
            playlistList.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            playlistList.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            playlistLayout.Controls.Add(playlistList, 0, 0);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.WrapContents = false;
            playlistList.Controls.Add(buttons, 0, 0);
            // MoveSelected takes a signed step: -1 moves the selection one row up, +1 one row
            // down.
            AddButton(buttons, "Su", 44, delegate { MoveSelected(-1); });
            AddButton(buttons, "Giu", 48, delegate { MoveSelected(1); });
            AddButton(buttons, "Rimuovi", 76, delegate { RemoveSelected(); });
            AddButton(buttons, "Preferiti", 76, delegate { AddToPreferiti(); });
            AddButton(buttons, "Testo", 62, delegate { ShowPrayerEditor(); });

            // Owner drawing at a fixed 26-pixel row height means DrawPlaylistItem paints every
            // row. DisplayMember is still set so the items expose their Name property as display
            // text.
            _playlist.Dock = DockStyle.Fill;
            _playlist.DisplayMember = "Name";
            _playlist.Font = new Font("Segoe UI", 11F, FontStyle.Regular);
            _playlist.BackColor = AppTheme.ListBackground;
            _playlist.ForeColor = AppTheme.TextPrimary;
            _playlist.DrawMode = DrawMode.OwnerDrawFixed;
            _playlist.ItemHeight = 26;
            _playlist.DrawItem += DrawPlaylistItem;
            _playlist.SelectedIndexChanged += PlaylistSelectedIndexChanged;
            _playlist.DoubleClick += delegate { StartSelected(); };
            _playlist.KeyDown += PlaylistKeyDown;
            playlistList.Controls.Add(_playlist, 0, 1);

            // The 190-pixel top padding pushes the buttons down the column.
            // LayoutTransferToolButtons runs on every resize of this panel to reposition them.
            FlowLayoutPanel transferTools = new FlowLayoutPanel();
            transferTools.Dock = DockStyle.Fill;
            transferTools.FlowDirection = FlowDirection.TopDown;
            transferTools.WrapContents = false;
            transferTools.Padding = new Padding(4, 190, 4, 4);
            transferTools.BackColor = AppTheme.PanelMuted;
            transferTools.Resize += delegate { LayoutTransferToolButtons(transferTools); };
            playlistLayout.Controls.Add(transferTools, 1, 0);
            // The arrows point toward the target list: "<" copies from the folder list into the
            // playlist on the left, and ">" removes from the playlist.
            AddButton(transferTools, "<", 72, delegate { AddSelectedFolderFile(); });
            AddButton(transferTools, "< Tutti", 72, delegate { AddAllCurrentFolderFiles(); });
            AddButton(transferTools, ">", 72, delegate { RemoveSelected(); });
            AddButton(transferTools, "Svuota >", 72, delegate { RemoveAllPlaylistItems(); });

            // Four rows: the tool buttons, the shortcut buttons, the read-only path box, and the
            // file list filling the rest.
            TableLayoutPanel folderPanel = new TableLayoutPanel();
            folderPanel.Dock = DockStyle.Fill;
            folderPanel.RowCount = 4;
            folderPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            folderPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            folderPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            folderPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _split.Panel2.Controls.Add(folderPanel);

            FlowLayoutPanel folderButtons = new FlowLayoutPanel();
            folderButtons.Dock = DockStyle.Fill;
            folderButtons.WrapContents = false;
            folderButtons.Padding = new Padding(0, 2, 0, 2);
            folderPanel.Controls.Add(folderButtons, 0, 0);
            AddCompactToolButton(folderButtons, "Agg.", 48, "Aggiorna elenco", delegate { RefreshFolderFiles(); });
            AddCompactToolButton(folderButtons, "Dir", 42, "Scegli cartella", delegate { ChooseFolder(); });
            // These two buttons are kept in fields so their appearance can be updated later. The
            // designer layout clears _folderSearchTextButton, so code using it must allow null.
            _folderSearchButton = AddCompactToolButton(folderButtons, "Cerca", 62, "Cerca nella cartella e sottocartelle. Se e' attivo, riclicca per annullare.", delegate { ToggleFolderSearch(); });
            _folderSearchTextButton = AddCompactToolButton(folderButtons, "Testo", 54, "Attiva o disattiva la ricerca dentro il testo karaoke.", delegate { ToggleFolderTextSearch(); });
            _folderSearch.Width = 82;
            _folderSearch.Height = 24;
            _folderSearch.Margin = new Padding(0, 0, 4, 0);
            // Each keystroke in the search box re-lists the folder and then updates the search
            // button, so the button reflects the text just typed.
            _folderSearch.TextChanged += delegate
            {
                RefreshFolderFiles();
                UpdateFolderSearchButton();
            };
            folderButtons.Controls.Add(_folderSearch);

            // This runs before the shortcut row because the "Sal" shortcut below points at
            // PsalmArchiveFolder.
            if (AppInfo.IncludeLiturgy) EnsurePsalmArchive();

            FlowLayoutPanel folderShortcuts = new FlowLayoutPanel();
            folderShortcuts.Dock = DockStyle.Fill;
            folderShortcuts.WrapContents = false;
            folderShortcuts.Padding = new Padding(0, 2, 0, 2);
            folderPanel.Controls.Add(folderShortcuts, 0, 1);
            AddFolderShortcutButton(folderShortcuts, "Desk", "Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            AddFolderShortcutButton(folderShortcuts, "Doc", "Documenti", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            // Downloads is built from the user profile path because Environment.SpecialFolder has
            // no entry for it.
            AddFolderShortcutButton(folderShortcuts, "Down", "Download", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            AddFolderShortcutButton(folderShortcuts, "Mus", "Musica", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            AddFolderShortcutButton(folderShortcuts, "Vid", "Video", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
            if (AppInfo.IncludeLiturgy) AddFolderShortcutButton(folderShortcuts, "Sal", "Salmi responsoriali", PsalmArchiveFolder);

            _folderPath.Dock = DockStyle.Fill;
            _folderPath.ReadOnly = true;
            folderPanel.Controls.Add(_folderPath, 0, 2);

            _folderFiles.Dock = DockStyle.Fill;
            _folderFiles.DisplayMember = "Name";
            _folderFiles.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
            _folderFiles.BackColor = AppTheme.ListBackground;
            _folderFiles.ForeColor = AppTheme.TextPrimary;
            _folderFiles.DrawMode = DrawMode.OwnerDrawFixed;
            _folderFiles.ItemHeight = 24;
            _folderFiles.DrawItem += DrawFolderFileItem;
            _folderFiles.DoubleClick += delegate { AddSelectedFolderFile(); };
            _folderFiles.KeyDown += FolderFilesKeyDown;
            folderPanel.Controls.Add(_folderFiles, 0, 3);

            // The main tick runs every 25 ms, about 40 times a second; the other timers use slower
            // intervals from 90 to 450 ms.
            _timer.Interval = 25;
            _timer.Tick += TimerTick;
            _fadeTimer.Interval = 90;
            _fadeTimer.Tick += FadeTimerTick;
            _splitterLayoutTimer.Interval = 160;
            // The timer stops itself on its first tick, so it acts as a one-shot delay of 160 ms
            // before the splitter is rebalanced.
            _splitterLayoutTimer.Tick += delegate
            {
                _splitterLayoutTimer.Stop();
                ApplyBalancedSplitterDistance();
            };
            _designerPlaylistLayoutTimer.Interval = 90;
            // The timer stops at once if no designer layout is active. Otherwise it reapplies the
            // scaled bounds and stops after the sixth pass, about 540 ms of re-layout at 90 ms per
            // tick.
            _designerPlaylistLayoutTimer.Tick += delegate
            {
                if (!_designerPlaylistLayoutActive)
                {
                    _designerPlaylistLayoutTimer.Stop();
                    return;
                }
                ApplyDesignerPlaylistScaledBounds();
                _designerPlaylistLayoutPasses++;
                if (_designerPlaylistLayoutPasses >= 6) _designerPlaylistLayoutTimer.Stop();
            };
            _jumpTimer.Interval = 90;
            _jumpTimer.Tick += JumpTimerTick;
            _audioSeekSettleTimer.Interval = 220;
            _audioSeekSettleTimer.Tick += AudioSeekSettleTimerTick;
            _lyricsGroupBringTimer.Interval = 450;
            _lyricsGroupBringTimer.Tick += LyricsGroupBringTimerTick;
            // The scaler is given 964 by 581 as the reference client size that it scales against.
            _responsiveScaler = new ResponsiveUiScaler(this, 964, 581);
            // The designer layout is applied before state loading. It can clear all controls built
            // above, so everything loaded afterwards lands in whichever control set is active.
            ApplyDesignerPlaylistLayoutIfPresent();
            WirePlayerWindow();
            ConfigureMinimumSizesForCurrentScreen();
            // Saved state is loaded before any setting is pushed into the players and child
            // windows, and before the layout is prepared for the screen.
            LoadGlobalState();
            PrepareLayoutForCurrentScreen();
            // The saved sound font is kept only if it is set and the file still exists; otherwise
            // a default one is looked up.
            if (string.IsNullOrWhiteSpace(_soundFontPath) || !File.Exists(_soundFontPath)) _soundFontPath = SoundFontRenderer.FindDefaultSoundFont();
            // Playlist names come first, then custom song names, then the current playlist's
            // entries, which may rely on both.
            LoadPlaylistNames();
            LoadCustomNames();
            LoadCurrentPlaylist();
            // When the psalm feature is enabled, today's psalm is added to the playlist after it
            // has been loaded.
            if (AppInfo.IncludeLiturgy && _psalmsEnabled) InsertTodayPsalmIntoPlaylist(true);
            // Devices are loaded into the player before SetDevice selects the saved device id.
            LoadMidiDevicesIntoPlayer();
            _player.SetDevice(_midiDeviceId);
            _player.SetTransposeSemitones(_transposeSemitones);
            // The same transpose value and lyrics font step are sent to every window that shows
            // them, so they start out in agreement.
            _playerWindow.SetTranspose(_transposeSemitones);
            _lyrics.SetFontScaleStep(_lyricsFontScaleStep);
            _playerWindow.SetFontSizeStep(_lyricsFontScaleStep);
            _chords.SetTranspose(_transposeSemitones);
            _chords.NameMode = _chordNameMode;
            _lyrics.SetPendingTitleEnabled(_titlePreviewVisible);
            _lyrics.SetIntroOutroEnabled(_introOutroVisible);
            _playerWindow.SetLyricsMode(_lyrics.Mode);
            if (AppInfo.IncludeLiturgy) UpdateLiturgicalInfoProjection();
            RefreshFolderFiles();
            // The default window arrangement is applied only when no saved layout was loaded.
            if (!_hasSavedWindowLayout) ApplyDefaultWindowLayout();
            // With songs present but nothing selected, the first one is selected so
            // PrepareSelectedSongScreen has a song to show.
            if (_playlist.SelectedIndex < 0 && _playlist.Items.Count > 0) _playlist.SelectedIndex = 0;
            PrepareSelectedSongScreen();
            UpdatePlayerToggleStates();
            FormClosing += MainFormClosing;
            KeyDown += MainFormKeyDown;
            // Most child windows share one closing handler; the live window has its own.
            _playerWindow.FormClosing += ChildWindowClosing;
            _liveWindow.FormClosing += LiveWindowClosing;
            _lyrics.FormClosing += ChildWindowClosing;
            _chords.FormClosing += ChildWindowClosing;
            _piano.FormClosing += ChildWindowClosing;
            _staff.FormClosing += ChildWindowClosing;
            _midiInfo.FormClosing += ChildWindowClosing;
            _tapSync.FormClosing += ChildWindowClosing;
            _video.FormClosing += ChildWindowClosing;
            _output.FormClosing += ChildWindowClosing;
            _midiTools.FormClosing += ChildWindowClosing;
            _playerWindow.Resize += PlayerWindowResize;
            // Moving either the player window or this form calls the snap handler, and moving the
            // lyrics window snaps it to the top of the screen.
            _playerWindow.Move += SnapPrimaryWindowUnderLyrics;
            Move += SnapPrimaryWindowUnderLyrics;
            _lyrics.Move += SnapLyricsToScreenTop;
            RegisterWindowGroupActivation();
            // Tap-sync and lyrics-window requests are routed to this form's playback methods, so
            // the child windows never control the player directly.
            _tapSync.SyncClicked += delegate { StartTapSyncPlayback(); };
            _tapSync.StopClicked += delegate { StopSong(); };
            _tapSync.ResumeSyncFromRequested += StartTapSyncFromPosition;
            _lyrics.JumpRequested += delegate(int delta) { JumpBy(delta); };
            _lyrics.TransposeRequested += delegate(int delta) { ChangeTranspose(delta); };
            _lyrics.FullScreenChanged += LyricsFullScreenChanged;
            _lyrics.LivePlaylistMoveRequested += LyricsLivePlaylistMoveRequested;
            _lyrics.LiveCommandRequested += LyricsLiveCommandRequested;
            _chords.NameModeChanged += delegate { SaveState(); };
            // The child windows are opened only once the main window is visible. The splitter and
            // designer-layout passes are then restarted, because sizes are final only at that
            // point.
            Shown += delegate
            {
                ShowPlayer();
                ShowLyrics();
                BalanceSplitterDistanceSoon();
                RestartSplitterLayoutTimer();
                RestartDesignerPlaylistLayoutTimer();
            };
            // Scaling runs only in the Normal state; minimizing or maximizing skips it. A designer
            // layout rescales its own items, and the default layout uses the responsive scaler
            // plus a delayed splitter rebalance.
            Resize += delegate
            {
                if (WindowState == FormWindowState.Normal)
                {
                    if (_designerPlaylistLayoutActive) ApplyDesignerPlaylistScaledBounds(); else
                    {
                        _responsiveScaler.Apply();
                        RestartSplitterLayoutTimer();
                    }
                }
            };
            // The theme is applied last so it reaches every control added above, including any
            // created by the designer layout.
            AppTheme.ApplyToForm(this);
        }

        /// <summary>
        /// Uses the designer file only if its layout name is "Playlist" and it has at least one
        /// item; otherwise the built-in layout stays. On success it removes every control built by
        /// the constructor and creates replacements from the file's items. Any exception is
        /// swallowed after resuming layout, so fields set before the failure keep their values.
        /// </summary>
        private void ApplyDesignerPlaylistLayoutIfPresent()
        {
            string path = FindDesignerLayoutPath("layout-playlist.dklayout");
            if (!File.Exists(path)) return;
            try
            {
                string layoutName;
                Size size;
                List<LayoutPreviewItem> items;
                LayoutPreviewFile.Load(path, out layoutName, out size, out items);
                if (!string.Equals(layoutName, "Playlist", StringComparison.OrdinalIgnoreCase) || items.Count == 0) return;
                // These fields are read later by ApplyDesignerPlaylistScaledBounds, the designer
                // timer and the Resize handler.
                _designerPlaylistLayoutActive = true;
                _designerPlaylistCanvasSize = size;
                _designerPlaylistItems = items;
                SuspendLayout();
                // Clearing the controls removes the built-in text search button from the form, so
                // its field is cleared too. AddDesignerFolderTextSearchButtonIfNeeded below can
                // provide one again.
                Controls.Clear();
                _folderSearchTextButton = null;
                BackColor = AppTheme.AppBackground;
                ClientSize = new Size(size.Width, size.Height);
                // The minimum size never exceeds the canvas: a 300 by 500 canvas gives a minimum
                // of 300 by 360.
                MinimumSize = new Size(Math.Min(380, size.Width), Math.Min(360, size.Height));
                for (int i = 0; i < items.Count; i++)
                {
                    Control c = CreateDesignerPlaylistControl(items[i]);
                    if (c != null) Controls.Add(c);
                }

                AddDesignerFolderTextSearchButtonIfNeeded();

                // The frame labels are pushed to the back of the z-order so they don't cover the
                // controls drawn over them. SendToBack moves a control to the end of the
                // collection, so a copy is walked.
                Control[] controls = new Control[Controls.Count];
                // The copy must be made after every control has been added, including the search
                // button, so each frame label is included.
                Controls.CopyTo(controls, 0);
                for (int i = 0; i < controls.Length; i++)
                {
                    Control c = controls[i];
                    if (c is Label && (c.Name == "RiquadroPlaylist" || c.Name == "RiquadroTrasferimento" || c.Name == "RiquadroCartelle")) c.SendToBack();
                }
                ApplyDesignerPlaylistScaledBounds();
                // Bounds are applied once now and queued again on the UI thread, so they are
                // recomputed after the pending layout work has run. From the constructor, before
                // the window exists, that happens when the form is first shown.
                if (IsHandleCreated)
                {
                    BeginInvoke((Action)ApplyDesignerPlaylistScaledBounds);
                    BeginInvoke((Action)RestartDesignerPlaylistLayoutTimer);
                }
                else Shown += delegate { ApplyDesignerPlaylistScaledBounds(); RestartDesignerPlaylistLayoutTimer(); };
                ResumeLayout(true);
                AppTheme.ApplyToForm(this);
            }
            catch { ResumeLayout(true); }
        }

        /// <summary>
        /// Looks in this order: the user's Documents folder, then a Layouts subfolder in the
        /// startup folder, in its parent, and in its grandparent. For a startup folder
        /// X\bin\Release, that means X\bin\Release\Layouts, then X\bin\Layouts, then X\Layouts.
        /// </summary>
        private static string FindDesignerLayoutPath(string fileName)
        {
            string documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
            if (File.Exists(documents)) return documents;
            string start = Path.Combine(Application.StartupPath, "Layouts", fileName);
            if (File.Exists(start)) return start;
            DirectoryInfo parent = Directory.GetParent(Application.StartupPath);
            if (parent != null)
            {
                string fromParent = Path.Combine(parent.FullName, "Layouts", fileName);
                if (File.Exists(fromParent)) return fromParent;
                DirectoryInfo grandParent = Directory.GetParent(parent.FullName);
                if (grandParent != null)
                {
                    string fromGrandParent = Path.Combine(grandParent.FullName, "Layouts", fileName);
                    if (File.Exists(fromGrandParent)) return fromGrandParent;
                }
            }
            // When no candidate exists, a path in the startup folder is returned without checking
            // it; the caller's File.Exists test then fails and the default layout is kept.
            return Path.Combine(Application.StartupPath, fileName);
        }
    }
}
