/*
 * Declares the state of the program's main window, which combines playlist and folder-browser
 * controls, seven Windows Forms timers, audio and MIDI players, and many companion windows. A
 * large set of flags, counters and paths tracks playback, layout, window grouping and
 * minimize-restore behaviour. A sound-font preload group is made up of a lock object, a queue, a
 * lookup set and a worker-running flag. Per-song settings, custom names, volume scores and a
 * text-search cache are kept in string-keyed dictionaries, and per-track mute, solo and volume
 * choices are kept in int-keyed collections.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        private const int SoundFontDisplayDeviceId = -10000;

        /// <summary>
        /// Readonly controls are assigned once, during construction, and keep the same instance
        /// afterwards; the two search buttons below are not readonly and can be replaced later.
        /// </summary>
        private readonly ListBox _playlist;
        private readonly ComboBox _playlistNames;
        private readonly ListBox _folderFiles;
        private readonly TextBox _folderPath;
        private readonly TextBox _folderSearch;
        private Button _folderSearchButton;
        private Button _folderSearchTextButton;
        private readonly ToolTip _tips;
        private readonly Label _title;
        private readonly TrackBar _seek;
        private readonly SplitContainer _split;
        /// <summary>
        /// Windows Forms timers raise Tick on the UI thread, so their handlers can work with these
        /// controls without marshalling to another thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer;
        private readonly System.Windows.Forms.Timer _fadeTimer;
        private readonly System.Windows.Forms.Timer _splitterLayoutTimer;
        private readonly System.Windows.Forms.Timer _designerPlaylistLayoutTimer;
        private readonly System.Windows.Forms.Timer _jumpTimer;
        private readonly System.Windows.Forms.Timer _audioSeekSettleTimer;
        private readonly System.Windows.Forms.Timer _lyricsGroupBringTimer;
        private readonly ResponsiveUiScaler _responsiveScaler;
        private readonly ControlledMidiPlayer _player;
        private readonly AudioPlayer _audio;
        private readonly MidiKaraokeReader _reader;
        private readonly LyricsForm _lyrics;
        private readonly PlayerForm _playerWindow;
        private readonly LiveForm _liveWindow;
        private readonly ChordForm _chords;
        private readonly PianoForm _piano;
        private readonly StaffForm _staff;
        private readonly MidiInfoEditorForm _midiInfo;
        private readonly OutputMonitorForm _output;
        private readonly MidiToolsForm _midiTools;
        /// <summary>
        /// Unlike most companion windows here, _help is not readonly, so it can start null and be
        /// created or replaced after construction; the same holds for _secondaryControlsForm.
        /// </summary>
        private HelpForm _help;
        private readonly TapSyncForm _tapSync;
        private readonly VideoForm _video;
        private SecondaryControlsForm _secondaryControlsForm;
        /// <summary>
        /// Being readonly, this is the same lock instance for the form's whole lifetime, so code
        /// that locks on it always shares one lock.
        /// </summary>
        private readonly object _soundFontPreloadSync;
        /// <summary>
        /// Each entry carries two strings and an int, and a Queue hands entries back in the order
        /// they were added.
        /// </summary>
        private readonly Queue<Tuple<string, string, int>> _soundFontPreloadQueue;
        /// <summary>
        /// A HashSet keeps each entry at most once, so adding a value already present changes
        /// nothing. Held beside the queue, it answers membership without scanning the queue.
        /// </summary>
        private readonly HashSet<string> _soundFontPreloadQueued;
        /// <summary>
        /// Stays null until a song is assigned, so code that reads it has to allow for null.
        /// </summary>
        private MidiSong _song;
        private bool _seeking;
        private bool _playing;
        private bool _closingAll;
        private bool _compactChordsVisible;
        private bool _titlePreviewVisible;
        private bool _introOutroVisible;
        private bool _liturgicalInfoVisible;
        private bool _psalmsEnabled;
        private bool _loadingPlaylists;
        private bool _loadingSongSettings;
        private bool _hasSavedWindowLayout;
        private bool _loadingPlaylistItems;
        private bool _currentIsAudio;
        private bool _currentIsSoundFontAudio;
        private bool _currentIsPrayer;
        private bool _currentIsVideo;
        private bool _syncingWindowState;
        private bool _autoVolumeEnabled;
        private bool _vocalCutEnabled;
        private bool _soundFontLiveEnabled;
        private bool _graphicKaraokeEnabled;
        private bool _soundFontWarningShown;
        private bool _soundFontMixerWarningShown;
        private bool _suppressSoundFontMixerWarning;
        private bool _autoPlayEnabled;
        private bool _bypassSoundFontOnce;
        private bool _liveModeActive;
        private bool _restoreMainAfterMinimize;
        private bool _restoreLyricsAfterMinimize;
        private bool _restoreChordsAfterMinimize;
        private bool _restorePianoAfterMinimize;
        private bool _restoreStaffAfterMinimize;
        private bool _restoreInfoAfterMinimize;
        private bool _restoreTapSyncAfterMinimize;
        private bool _restoreOutputAfterMinimize;
        private bool _snappingWindows;
        private bool _bringingWindowGroupToFront;
        private bool _designerPlaylistLayoutActive;
        private bool _windowsMinimizedAsGroup;
        private bool _folderSearchInsideText;
        /// <summary>
        /// Starts null and holds a Form reference only after one is assigned.
        /// </summary>
        private Form _pendingGroupActiveWindow;
        /// <summary>
        /// These int fields start at 0 and keep that value until first assigned.
        /// </summary>
        private int _fadeVolume;
        private int _autoAudioVolume;
        private int _pendingJumpMs;
        private int _designerPlaylistLayoutPasses;
        private int _midiDeviceId;
        private int _transposeSemitones;
        private int _vocalTrackOverride;
        private int _chordNameMode;
        private int _lyricsFontScaleStep;
        private int _layoutScalePercent;
        private int _openedPlaylistIndex;
        private int _lastAudioPositionMs;
        /// <summary>
        /// Starts false until it is assigned.
        /// </summary>
        private bool _soundFontPreloadWorkerRunning;
        private string _openedSongPath;
        private string _soundFontPath;
        private string _currentPlaylistName;
        /// <summary>
        /// Starts as Size.Empty, with width and height 0, while _designerPlaylistItems below starts
        /// null.
        /// </summary>
        private Size _designerPlaylistCanvasSize;
        private List<LayoutPreviewItem> _designerPlaylistItems;
        private readonly Dictionary<string, SongSettings> _songSettings;
        private readonly Dictionary<string, string> _customNames;
        private readonly Dictionary<string, double> _songVolumeScores;
        /// <summary>
        /// Each key maps to one Tuple pairing a DateTime with a string; assigning to an existing
        /// key replaces the whole pair.
        /// </summary>
        private readonly Dictionary<string, Tuple<DateTime, string>> _karaokeTextSearchCache;
        /// <summary>
        /// Track numbers in a HashSet can't repeat, so marking one track muted twice leaves a
        /// single entry.
        /// </summary>
        private readonly HashSet<int> _midiInfoMutedTracks;
        /// <summary>
        /// As with the muted set, a track number appears here at most once.
        /// </summary>
        private readonly HashSet<int> _midiInfoSoloTracks;
        /// <summary>
        /// One volume per track number; assigning to an existing key replaces its value rather than
        /// adding a second one.
        /// </summary>
        private readonly Dictionary<int, int> _midiInfoTrackVolumes;
        /// <summary>
        /// Starts null until a folder path is assigned.
        /// </summary>
        private string _currentFolder;
    }
}
