/*
 * Turns lyric text into a list of tap points, either one per word or one per syllable by Italian
 * rules. While the song plays, each Space or Enter press stamps the current point with the
 * playback position and moves to the next one. All state lives in `_tokens` plus the cursor
 * `_index`. The text box, the owner-drawn list, the large preview and the status bar are all
 * redrawn from that state after every change. `SetSong` must run first: it fills the text box and
 * then either loads existing timing or builds fresh points. Saving writes a MIDI copy, a tagged
 * audio sidecar or an LRC file, and a password-gated service dialog adds or removes parenthesised
 * signature lines across whole folders.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// Each button, key shortcut and timer runs on the UI thread and changes the shared
    /// `_tokens`/`_index` pair. Each change is followed by some mix of
    /// `RefreshList`/`RefreshListItem`, `SelectCurrent` and `UpdateCurrentLabel`, so that the views
    /// agree with that state.
    /// </summary>
    internal sealed class TapSyncForm : Form
    {
        /// <summary>
        /// Raised from the services dialog, which closes right after this handler returns; the form
        /// itself does nothing else for this action.
        /// </summary>
        public event EventHandler SongNameClicked;
        public event EventHandler SyncClicked;
        public event EventHandler StopClicked;
        /// <summary>
        /// Carries the playback position, in milliseconds, from which the owner should restart
        /// playback. `ResumeFromCurrentPoint` sets it to one second before the chosen point,
        /// clamped at zero.
        /// </summary>
        public event Action<int> ResumeSyncFromRequested;

        /// <summary>
        /// Subtracted from every tap in `TapCurrent`, so a tap made at playback position 5230
        /// stores 5090. Results below zero are clamped to 0.
        /// </summary>
        private const int TapLatencyCompensationMs = 140;
        /// <summary>
        /// `RunSignatureService` and `RunRemoveSignatureService` compare the entered code to this
        /// value after trimming it, and the comparison is case-sensitive.
        /// </summary>
        private const string ServiceAccessCode = "<service-access-code>";
        /// <summary>
        /// Fallback first signature line, used when the settings file under
        /// `Application.UserAppDataPath` is missing or cannot be read.
        /// </summary>
        private const string DefaultSignatureInfo = "( Sync by ........... with MelraFen 2026 )";
        private const string DefaultSignatureInfo2 = "( ............. )";

        private readonly TextBox _text = new TextBox();
        private readonly ListBox _list = new ListBox();
        private readonly RadioButton _words = new RadioButton();
        private readonly RadioButton _syllables = new RadioButton();
        private readonly ComboBox _advanceMode = new ComboBox();
        private readonly RichTextBox _current = new RichTextBox();
        private readonly Label _status = new Label();
        private readonly Timer _timer = new Timer();
        private readonly Timer _textChangedTimer = new Timer();
        private readonly ControlledMidiPlayer _player;
        private readonly Func<int> _positionProvider;
        /// <summary>
        /// Every tap point in text order. `TimeMs` is -1 until the point is tapped or given a time
        /// taken from a loaded song.
        /// </summary>
        private readonly List<TapSyncToken> _tokens = new List<TapSyncToken>();
        private MidiSong _song;
        private string _path;
        /// <summary>
        /// Index of the next token to tap. It ranges from 0 to `_tokens.Count`, and a value equal
        /// to `Count` means the pass is complete.
        /// </summary>
        private int _index;
        /// <summary>
        /// Set while `SetSong` writes the text box, so that `TextEdited` does not mark that text as
        /// a user edit.
        /// </summary>
        private bool _loadingText;
        /// <summary>
        /// True after the user types in the text box, until the tokens are rebuilt. It blocks
        /// `SaveCopy` once taps exist, and it adds the "Testo modificato" note to the status bar.
        /// </summary>
        private bool _textDirty;
        /// <summary>
        /// Raised while code changes the list selection itself. It makes
        /// `TokenListSelectedIndexChanged` ignore the change, so the change is not taken as a user
        /// moving `_index`.
        /// </summary>
        private bool _updatingListSelection;
        /// <summary>
        /// Marks text the user has edited. `SetSong` uses it to keep the current text and tokens
        /// when the same file is loaded again.
        /// </summary>
        private bool _customText;

        public TapSyncForm(ControlledMidiPlayer player) : this(player, null)
        {
        }

        /// <summary>
        /// `positionProvider`, when given, takes priority over `_player` as the source of playback
        /// time; see `GetPlaybackPosition`.
        /// </summary>
        public TapSyncForm(ControlledMidiPlayer player, Func<int> positionProvider)
        {
            _player = player;
            _positionProvider = positionProvider;
            Text = "Tap Sync";
            StartPosition = FormStartPosition.Manual;
            Size = new Size(820, 580);
            MinimumSize = new Size(640, 420);
            SizeGripStyle = SizeGripStyle.Show;
            // `KeyPreview` lets `TapSyncKeyDown` see Space, Enter and Backspace before the focused
            // control does.
            KeyPreview = true;
            BackColor = AppTheme.AppBackground;

            // Three rows: a 230-pixel top area for the buttons and preview, a stretching middle
            // area for the text and list, and a 28-pixel status line.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8), RowCount = 3, ColumnCount = 1 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 230));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Controls.Add(root);

            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(top, 0, 0);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            top.Controls.Add(buttons, 0, 0);

            // Switching between words and syllables calls `PrepareTokens`, which rebuilds the
            // points from the text. Taps already made are lost; only times that
            // `ApplyTimesFromLoadedSong` can match from the loaded song come back.
            _words.Text = "Parole"; _words.Width = 70; _words.Checked = true; _words.ForeColor = AppTheme.TextPrimary; _words.CheckedChanged += delegate { if (_words.Checked) PrepareTokens(); };
            buttons.Controls.Add(_words);
            _syllables.Text = "Sillabe"; _syllables.Width = 70; _syllables.ForeColor = AppTheme.TextPrimary; _syllables.CheckedChanged += delegate { if (_syllables.Checked) PrepareTokens(); };
            buttons.Controls.Add(_syllables);
            _advanceMode.Width = 92;
            _advanceMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _advanceMode.Items.Add("Anticipo -1");
            _advanceMode.Items.Add("Anticipo 0");
            _advanceMode.Items.Add("Anticipo +1");
            // Index 1 is the neutral choice: `GetAdvanceOffsetMs` returns +500 ms for index 0,
            // -500 ms for index 2 and 0 here.
            _advanceMode.SelectedIndex = 1;
            AppTheme.StyleCombo(_advanceMode);
            buttons.Controls.Add(_advanceMode);
            // After raising the event, focus goes back to the list so that the next Space press
            // taps instead of pressing this button again.
            AddButton(buttons, "Sync", 54, delegate { if (SyncClicked != null) SyncClicked(this, EventArgs.Empty); FocusForTapping(); });
            AddButton(buttons, "Stop", 54, delegate { if (StopClicked != null) StopClicked(this, EventArgs.Empty); FocusForTapping(); });
            AddButton(buttons, "Tap", 52, delegate { TapCurrent(); });
            AddButton(buttons, "<", 36, delegate { MoveSyncIndex(-1); });
            AddButton(buttons, ">", 36, delegate { MoveSyncIndex(1); });
            AddButton(buttons, "Da qui", 66, delegate { ResumeFromCurrentPoint(); });
            AddButton(buttons, "Azzera", 66, delegate { ResetTaps(); });
            AddButton(buttons, "Salva Sync", 90, delegate { SaveCopy(); });
            AddButton(buttons, "Servizi", 66, delegate { ShowServices(); });

            _current.Dock = DockStyle.Fill;
            _current.Font = new Font("Segoe UI", 30, FontStyle.Bold);
            _current.BackColor = Color.FromArgb(30, 30, 30);
            _current.ForeColor = AppTheme.TextPrimary;
            _current.BorderStyle = BorderStyle.None;
            _current.ReadOnly = true;
            _current.Multiline = true;
            _current.ScrollBars = RichTextBoxScrollBars.None;
            _current.ShortcutsEnabled = false;
            top.Controls.Add(_current, 0, 1);

            // The lyric text goes in the left pane and the tap point list in the right pane.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 390 };
            split.BackColor = AppTheme.AppBackground;
            root.Controls.Add(split, 0, 1);

            _text.Dock = DockStyle.Fill;
            _text.Multiline = true;
            _text.ScrollBars = ScrollBars.Vertical;
            _text.Font = new Font("Segoe UI", 14, FontStyle.Regular);
            _text.BackColor = AppTheme.CardBackground;
            _text.ForeColor = AppTheme.TextPrimary;
            _text.BorderStyle = BorderStyle.FixedSingle;
            _text.TextChanged += TextEdited;
            split.Panel1.Controls.Add(_text);

            _list.Dock = DockStyle.Fill;
            _list.Font = new Font("Consolas", 20, FontStyle.Regular);
            // Owner drawing lets `DrawTokenItem` colour the current row yellow and the timed rows
            // green.
            _list.DrawMode = DrawMode.OwnerDrawFixed;
            _list.ItemHeight = 42;
            _list.BackColor = AppTheme.ListBackground;
            _list.ForeColor = AppTheme.TextPrimary;
            _list.DrawItem += DrawTokenItem;
            _list.SelectedIndexChanged += TokenListSelectedIndexChanged;
            split.Panel2.Controls.Add(_list);

            _status.Dock = DockStyle.Fill;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            AppTheme.StyleSecondaryLabel(_status);
            root.Controls.Add(_status, 0, 2);

            KeyDown += TapSyncKeyDown;
            // Every 120 ms the status line is rebuilt, so the displayed playback position follows
            // the player without any event from it.
            _timer.Interval = 120;
            _timer.Tick += delegate { UpdateStatus(); };
            _timer.Start();
            // Both timers are created by this form and released together with it.
            Disposed += delegate { _timer.Dispose(); _textChangedTimer.Dispose(); };
            _textChangedTimer.Interval = 650;
            // Waits for a 650 ms pause after the last edit before rebuilding the points. Each
            // keystroke restarts the timer in `TextEdited`.
            _textChangedTimer.Tick += delegate
            {
                _textChangedTimer.Stop();
                // The rebuild runs only while nothing is tapped, because `PrepareTokens` would
                // reset every time.
                if (_textDirty && CountDone() == 0)
                    PrepareTokens();
            };
            AppTheme.ApplyToForm(this);
        }

        public void FocusForTapping()
        {
            Activate();
            _list.Focus();
        }

        /// <summary>
        /// Starts a pass from the first point with every time cleared. If the text was edited or no
        /// points exist yet, the points are rebuilt from the current text first.
        /// </summary>
        public void BeginNewSyncPass()
        {
            if (_textDirty || _tokens.Count == 0)
                PrepareTokens();
            ResetTaps();
            FocusForTapping();
        }

        public bool HasTapData
        {
            get { return CountDone() > 0; }
        }

        public bool IsSyncPassActive
        {
            // True only while the form is visible and some point is still untapped. Once `_index`
            // reaches `Count`, the pass counts as finished.
            get { return Visible && _tokens.Count > 0 && _index >= 0 && _index < _tokens.Count; }
        }

        /// <summary>
        /// Shared by this form's key handler and any caller that forwards keys. Space or Enter
        /// taps, Backspace steps back, and it returns true only when it acted on the key.
        /// </summary>
        public bool HandleTapShortcut(Keys key)
        {
            // While the text box has focus, these keys are left for typing lyrics.
            if (_text.Focused)
                return false;
            if (key == Keys.Space || key == Keys.Enter)
            {
                TapCurrent();
                FocusForTapping();
                return true;
            }
            if (key == Keys.Back)
            {
                StepBack();
                FocusForTapping();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares full paths without regard to case. If either path cannot be resolved, it falls
        /// back to comparing the raw strings the same way. It returns false when either path is
        /// null or empty.
        /// </summary>
        public bool IsForPath(string path)
        {
            if (string.IsNullOrEmpty(_path) || string.IsNullOrEmpty(path))
                return false;
            try
            {
                return string.Equals(Path.GetFullPath(_path), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(_path, path, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Loading the file that is already open keeps the current text and tokens whenever the
        /// user has edited or tapped anything. In that case only the song reference, the path and
        /// the window title change.
        /// </summary>
        public void SetSong(MidiSong song, string path)
        {
            bool sameFileAndUnsavedTaps = IsForPath(path) &&
                (_customText || _textDirty || CountDone() > 0);
            _song = song;
            _path = path;
            Text = song == null ? "Tap Sync" : "Tap Sync - " + song.Title;
            if (sameFileAndUnsavedTaps)
                return;
            // Turns off `TextEdited` for this assignment only, so that loading the text does not
            // make it look like a user edit.
            _loadingText = true;
            _text.Text = ExtractPlainText(song);
            _loadingText = false;
            _textDirty = false;
            _customText = false;
            // A song that carries the tap-sync marker event is shown with its stored syllable
            // times. Any other song gets fresh points from the text, with times copied from the
            // song where `ApplyTimesFromLoadedSong` finds a match.
            if (HasExistingTapSync(song))
                LoadTokensFromSong();
            else
                PrepareTokens();
        }

        private void AddButton(FlowLayoutPanel panel, string text, int width, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = width;
            b.Height = 28;
            b.Click += click;
            AppTheme.StyleButton(b, false);
            panel.Controls.Add(b);
        }

        private void PrepareTokens()
        {
            PrepareTokens(false);
        }

        /// <summary>
        /// Rebuilds `_tokens` from the text box. Blank lines are skipped, but their indexes still
        /// count, so `LineIndex` stays equal to the text line number. A line that looks like an
        /// info line becomes a single token; any other line is split by the current word or
        /// syllable mode.
        /// </summary>
        private void PrepareTokens(bool keepExistingTimes)
        {
            // Old times can be restored only by position, so they are kept just when the rebuilt
            // list has exactly the same length.
            List<int> oldTimes = keepExistingTimes ? _tokens.Select(t => t.TimeMs).ToList() : new List<int>();
            _textDirty = false;
            _tokens.Clear();
            _index = 0;
            string[] lines = _text.Text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex];
                string trimmed = line.Trim();
                if (trimmed.Length == 0)
                    continue;
                bool info = IsInfoLine(trimmed);
                // Every token ends with a space, or at least the last token of each word does.
                // Joining a line's tokens therefore gives back readable text.
                List<string> parts = info ? new List<string> { trimmed + " " } : (_syllables.Checked ? SplitSyllables(trimmed) : SplitWords(trimmed));
                bool first = true;
                foreach (string part in parts)
                {
                    _tokens.Add(new TapSyncToken { Text = part, TimeMs = -1, LineStart = first, LineIndex = lineIndex, IsInfo = info });
                    first = false;
                }
            }
            // With `keepExistingTimes` and a different count, neither branch runs, so every new
            // token stays at -1.
            if (keepExistingTimes && oldTimes.Count == _tokens.Count)
            {
                for (int i = 0; i < _tokens.Count; i++)
                    _tokens[i].TimeMs = oldTimes[i];
            }
            else if (!keepExistingTimes)
            {
                ApplyTimesFromLoadedSong();
            }
            RefreshList();
            SelectCurrent();
            UpdateCurrentLabel();
        }

        /// <summary>
        /// Tries to keep the recorded times after a text edit. A song with stored tap sync is
        /// rebuilt line by line; otherwise the list is rebuilt and the old times are copied back by
        /// position. It returns true only when the count is unchanged and every old point had a
        /// time.
        /// </summary>
        private bool PrepareEditedTokensKeepingTimes()
        {
            if (HasExistingTapSync(_song))
            {
                return RebuildEditedTokensFromLoadedSync();
            }

            List<int> oldTimes = _tokens.Select(t => t.TimeMs).ToList();
            int oldDone = oldTimes.Count(t => t >= 0);
            PrepareTokens(true);
            bool sameCount = oldTimes.Count == _tokens.Count;
            // `oldDone` counts the timed tokens before the rebuild. When it equals the new count,
            // no point can be left without a time.
            bool alreadyDone = oldDone == _tokens.Count;
            if (sameCount && alreadyDone)
            {
                _textDirty = false;
                return true;
            }

            // When this message shows, the list has already been rebuilt from the edited text.
            // Times were copied back only if the count stayed the same.
            MessageBox.Show(this,
                "Il testo modificato non ha lo stesso numero di parole/sillabe del testo gia sincronizzato. Posso mantenere i tempi solo se correggi o sostituisci testo senza aggiungere o togliere punti di sincronizzazione.",
                "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Builds one token per stored syllable, or one per line if the line has no syllables, and
        /// takes the stored times as they are. Lines that are null or blank add no tokens.
        /// </summary>
        private void LoadTokensFromSong()
        {
            _tokens.Clear();
            _index = 0;
            if (_song == null || _song.Lines == null)
                return;
            for (int lineIndex = 0; lineIndex < _song.Lines.Count; lineIndex++)
            {
                LyricLine line = _song.Lines[lineIndex];
                if (line == null || string.IsNullOrWhiteSpace(line.Text))
                    continue;
                List<LyricSyllable> syllables = line.Syllables == null ? new List<LyricSyllable>() : line.Syllables;
                if (syllables.Count == 0)
                {
                    _tokens.Add(new TapSyncToken { Text = line.Text + " ", TimeMs = line.TimeMs, LineStart = true, LineIndex = lineIndex, IsInfo = line.IsInfo });
                    continue;
                }
                for (int i = 0; i < syllables.Count; i++)
                {
                    string part = syllables[i].Text ?? "";
                    // The last syllable of each line gets a trailing space so that line text
                    // joined from tokens keeps its words apart.
                    if (i == syllables.Count - 1 && !part.EndsWith(" "))
                        part += " ";
                    _tokens.Add(new TapSyncToken
                    {
                        Text = part,
                        TimeMs = syllables[i].TimeMs,
                        LineStart = i == 0,
                        LineIndex = lineIndex,
                        IsInfo = line.IsInfo
                    });
                }
            }
            // The cursor is placed after the number of timed tokens. A song with every point timed
            // therefore opens as a completed pass.
            _index = Math.Min(_tokens.Count, _tokens.Count(t => t.TimeMs >= 0));
            RefreshList();
            SelectCurrent();
            UpdateCurrentLabel();
        }

        /// <summary>
        /// Pairs the Nth non-empty edited line with the Nth non-blank loaded line, then splits each
        /// edited line into exactly as many parts as that loaded line has times. A loaded line with
        /// syllables at 1000, 1300 and 1800 edited to "ciao a tutti" splits into three words and
        /// keeps all three times.
        /// </summary>
        private bool RebuildEditedTokensFromLoadedSync()
        {
            if (_song == null || _song.Lines == null)
                return false;
            string[] editedLines = _text.Text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var nonEmptyEdited = editedLines
                .Select((text, index) => new { Text = text.Trim(), Index = index })
                .Where(x => x.Text.Length > 0)
                .ToList();
            List<LyricLine> loadedLines = _song.Lines.Where(l => l != null && !string.IsNullOrWhiteSpace(l.Text)).ToList();
            // Adding or removing a whole line would shift every later line onto the wrong times,
            // so a different line count stops the rebuild.
            if (nonEmptyEdited.Count != loadedLines.Count)
            {
                ShowCannotKeepTimes();
                return false;
            }

            List<TapSyncToken> rebuilt = new List<TapSyncToken>();
            for (int i = 0; i < loadedLines.Count; i++)
            {
                LyricLine loaded = loadedLines[i];
                List<int> times = GetLineTimes(loaded);
                // A loaded line without syllables still gives one time, its line time, so it can
                // take a single edited token.
                if (times.Count == 0)
                    times.Add(loaded.TimeMs);
                List<string> parts = SplitEditedLineForExistingTimes(nonEmptyEdited[i].Text, times.Count, loaded.IsInfo);
                if (parts.Count != times.Count)
                {
                    ShowCannotKeepTimes();
                    return false;
                }
                for (int p = 0; p < parts.Count; p++)
                {
                    rebuilt.Add(new TapSyncToken
                    {
                        Text = parts[p],
                        TimeMs = times[p],
                        LineStart = p == 0,
                        LineIndex = nonEmptyEdited[i].Index,
                        IsInfo = loaded.IsInfo || IsInfoLine(nonEmptyEdited[i].Text)
                    });
                }
            }

            // `_tokens` is replaced only after every line has matched, so a failure part way
            // leaves the previous list unchanged.
            _tokens.Clear();
            _tokens.AddRange(rebuilt);
            _index = Math.Min(_tokens.Count, _tokens.Count(t => t.TimeMs >= 0));
            _textDirty = false;
            RefreshList();
            SelectCurrent();
            UpdateCurrentLabel();
            return true;
        }

        /// <summary>
        /// Returns the line's syllable times in order. For a line with no syllables it returns the
        /// line time alone, or an empty list when the text is blank.
        /// </summary>
        private static List<int> GetLineTimes(LyricLine line)
        {
            if (line.Syllables != null && line.Syllables.Count > 0)
                return line.Syllables.Select(s => s.TimeMs).ToList();
            return string.IsNullOrWhiteSpace(line.Text) ? new List<int>() : new List<int> { line.TimeMs };
        }

        /// <summary>
        /// Tries words first and syllables second, and uses whichever split gives exactly
        /// `expectedCount` parts. An empty list means no split fits; the caller treats that as a
        /// mismatch.
        /// </summary>
        private static List<string> SplitEditedLineForExistingTimes(string line, int expectedCount, bool isInfo)
        {
            if (expectedCount <= 0)
                return new List<string>();
            // One expected time, or an info line, maps to the whole trimmed line as a single
            // token.
            if (expectedCount == 1 || isInfo || IsInfoLine(line))
                return new List<string> { line.Trim() + " " };
            List<string> words = SplitWords(line);
            if (words.Count == expectedCount)
                return words;
            List<string> syllables = SplitSyllables(line);
            if (syllables.Count == expectedCount)
                return syllables;
            return new List<string>();
        }

        private void ShowCannotKeepTimes()
        {
            MessageBox.Show(this,
                "Non riesco a riutilizzare automaticamente i tempi: il testo modificato non corrisponde agli stessi punti gia sincronizzati. Per mantenere i tempi puoi correggere o sostituire parole/sillabe senza aggiungerne o toglierne.",
                "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// A song counts as already tap-synced when one of its info events has exactly the reader's
        /// marker text, compared case-sensitively.
        /// </summary>
        private static bool HasExistingTapSync(MidiSong song)
        {
            return song != null && song.InfoEvents != null &&
                song.InfoEvents.Any(e => string.Equals(e.Text, MidiKaraokeReader.TapSyncMarker, StringComparison.Ordinal));
        }

        /// <summary>
        /// Copies times from the loaded song into freshly built tokens. It matches the whole
        /// flattened list first, then line by line. A multi-token line gets times only if its
        /// syllable count matches exactly, otherwise it stays at -1. Each token line is paired with
        /// the song line of its LineIndex, as the text holds one line per song line.
        /// </summary>
        private void ApplyTimesFromLoadedSong()
        {
            if (_song == null || _song.Lines == null || _song.Lines.Count == 0 || _tokens.Count == 0)
                return;
            List<int> syncTimes = GetLoadedSyncTimes();
            // A whole-song match in the flattened order is tried first. It applies to all tokens
            // at once and places the cursor after the timed ones.
            if (syncTimes.Count == _tokens.Count)
            {
                for (int i = 0; i < _tokens.Count; i++)
                    _tokens[i].TimeMs = syncTimes[i];
                _index = Math.Min(_tokens.Count, _tokens.Count(t => t.TimeMs >= 0));
                return;
            }

            List<int> lineIndexes = _tokens.Select(t => t.LineIndex).Distinct().OrderBy(i => i).ToList();
            // `lineIndexes` is sorted, so the loop stops at the first text line that has no
            // matching song line.
            for (int j = 0; j < lineIndexes.Count && lineIndexes[j] < _song.Lines.Count; j++)
            {
                int lineIndex = lineIndexes[j];
                LyricLine line = _song.Lines[lineIndex];
                List<TapSyncToken> lineTokens = _tokens.Where(t => t.LineIndex == lineIndex).ToList();
                if (lineTokens.Count == 0)
                    continue;
                // A single-token line takes the line's start time even when the song line has
                // several syllables.
                if (lineTokens.Count == 1)
                {
                    lineTokens[0].TimeMs = line.TimeMs;
                    continue;
                }
                if (line.Syllables != null && line.Syllables.Count == lineTokens.Count)
                {
                    for (int i = 0; i < lineTokens.Count; i++)
                        lineTokens[i].TimeMs = line.Syllables[i].TimeMs;
                }
            }
            // If nothing matched, `_index` keeps the 0 set by `PrepareTokens`.
            if (_tokens.Any(t => t.TimeMs >= 0))
                _index = Math.Min(_tokens.Count, _tokens.Count(t => t.TimeMs >= 0));
        }

        /// <summary>
        /// Flattens the song's times: all syllable times of a line in order, or the line time for a
        /// line with text but no syllables.
        /// </summary>
        private List<int> GetLoadedSyncTimes()
        {
            List<int> times = new List<int>();
            if (_song == null || _song.Lines == null)
                return times;
            foreach (LyricLine line in _song.Lines)
            {
                if (line.Syllables != null && line.Syllables.Count > 0)
                {
                    times.AddRange(line.Syllables.Select(s => s.TimeMs));
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(line.Text))
                    times.Add(line.TimeMs);
            }
            return times;
        }

        /// <summary>
        /// Stamps the current point with the latency-adjusted playback time and moves the cursor
        /// on. Only the two affected rows are redrawn, which avoids rebuilding a long list on every
        /// tap. Nothing happens once the pass is complete.
        /// </summary>
        private void TapCurrent()
        {
            if (_index < 0 || _index >= _tokens.Count)
                return;
            int tappedIndex = _index;
            int pos = Math.Max(0, GetPlaybackPosition() - TapLatencyCompensationMs);
            _tokens[tappedIndex].TimeMs = pos;
            _index++;
            // Updating the list items and the selection would otherwise reach
            // `TokenListSelectedIndexChanged` and could move `_index` again.
            _updatingListSelection = true;
            try
            {
                RefreshListItem(tappedIndex);
                RefreshListItem(_index);
                SelectCurrent();
            }
            finally
            {
                _updatingListSelection = false;
            }
            UpdateCurrentLabel();
        }

        /// <summary>
        /// Moves back one point and clears its time, so that point must be tapped again. From a
        /// completed pass this clears the last point; at index 0 it clears the first point and
        /// stays there.
        /// </summary>
        private void StepBack()
        {
            if (_tokens.Count == 0)
                return;
            int previousIndex = _index;
            _index = Math.Max(0, _index - 1);
            _tokens[_index].TimeMs = -1;
            _updatingListSelection = true;
            try
            {
                RefreshListItem(previousIndex);
                RefreshListItem(_index);
                SelectCurrent();
            }
            finally
            {
                _updatingListSelection = false;
            }
            UpdateCurrentLabel();
        }

        /// <summary>
        /// Moves the cursor without changing any time, clamped to the first and last point. It
        /// cannot step past the last point into the completed state.
        /// </summary>
        private void MoveSyncIndex(int delta)
        {
            if (_tokens.Count == 0)
                PrepareTokens();
            if (_tokens.Count == 0)
                return;
            int previousIndex = _index;
            _index = Math.Max(0, Math.Min(_tokens.Count - 1, _index + delta));
            SelectCurrent();
            RefreshListItem(previousIndex);
            RefreshListItem(_index);
            UpdateCurrentLabel();
            FocusForTapping();
        }

        /// <summary>
        /// Restarts tapping at the point selected in the list. Every time from that point to the
        /// end is cleared, and the owner is asked to resume playback one second early. A point
        /// timed at 42300 resumes at 41300; an untimed point resumes one second before the current
        /// playback position.
        /// </summary>
        private void ResumeFromCurrentPoint()
        {
            if (_tokens.Count == 0)
                PrepareTokens();
            if (_tokens.Count == 0)
                return;
            UseSelectedListPoint();
            if (_index < 0 || _index >= _tokens.Count)
                _index = 0;
            // The lead time must be taken before the loop below clears this point's time.
            int resumeMs = _tokens[_index].TimeMs >= 0
                ? Math.Max(0, _tokens[_index].TimeMs - 1000)
                : Math.Max(0, GetPlaybackPosition() - 1000);
            for (int i = _index; i < _tokens.Count; i++)
                _tokens[i].TimeMs = -1;
            RefreshList();
            SelectCurrent();
            UpdateCurrentLabel();
            FocusForTapping();
            if (ResumeSyncFromRequested != null)
                ResumeSyncFromRequested(resumeMs);
        }

        /// <summary>
        /// A row the user clicked becomes the cursor. With no valid selection the cursor stays
        /// where it is.
        /// </summary>
        private void UseSelectedListPoint()
        {
            if (_list.SelectedIndex >= 0 && _list.SelectedIndex < _tokens.Count)
            {
                _index = _list.SelectedIndex;
            }
        }

        private void ResetTaps()
        {
            foreach (TapSyncToken t in _tokens) t.TimeMs = -1;
            _index = 0;
            RefreshList();
            SelectCurrent();
            UpdateCurrentLabel();
        }

        /// <summary>
        /// Saves only a complete pass, and only if the source file still exists. Audio files (.mp3,
        /// .wav) get a sidecar file. MIDI sources get a copy written by `TapSyncMidiWriter` from
        /// the advanced token times, together with the ids and tracks of the karaoke events taken
        /// from the loaded song.
        /// </summary>
        private void SaveCopy()
        {
            if (_song == null || string.IsNullOrEmpty(_path) || !File.Exists(_path))
                return;
            // Edits made before any tap are applied quietly. Edits made after tapping began would
            // no longer match the recorded points, so saving is refused.
            if (_textDirty && CountDone() == 0)
                PrepareTokens();
            else if (_textDirty && CountDone() > 0)
            {
                MessageBox.Show(this, "Hai modificato il testo dopo aver iniziato il Tap Sync. Premi Prepara per rigenerare la lista e poi rifai la sincronizzazione.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_tokens.Count == 0)
                PrepareTokens();
            int remaining = _tokens.Count(t => t.TimeMs < 0);
            if (remaining > 0)
            {
                MessageBox.Show(this, "Mancano ancora " + remaining + " punti Tap Sync.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Audio saves also use the advance shift, since `GetTokensForSave()` passes true.
            if (IsAudioPath(_path))
            {
                SaveAudioSidecar(GetTokensForSave());
                return;
            }
            string directory = Path.GetDirectoryName(_path);
            string defaultName = Path.GetFileNameWithoutExtension(_path) + " TapSync.mid";
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Salva copia MIDI sincronizzata";
                dialog.Filter = "MIDI (*.mid)|*.mid|Karaoke (*.kar)|*.kar";
                dialog.InitialDirectory = directory;
                dialog.FileName = defaultName;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                TapSyncMidiWriter.SaveCopy(_path, dialog.FileName, GetTokensForSave(), _song.ChordTempoEvents, _song.Division, GetKaraokeInfoIdsForReplacement(), GetKaraokeTracksForReplacement());
                MessageBox.Show(this, "Copia MIDI salvata.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Writes a copy that reuses existing times after text corrections instead of new taps.
        /// Times are taken as recorded, so no advance shift is applied. Missing times are filled
        /// from the loaded song when the flattened counts agree.
        /// </summary>
        private void SaveEditedSyncedCopy()
        {
            if (_song == null || string.IsNullOrEmpty(_path) || !File.Exists(_path))
                return;
            if (_tokens.Count == 0)
                PrepareTokens();
            if (_textDirty && !PrepareEditedTokensKeepingTimes())
                return;
            FillMissingTimesFromLoadedSongIfPossible();
            int remaining = _tokens.Count(t => t.TimeMs < 0);
            if (remaining > 0)
            {
                MessageBox.Show(this, "Non ci sono tempi completi da riutilizzare. Mancano ancora " + remaining + " punti Tap Sync.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (IsAudioPath(_path))
            {
                SaveAudioSidecar(GetTokensForSave(false));
                return;
            }
            SaveTokensToCopy("Salva copia MIDI con modifiche", Path.GetFileNameWithoutExtension(_path) + " Modificato.mid");
        }

        /// <summary>
        /// The default file name is the source name with the .sabokar extension. Choosing .lrc in
        /// the dialog writes the simpler line format instead.
        /// </summary>
        private void SaveAudioSidecar(List<TapSyncToken> tokens)
        {
            string defaultPath = Path.Combine(Path.GetDirectoryName(_path) ?? "", Path.GetFileNameWithoutExtension(_path) + ".sabokar");
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Salva sincronizzazione audio";
                dialog.Filter = "MelraFen audio karaoke (*.sabokar)|*.sabokar|LRC semplice (*.lrc)|*.lrc";
                dialog.InitialDirectory = Path.GetDirectoryName(_path);
                dialog.FileName = Path.GetFileName(defaultPath);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                if (string.Equals(Path.GetExtension(dialog.FileName), ".lrc", StringComparison.OrdinalIgnoreCase))
                    SaveAudioLrc(dialog.FileName, tokens);
                else
                    SaveAudioWelneviaKar(dialog.FileName, tokens);
                MessageBox.Show(this, "Sincronizzazione audio salvata.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Writes a header line, then one line per text line: "WELNEVIA|&lt;1 if
        /// info&gt;|&lt;base64 full text&gt;|&lt;ms&gt;:&lt;base64 part&gt;|...". Base64 keeps any
        /// "|" or ":" in the lyrics from breaking the fields. Parts are ordered by time, untimed
        /// parts are dropped, and a line with no timed part is left out.
        /// </summary>
        private static void SaveAudioWelneviaKar(string path, List<TapSyncToken> tokens)
        {
            List<string> lines = new List<string>();
            lines.Add("@WELNEVIA_AUDIO_TAPSYNC");
            foreach (var group in tokens.GroupBy(t => t.LineIndex).OrderBy(g => g.Key))
            {
                List<TapSyncToken> parts = group.Where(t => t.TimeMs >= 0).OrderBy(t => t.TimeMs).ToList();
                if (parts.Count == 0)
                    continue;
                string line = string.Concat(parts.Select(t => t.Text)).Trim();
                bool info = parts.Any(t => t.IsInfo);
                StringBuilder b = new StringBuilder();
                b.Append("WELNEVIA|").Append(info ? "1" : "0").Append("|").Append(ToBase64(line));
                foreach (TapSyncToken part in parts)
                    b.Append("|").Append(part.TimeMs).Append(":").Append(ToBase64(part.Text));
                lines.Add(b.ToString());
            }
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }

        /// <summary>
        /// One LRC line per text line, stamped with the time of its earliest timed part. Word and
        /// syllable times are not written.
        /// </summary>
        private static void SaveAudioLrc(string path, List<TapSyncToken> tokens)
        {
            List<string> lines = new List<string>();
            foreach (var group in tokens.GroupBy(t => t.LineIndex).OrderBy(g => g.Key))
            {
                List<TapSyncToken> parts = group.Where(t => t.TimeMs >= 0).OrderBy(t => t.TimeMs).ToList();
                if (parts.Count == 0)
                    continue;
                lines.Add("[" + FormatLrcTime(parts[0].TimeMs) + "]" + string.Concat(parts.Select(t => t.Text)).Trim());
            }
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }

        /// <summary>
        /// UTF-8 then Base64. A null input encodes as the empty string.
        /// </summary>
        private static string ToBase64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Invalid Base64 returns an empty string instead of throwing. Callers then simply see text
        /// that matches nothing.
        /// </summary>
        private static string FromBase64(string text)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(text ?? ""));
            }
            catch
            {
                return "";
            }
        }

        public void ShowServicesDialog()
        {
            ShowServices();
        }

        /// <summary>
        /// A fixed modal menu. The signature and song-name actions hide the menu while they run and
        /// close it afterwards. "Imposta firma finale" runs while the menu stays open.
        /// </summary>
        private void ShowServices()
        {
            using (Form form = new Form())
            using (Button signature = new Button())
            using (Button configureSignature = new Button())
            using (Button removeSignature = new Button())
            using (Button configureSongName = new Button())
            using (Button close = new Button())
            {
                form.Text = "Servizi Tap Sync";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(310, 204);
                signature.Text = "Firma testi sincronizzati";
                signature.SetBounds(18, 16, 274, 30);
                signature.Click += delegate { form.Hide(); RunSignatureService(); form.Close(); };
                configureSignature.Text = "Imposta firma finale";
                configureSignature.SetBounds(18, 52, 274, 30);
                configureSignature.Click += delegate { ConfigureSignatureDefaults(); };
                removeSignature.Text = "Cancella firme inserite";
                removeSignature.SetBounds(18, 88, 274, 30);
                removeSignature.Click += delegate { form.Hide(); RunRemoveSignatureService(); form.Close(); };
                configureSongName.Text = "Nome brano da inserire";
                configureSongName.SetBounds(18, 124, 274, 30);
                configureSongName.Click += delegate { form.Hide(); if (SongNameClicked != null) SongNameClicked(this, EventArgs.Empty); form.Close(); };
                close.Text = "Chiudi";
                close.DialogResult = DialogResult.Cancel;
                close.SetBounds(202, 164, 90, 28);
                form.Controls.Add(signature);
                form.Controls.Add(configureSignature);
                form.Controls.Add(removeSignature);
                form.Controls.Add(configureSongName);
                form.Controls.Add(close);
                form.CancelButton = close;
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Edits the two saved default signature lines without touching any file. Cancelling either
        /// prompt saves nothing.
        /// </summary>
        private void ConfigureSignatureDefaults()
        {
            string line1;
            string line2;
            LoadSignatureDefaults(out line1, out line2);
            string a = PromptText(this, "Imposta firma finale", "Prima riga predefinita:", line1, false);
            if (a == null)
                return;
            string b = PromptText(this, "Imposta firma finale", "Seconda riga facoltativa:", line2, false);
            if (b == null)
                return;
            SaveSignatureDefaults(NormalizeSignatureLine(a), NormalizeSignatureLine(b));
            MessageBox.Show(this, "Firma finale predefinita salvata.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Requires the service code, then asks for up to two signature lines and saves them as the
        /// new defaults. It appends them to every .sabokar, .mid and .kar file under a chosen
        /// folder, subfolders included. Blank lines are dropped, and nothing runs if both are
        /// blank.
        /// </summary>
        private void RunSignatureService()
        {
            string password = PromptText(this, "Accesso servizio", "Codice servizio:", "", true);
            if (password == null)
                return;
            if (!string.Equals(password.Trim(), ServiceAccessCode, StringComparison.Ordinal))
            {
                MessageBox.Show(this, "Codice servizio non valido.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string default1;
            string default2;
            LoadSignatureDefaults(out default1, out default2);
            string line1 = PromptText(this, "Firma testi sincronizzati", "Prima riga da aggiungere a fine testo:", default1, false);
            if (line1 == null)
                return;
            string line2 = PromptText(this, "Firma testi sincronizzati", "Seconda riga facoltativa:", default2, false);
            if (line2 == null)
                return;

            List<string> phrases = new List<string>();
            line1 = NormalizeSignatureLine(line1);
            line2 = NormalizeSignatureLine(line2);
            SaveSignatureDefaults(line1, line2);
            if (line1.Length > 0)
                phrases.Add(line1);
            if (line2.Length > 0)
                phrases.Add(line2);
            if (phrases.Count == 0)
                return;

            using (FolderBrowserDialog folder = new FolderBrowserDialog())
            {
                folder.Description = "Scegli la cartella con i file .sabokar da firmare";
                if (!string.IsNullOrEmpty(_path) && Directory.Exists(Path.GetDirectoryName(_path)))
                    folder.SelectedPath = Path.GetDirectoryName(_path);
                if (folder.ShowDialog(this) != DialogResult.OK)
                    return;

                List<string> files = new List<string>();
                files.AddRange(Directory.GetFiles(folder.SelectedPath, "*.sabokar", SearchOption.AllDirectories));
                files.AddRange(Directory.GetFiles(folder.SelectedPath, "*.mid", SearchOption.AllDirectories));
                files.AddRange(Directory.GetFiles(folder.SelectedPath, "*.kar", SearchOption.AllDirectories));
                // A file matched by more than one pattern is processed only once; the paths are
                // compared without regard to case.
                files = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (files.Count == 0)
                {
                    MessageBox.Show(this, "Nessun file .sabokar, .mid o .kar trovato nella cartella scelta.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                DialogResult confirm = MessageBox.Show(this,
                    "Aggiungo la firma a " + files.Count + " file .sabokar, .mid o .kar?\r\nLe righe della firma saranno " + phrases.Count + ".\r\nLa sincronizzazione esistente viene mantenuta.",
                    "Firma testi sincronizzati", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes)
                    return;

                int changed = 0;
                int already = 0;
                int errors = 0;
                foreach (string file in files)
                {
                    try
                    {
                        // The extension chooses the handler: .mid and .kar go through the MIDI
                        // reader and writer, and everything else is treated as the tagged text
                        // format.
                        int result = IsMidiPath(file) ? AppendSignatureToMidi(file, phrases) : AppendSignatureToWelneviaKar(file, phrases);
                        if (result > 0)
                            changed++;
                        else
                            already++;
                    }
                    catch
                    {
                        // A file that throws is counted as an error and the batch goes on with the
                        // next file.
                        errors++;
                    }
                }
                MessageBox.Show(this, "Firma completata.\r\nAggiornati: " + changed + "\r\nGia presenti o vuoti: " + already + "\r\nErrori: " + errors,
                    "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void RunRemoveSignatureService()
        {
            string password = PromptText(this, "Accesso servizio", "Codice servizio:", "", true);
            if (password == null)
                return;
            if (!string.Equals(password.Trim(), ServiceAccessCode, StringComparison.Ordinal))
            {
                MessageBox.Show(this, "Codice servizio non valido.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (FolderBrowserDialog folder = new FolderBrowserDialog())
            {
                folder.Description = "Scegli la cartella con i file .sabokar, .mid o .kar da cui rimuovere le firme";
                if (!string.IsNullOrEmpty(_path) && Directory.Exists(Path.GetDirectoryName(_path)))
                    folder.SelectedPath = Path.GetDirectoryName(_path);
                if (folder.ShowDialog(this) != DialogResult.OK)
                    return;

                List<string> files = new List<string>();
                files.AddRange(Directory.GetFiles(folder.SelectedPath, "*.sabokar", SearchOption.AllDirectories));
                files.AddRange(Directory.GetFiles(folder.SelectedPath, "*.mid", SearchOption.AllDirectories));
                files.AddRange(Directory.GetFiles(folder.SelectedPath, "*.kar", SearchOption.AllDirectories));
                files = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (files.Count == 0)
                {
                    MessageBox.Show(this, "Nessun file .sabokar, .mid o .kar trovato nella cartella scelta.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                DialogResult confirm = MessageBox.Show(this,
                    "Rimuovo le firme (righe tra parentesi) dai ultimi 2 righe di " + files.Count + " file?\r\nLa sincronizzazione esistente viene mantenuta.",
                    "Cancella firme inserite", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes)
                    return;

                int changed = 0;
                int already = 0;
                int errors = 0;
                foreach (string file in files)
                {
                    try
                    {
                        int result = IsMidiPath(file) ? RemoveSignatureFromMidi(file) : RemoveSignatureFromWelneviaKar(file);
                        if (result > 0)
                            changed++;
                        else
                            already++;
                    }
                    catch
                    {
                        errors++;
                    }
                }
                MessageBox.Show(this, "Rimozione firme completata.\r\nAggiornati: " + changed + "\r\nNessuna firma trovata: " + already + "\r\nErrori: " + errors,
                    "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private static int RemoveSignatureFromWelneviaKar(string path)
        {
            List<string> lines = File.ReadAllLines(path, Encoding.UTF8).ToList();
            if (lines.Count == 0 || !string.Equals(lines[0].Trim(), "@WELNEVIA_AUDIO_TAPSYNC", StringComparison.OrdinalIgnoreCase))
                return 0;
            int removed = 0;
            for (int i = lines.Count - 1; i >= 1 && removed < 2; i--)
            {
                if (!lines[i].StartsWith("WELNEVIA|", StringComparison.Ordinal))
                    continue;
                string[] parts = lines[i].Split('|');
                if (parts.Length < 3)
                    continue;
                string text = FromBase64(parts[2]).Trim();
                if (!text.StartsWith("(") || !text.EndsWith(")"))
                    continue;
                lines.RemoveAt(i);
                removed++;
            }
            if (removed == 0)
                return 0;
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            return 1;
        }

        /// <summary>
        /// Removes up to two info lines in parentheses, scanning from the end. Songs with fewer
        /// than three lines are left as they are. The remaining lines are rebuilt as tokens and
        /// written back over the same file, with null karaoke ids and tracks.
        /// </summary>
        private static int RemoveSignatureFromMidi(string path)
        {
            MidiSong song = new MidiKaraokeReader().Read(path);
            if (song == null || song.Lines == null || song.Lines.Count < 3)
                return 0;
            int removed = 0;
            for (int i = song.Lines.Count - 1; i >= 0 && removed < 2; i--)
            {
                LyricLine line = song.Lines[i];
                if (line == null || string.IsNullOrWhiteSpace(line.Text))
                    continue;
                string text = line.Text.Trim();
                if (!line.IsInfo || !text.StartsWith("(") || !text.EndsWith(")"))
                    continue;
                song.Lines.RemoveAt(i);
                removed++;
            }
            if (removed == 0)
                return 0;
            List<TapSyncToken> tokens = new List<TapSyncToken>();
            for (int i = 0; i < song.Lines.Count; i++)
            {
                LyricLine line = song.Lines[i];
                if (line == null || string.IsNullOrWhiteSpace(line.Text))
                    continue;
                // `first` becomes true once the line has added a token, so `!first` marks only the
                // line's first kept syllable as `LineStart`. A line whose syllables are all blank
                // falls back to one token holding the whole line.
                bool first = false;
                if (line.Syllables != null && line.Syllables.Count > 0)
                {
                    for (int p = 0; p < line.Syllables.Count; p++)
                    {
                        LyricSyllable syllable = line.Syllables[p];
                        if (syllable == null || string.IsNullOrWhiteSpace(syllable.Text))
                            continue;
                        tokens.Add(new TapSyncToken
                        {
                            Text = syllable.Text,
                            TimeMs = Math.Max(0, syllable.TimeMs),
                            LineStart = !first,
                            LineIndex = i,
                            IsInfo = line.IsInfo
                        });
                        first = true;
                    }
                }
                if (!first)
                {
                    tokens.Add(new TapSyncToken
                    {
                        Text = line.Text + " ",
                        TimeMs = Math.Max(0, line.TimeMs),
                        LineStart = true,
                        LineIndex = i,
                        IsInfo = line.IsInfo
                    });
                }
            }
            TapSyncMidiWriter.SaveCopy(path, path, tokens, song.ChordTempoEvents, song.Division, null, null, true);
            return 1;
        }

        /// <summary>
        /// Wraps the text in parentheses so that it is recognised as an info line and can later be
        /// found by the removal routines. "Sync by X" becomes "( Sync by X)". Blank or null input
        /// gives "".
        /// </summary>
        private static string NormalizeSignatureLine(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0)
                return "";
            if (!text.StartsWith("("))
                text = "( " + text;
            if (!text.EndsWith(")"))
                text += ")";
            return text;
        }

        private static bool IsMidiPath(string path)
        {
            string ext = Path.GetExtension(path);
            return string.Equals(ext, ".mid", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".kar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the first two lines of the settings file. The constants stay in place when the
        /// file is missing, has fewer lines, or fails to read.
        /// </summary>
        private static void LoadSignatureDefaults(out string line1, out string line2)
        {
            line1 = DefaultSignatureInfo;
            line2 = DefaultSignatureInfo2;
            try
            {
                string path = SignatureSettingsPath();
                if (!File.Exists(path))
                    return;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length > 0) line1 = lines[0] ?? "";
                if (lines.Length > 1) line2 = lines[1] ?? "";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes both lines, creating the folder if needed. Write errors are ignored, so the
        /// defaults are simply not kept.
        /// </summary>
        private static void SaveSignatureDefaults(string line1, string line2)
        {
            try
            {
                string path = SignatureSettingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, new string[] { line1 ?? "", line2 ?? "" }, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static string SignatureSettingsPath()
        {
            return Path.Combine(Application.UserAppDataPath, "TapSyncFirmaFinale.txt");
        }

        /// <summary>
        /// Appends the missing signature lines as info lines after the last timed part. Files
        /// without the header or without any parsable time are skipped. A file where as many lines
        /// already contain a phrase as there are phrases is also skipped, and so is one that already
        /// holds every phrase.
        /// </summary>
        private static int AppendSignatureToWelneviaKar(string path, List<string> phrases)
        {
            // Only files whose first line is the tagged header are changed. Plain LRC or other
            // files return 0.
            List<string> lines = File.ReadAllLines(path, Encoding.UTF8).ToList();
            if (lines.Count == 0 || !string.Equals(lines[0].Trim(), "@WELNEVIA_AUDIO_TAPSYNC", StringComparison.OrdinalIgnoreCase))
                return 0;
            int lastTime = -1;
            int existing = 0;
            foreach (string raw in lines)
            {
                string line = raw;
                if (!line.StartsWith("WELNEVIA|", StringComparison.Ordinal))
                    continue;
                string[] parts = line.Split('|');
                if (parts.Length < 3)
                    continue;
                string lineText = FromBase64(parts[2]);
                foreach (string phrase in phrases)
                {
                    if (lineText.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Counts lines, not phrases: a line containing any phrase adds one,
                        // however many phrases it holds.
                        existing++;
                        break;
                    }
                }
                for (int i = 3; i < parts.Length; i++)
                {
                    int colon = parts[i].IndexOf(':');
                    if (colon <= 0)
                        continue;
                    int ms;
                    if (int.TryParse(parts[i].Substring(0, colon), out ms))
                        lastTime = Math.Max(lastTime, ms);
                }
            }
            if (existing >= phrases.Count || lastTime < 0)
                return 0;

            // The first signature line is placed 1200 ms after the last timed part, and each later
            // phrase 1600 ms after the one before. With a last time of 185000, phrases 0 and 1
            // land at 186200 and 187800. `p` counts skipped phrases too, so a phrase keeps its
            // slot even when an earlier phrase is already present.
            int writeTime = lastTime + 1200;
            bool changedSignature = false;
            for (int p = 0; p < phrases.Count; p++)
            {
                string line = phrases[p].Trim();
                bool present = false;
                foreach (string existingLine in lines)
                {
                    string raw = existingLine;
                    if (!raw.StartsWith("WELNEVIA|", StringComparison.Ordinal))
                        continue;
                    string[] parts = raw.Split('|');
                    if (parts.Length >= 3 && FromBase64(parts[2]).IndexOf(line, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        present = true;
                        break;
                    }
                }
                if (present)
                    continue;
                string lineWithSpace = line + " ";
                lines.Add("WELNEVIA|1|" + ToBase64(line) + "|" + (writeTime + p * 1600) + ":" + ToBase64(lineWithSpace));
                changedSignature = true;
            }
            if (!changedSignature)
                return 0;
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            return 1;
        }

        /// <summary>
        /// The MIDI counterpart of AppendSignatureToWelneviaKar. All lines are rebuilt as tokens,
        /// signature tokens are added after the highest LineIndex with the same timing rule, and
        /// the file is overwritten in place. It returns 0 when no phrase was actually added.
        /// </summary>
        private static int AppendSignatureToMidi(string path, List<string> phrases)
        {
            // Every line is flattened back into tokens so that the writer can rewrite the whole
            // lyric track with the signature added.
            MidiSong song = new MidiKaraokeReader().Read(path);
            if (song == null || song.Lines == null || song.Lines.Count == 0)
                return 0;
            int existing = 0;
            int lastTime = -1;
            List<TapSyncToken> tokens = new List<TapSyncToken>();
            for (int i = 0; i < song.Lines.Count; i++)
            {
                LyricLine line = song.Lines[i];
                if (line == null || string.IsNullOrWhiteSpace(line.Text))
                    continue;
                foreach (string phrase in phrases)
                {
                    if (line.Text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        existing++;
                        break;
                    }
                }
                bool first = false;
                if (line.Syllables != null && line.Syllables.Count > 0)
                {
                    for (int p = 0; p < line.Syllables.Count; p++)
                    {
                        LyricSyllable syllable = line.Syllables[p];
                        if (syllable == null || string.IsNullOrWhiteSpace(syllable.Text))
                            continue;
                        tokens.Add(new TapSyncToken
                        {
                            Text = syllable.Text,
                            TimeMs = Math.Max(0, syllable.TimeMs),
                            LineStart = !first,
                            LineIndex = i,
                            IsInfo = line.IsInfo
                        });
                        // The raw syllable time feeds `lastTime`, while the token itself stores
                        // the time clamped at zero.
                        lastTime = Math.Max(lastTime, syllable.TimeMs);
                        first = true;
                    }
                }
                if (!first)
                {
                    tokens.Add(new TapSyncToken
                    {
                        Text = line.Text + " ",
                        TimeMs = Math.Max(0, line.TimeMs),
                        LineStart = true,
                        LineIndex = i,
                        IsInfo = line.IsInfo
                    });
                    lastTime = Math.Max(lastTime, line.TimeMs);
                }
            }
            if (existing >= phrases.Count || tokens.Count == 0 || lastTime < 0)
                return 0;

            // Signature lines get indexes past every existing line, so they are grouped as new
            // lines after the lyrics.
            int nextLineIndex = tokens.Count == 0 ? 0 : tokens.Max(t => t.LineIndex) + 1;
            int writeTime = lastTime + 1200;
            bool changedSignature = false;
            for (int p = 0; p < phrases.Count; p++)
            {
                string phrase = phrases[p].Trim();
                if (string.IsNullOrWhiteSpace(phrase))
                    continue;
                string signatureText = phrase;
                // Presence is checked against the song's original lines, not against phrases added
                // earlier in this loop.
                if (song.Lines.Any(l => l != null && !string.IsNullOrWhiteSpace(l.Text) && l.Text.IndexOf(signatureText, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                tokens.Add(new TapSyncToken
                {
                    Text = signatureText + " ",
                    TimeMs = writeTime + p * 1600,
                    LineStart = true,
                    LineIndex = nextLineIndex + p,
                    IsInfo = true
                });
                changedSignature = true;
            }
            if (!changedSignature)
                return 0;
            TapSyncMidiWriter.SaveCopy(path, path, tokens, song.ChordTempoEvents, song.Division, null, null, true);
            return 1;
        }

        /// <summary>
        /// Modal one-field prompt. It returns the typed text on OK and null on Cancel or close, and
        /// callers treat null as "stop". `password` masks the input.
        /// </summary>
        private static string PromptText(IWin32Window owner, string title, string label, string value, bool password)
        {
            using (Form form = new Form())
            using (Label labelControl = new Label())
            using (TextBox textControl = new TextBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                form.Text = title;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(420, 120);
                labelControl.Text = label;
                labelControl.SetBounds(12, 12, 396, 22);
                textControl.Text = value ?? "";
                textControl.SetBounds(12, 38, 396, 24);
                if (password)
                    textControl.UseSystemPasswordChar = true;
                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(236, 78, 82, 28);
                cancel.Text = "Annulla";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(326, 78, 82, 28);
                form.Controls.Add(labelControl);
                form.Controls.Add(textControl);
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog(owner) == DialogResult.OK ? textControl.Text : null;
            }
        }

        /// <summary>
        /// Formats as mm:ss.xx with hundredths cut off, not rounded: 83456 ms gives "01:23.45".
        /// Negative input is treated as 0.
        /// </summary>
        private static string FormatLrcTime(int ms)
        {
            int totalSeconds = Math.Max(0, ms) / 1000;
            int hundredths = (Math.Max(0, ms) % 1000) / 10;
            return (totalSeconds / 60).ToString("00") + ":" + (totalSeconds % 60).ToString("00") + "." + hundredths.ToString("00");
        }

        /// <summary>
        /// Saves the tokens unshifted, since `GetTokensForSave(false)` skips the advance shift.
        /// </summary>
        private void SaveTokensToCopy(string title, string defaultName)
        {
            string directory = Path.GetDirectoryName(_path);
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = title;
                dialog.Filter = "MIDI (*.mid)|*.mid|Karaoke (*.kar)|*.kar";
                dialog.InitialDirectory = directory;
                dialog.FileName = defaultName;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                TapSyncMidiWriter.SaveCopy(_path, dialog.FileName, GetTokensForSave(false), _song.ChordTempoEvents, _song.Division, GetKaraokeInfoIdsForReplacement(), GetKaraokeTracksForReplacement());
                MessageBox.Show(this, "Copia MIDI salvata.", "Tap Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Runs only if some point is untimed and the song's flattened time count equals the token
        /// count. It then overwrites every token time, timed ones included.
        /// </summary>
        private void FillMissingTimesFromLoadedSongIfPossible()
        {
            if (_tokens.Count == 0 || !_tokens.Any(t => t.TimeMs < 0))
                return;
            List<int> syncTimes = GetLoadedSyncTimes();
            if (syncTimes.Count != _tokens.Count)
                return;
            for (int i = 0; i < _tokens.Count; i++)
                _tokens[i].TimeMs = syncTimes[i];
            _index = Math.Min(_tokens.Count, _tokens.Count(t => t.TimeMs >= 0));
            RefreshList();
            SelectCurrent();
            UpdateCurrentLabel();
        }

        /// <summary>
        /// Ids of the loaded info events flagged for karaoke or carrying the tap-sync marker; they
        /// are passed to the MIDI writer.
        /// </summary>
        private List<int> GetKaraokeInfoIdsForReplacement()
        {
            if (_song == null || _song.InfoEvents == null)
                return new List<int>();
            return _song.InfoEvents
                .Where(e => e.UsedForKaraoke || string.Equals(e.Text, MidiKaraokeReader.TapSyncMarker, StringComparison.Ordinal))
                .Select(e => e.Id)
                .ToList();
        }

        /// <summary>
        /// The distinct tracks holding those same events, passed to the writer next to the ids.
        /// </summary>
        private List<int> GetKaraokeTracksForReplacement()
        {
            if (_song == null || _song.InfoEvents == null)
                return new List<int>();
            return _song.InfoEvents
                .Where(e => e.UsedForKaraoke || string.Equals(e.Text, MidiKaraokeReader.TapSyncMarker, StringComparison.Ordinal))
                .Select(e => e.Track)
                .Distinct()
                .ToList();
        }

        private List<TapSyncToken> GetTokensForSave()
        {
            return GetTokensForSave(true);
        }

        /// <summary>
        /// Returns copies, so the shift never changes `_tokens`. With `applyAdvance`, each point
        /// takes the time tapped for the point before it, and the first point gets its own time
        /// minus the first gap. Taps at 1000, 1400 and 1900 become 600, 1000 and 1400. The dropdown
        /// offset is then added and clamped at 0: +500 gives 1100, 1500, 1900, and -500 gives 100,
        /// 500, 900.
        /// </summary>
        private List<TapSyncToken> GetTokensForSave(bool applyAdvance)
        {
            List<TapSyncToken> clone = _tokens.Select(t => new TapSyncToken
            {
                Text = t.Text,
                TimeMs = t.TimeMs,
                LineStart = t.LineStart,
                LineIndex = t.LineIndex,
                IsInfo = t.IsInfo
            }).ToList();
            // With fewer than two points there is no gap to measure, so the list is returned
            // unshifted and without the offset.
            if (!applyAdvance || clone.Count < 2)
                return clone;
            int firstTime = clone[0].TimeMs;
            int secondTime = clone[1].TimeMs;
            // The gap is 0 when the first time is untimed or when the second is not later. The
            // first point then keeps its own time.
            int gap = firstTime < 0 || secondTime <= firstTime ? 0 : secondTime - firstTime;
            int advancedFirst = firstTime < 0 || firstTime <= 0 ? 0 : Math.Max(0, firstTime - gap);
            for (int i = clone.Count - 1; i >= 1; i--)
            {
                clone[i].TimeMs = clone[i - 1].TimeMs;
            }
            clone[0].TimeMs = advancedFirst;
            int offset = GetAdvanceOffsetMs();
            if (offset != 0)
            {
                foreach (TapSyncToken t in clone)
                {
                    if (t.TimeMs < 0)
                        continue;
                    t.TimeMs = Math.Max(0, t.TimeMs + offset);
                }
            }
            return clone;
        }

        private int GetAdvanceOffsetMs()
        {
            if (_advanceMode.SelectedIndex == 0) return 500;
            if (_advanceMode.SelectedIndex == 2) return -500;
            return 0;
        }

        /// <summary>
        /// A full rebuild for changes that touch many rows. `BeginUpdate`/`EndUpdate` keep the list
        /// from redrawing once per item.
        /// </summary>
        private void RefreshList()
        {
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                for (int i = 0; i < _tokens.Count; i++)
                {
                    _list.Items.Add(FormatTokenListItem(i));
                }
            }
            finally
            {
                _list.EndUpdate();
            }
        }

        /// <summary>
        /// Updates one row's text and repaints only that row. Out-of-range indexes are ignored,
        /// which covers a cursor that stands at `Count`.
        /// </summary>
        private void RefreshListItem(int index)
        {
            if (index < 0 || index >= _tokens.Count || index >= _list.Items.Count)
                return;
            _list.Items[index] = FormatTokenListItem(index);
            Rectangle bounds = _list.GetItemRectangle(index);
            if (!bounds.IsEmpty)
                _list.Invalidate(bounds);
        }

        /// <summary>
        /// Builds a row such as "&gt; 012  01:23.456  \ciao ": a cursor mark, a 1-based number, the
        /// time or dashes, and a backslash on the first token of a line.
        /// </summary>
        private string FormatTokenListItem(int index)
        {
            TapSyncToken t = _tokens[index];
            string mark = index == _index ? "> " : "  ";
            string time = t.TimeMs < 0 ? "--:--.---" : FormatTime(t.TimeMs);
            string line = t.LineStart ? "\\" : " ";
            return mark + (index + 1).ToString("000") + "  " + time + "  " + line + t.Text;
        }

        /// <summary>
        /// When the pass is complete, `_index` equals `Count`, so the last row is selected instead.
        /// The guard flag then keeps the selection handler from moving `_index` back onto that row.
        /// The list scrolls so that up to six rows show above the selection.
        /// </summary>
        private void SelectCurrent()
        {
            if (_tokens.Count == 0)
                return;
            int shown = Math.Min(_index, _tokens.Count - 1);
            _updatingListSelection = true;
            try
            {
                _list.SelectedIndex = shown;
                _list.TopIndex = Math.Max(0, shown - 6);
            }
            finally
            {
                _updatingListSelection = false;
            }
        }

        /// <summary>
        /// Shows the current line with the active token highlighted, then up to three following
        /// lines, then "... altre N righe" when more lines remain. With five later lines it shows
        /// three and "... altre 2 righe". With no points it shows "Ora:"; after the last tap it
        /// shows "Tap Sync completato".
        /// </summary>
        private void UpdateCurrentLabel()
        {
            _current.Clear();
            if (_index >= 0 && _index < _tokens.Count)
            {
                TapSyncToken active = _tokens[_index];
                _current.SelectionFont = new Font(_current.Font.FontFamily, 30, FontStyle.Bold);
                PaintSyncLine(active.LineIndex, active, true);

                int shownFutureLines = 0;
                int lastLineIndex = active.LineIndex;
                for (int i = _index + 1; i < _tokens.Count && shownFutureLines < 3; i++)
                {
                    if (_tokens[i].LineIndex == lastLineIndex)
                        continue;
                    lastLineIndex = _tokens[i].LineIndex;
                    _current.AppendText(Environment.NewLine);
                    PaintSyncLine(lastLineIndex, null, false);
                    shownFutureLines++;
                }

                int remainingLines = 0;
                int previousLine = active.LineIndex;
                // Counts each change of `LineIndex` after the active token, giving the number of
                // distinct lines still ahead.
                for (int i = _index + 1; i < _tokens.Count; i++)
                {
                    if (_tokens[i].LineIndex != previousLine)
                    {
                        previousLine = _tokens[i].LineIndex;
                        remainingLines++;
                    }
                }
                if (remainingLines > 3)
                {
                    _current.AppendText(Environment.NewLine);
                    _current.SelectionBackColor = Color.FromArgb(30, 30, 30);
                    _current.SelectionColor = AppTheme.TextSecondary;
                    _current.SelectionFont = new Font(_current.Font.FontFamily, 16, FontStyle.Regular);
                    _current.AppendText("... altre " + (remainingLines - 3) + " righe");
                }
            }
            else
            {
                _current.SelectionColor = AppTheme.TextSecondary;
                _current.SelectionFont = new Font(_current.Font.FontFamily, 24, FontStyle.Bold);
                _current.AppendText(_tokens.Count == 0 ? "Ora:" : "Tap Sync completato");
            }
            // The cursor row's colours depend on `_index`, so the whole list is repainted.
            _list.Invalidate();
        }

        /// <summary>
        /// Appends one line of the preview. The selection colour and font are set before each
        /// `AppendText`, so that text takes those styles. On the current line the active token is
        /// white on red, timed tokens are green and untimed ones yellow.
        /// </summary>
        private void PaintSyncLine(int lineIndex, TapSyncToken activeToken, bool currentLine)
        {
            List<TapSyncToken> lineTokens = _tokens.Where(t => t.LineIndex == lineIndex).ToList();
            if (currentLine)
            {
                _current.SelectionBackColor = Color.FromArgb(50, 50, 20);
                _current.SelectionColor = Color.FromArgb(255, 220, 60);
                _current.SelectionFont = new Font(_current.Font.FontFamily, 30, FontStyle.Bold);
                _current.AppendText("Ora:  ");
            }
            else
            {
                _current.SelectionBackColor = Color.FromArgb(35, 35, 35);
                _current.SelectionColor = AppTheme.TextSecondary;
                _current.SelectionFont = new Font(_current.Font.FontFamily, 22, FontStyle.Regular);
                _current.AppendText("Poi:  ");
            }
            foreach (TapSyncToken t in lineTokens)
            {
                bool active = object.ReferenceEquals(t, activeToken);
                bool done = t.TimeMs >= 0;
                if (currentLine)
                {
                    _current.SelectionBackColor = active ? Color.FromArgb(180, 40, 40) : Color.FromArgb(50, 50, 20);
                    _current.SelectionColor = active ? Color.White : done ? Color.FromArgb(80, 200, 80) : Color.FromArgb(255, 220, 60);
                    _current.SelectionFont = new Font(_current.Font.FontFamily, 30, active ? FontStyle.Bold : FontStyle.Regular);
                }
                else
                {
                    _current.SelectionBackColor = active ? Color.FromArgb(140, 40, 40) : Color.FromArgb(35, 35, 35);
                    _current.SelectionColor = active ? Color.White : done ? Color.FromArgb(80, 180, 80) : AppTheme.TextSecondary;
                    _current.SelectionFont = new Font(_current.Font.FontFamily, 22, active ? FontStyle.Bold : FontStyle.Regular);
                }
                _current.AppendText(t.Text);
            }
        }

        /// <summary>
        /// The cursor row is drawn bold in yellow, timed rows in green, and all others in the theme
        /// colours.
        /// </summary>
        private void DrawTokenItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _list.Items.Count)
                return;
            Color back = AppTheme.ListBackground;
            Color fore = AppTheme.TextPrimary;
            Font font = _list.Font;
            if (e.Index == _index)
            {
                back = Color.FromArgb(50, 50, 20);
                fore = Color.FromArgb(255, 220, 60);
                font = new Font(_list.Font, FontStyle.Bold);
            }
            else if (e.Index < _tokens.Count && _tokens[e.Index].TimeMs >= 0)
            {
                back = Color.FromArgb(30, 50, 30);
                fore = Color.FromArgb(80, 200, 80);
            }
            using (SolidBrush brush = new SolidBrush(back))
                e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, _list.Items[e.Index].ToString(), font, e.Bounds, fore, TextFormatFlags.VerticalCenter);
            // Only the bold font made for the cursor row is disposed; the list's own font is
            // shared.
            if (!ReferenceEquals(font, _list.Font)) font.Dispose();
            e.DrawFocusRectangle();
        }

        private void TapSyncKeyDown(object sender, KeyEventArgs e)
        {
            if (HandleTapShortcut(e.KeyCode))
            {
                // Suppressing the key keeps it from also reaching the focused control, where Space
                // or Enter could press a focused button.
                e.SuppressKeyPress = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// A user click on a row moves the cursor there without changing any time. Changes the code
        /// makes itself, and clicks on the row already current, are ignored.
        /// </summary>
        private void TokenListSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingListSelection)
                return;
            if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _tokens.Count)
                return;
            if (_list.SelectedIndex == _index)
                return;
            int previousIndex = _index;
            _index = _list.SelectedIndex;
            RefreshListItem(previousIndex);
            RefreshListItem(_index);
            UpdateCurrentLabel();
        }

        private void UpdateStatus()
        {
            int done = CountDone();
            string edited = _textDirty ? "    Testo modificato" : "";
            _status.Text = "Posizione: " + FormatTime(GetPlaybackPosition()) + "    Tap: " + done + " / " + _tokens.Count + "    Spazio/Invio = tap, Backspace = indietro, Da qui = riprendi dal punto scelto" + edited;
        }

        /// <summary>
        /// Before any tap, a rebuild is scheduled with a 650 ms debounce. Once taps exist, the text
        /// is only flagged, because rebuilding would erase them.
        /// </summary>
        private void TextEdited(object sender, EventArgs e)
        {
            if (_loadingText)
                return;
            _textDirty = true;
            _customText = true;
            if (CountDone() == 0)
            {
                _textChangedTimer.Stop();
                _textChangedTimer.Start();
            }
            else
            {
                UpdateStatus();
            }
        }

        private int CountDone()
        {
            return _tokens.Count(t => t.TimeMs >= 0);
        }

        /// <summary>
        /// Emits one text line per song line, blank ones included, so the text line numbers match
        /// the song line indexes that `ApplyTimesFromLoadedSong` pairs by.
        /// </summary>
        private static string ExtractPlainText(MidiSong song)
        {
            if (song == null || song.Lines.Count == 0)
                return "";
            StringBuilder b = new StringBuilder();
            foreach (LyricLine line in song.Lines)
            {
                if (!ReferenceEquals(line, song.Lines[0]))
                    b.AppendLine();
                b.Append(line.Text);
            }
            return b.ToString();
        }

        /// <summary>
        /// Splits on spaces and tabs, cleans each word and appends a space to it. "Ciao, amore!"
        /// gives "Ciao " and "amore ". Words that clean down to nothing are dropped.
        /// </summary>
        private static List<string> SplitWords(string line)
        {
            IEnumerable<string> cleaned = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(CleanWord);
            return cleaned.Where(w => w.Length > 0).Select(w => w + " ").ToList();
        }

        /// <summary>
        /// Inclusive start and end character indexes of a run of vowels that counts as one syllable
        /// nucleus.
        /// </summary>
        private sealed class VowelNucleus
        {
            public int Start;
            public int End;
        }

        /// <summary>
        /// Splits each cleaned word into syllables. Words containing "@" are kept whole. Only the
        /// last syllable of each word gets the trailing space, so the tokens join back into the
        /// words.
        /// </summary>
        private static List<string> SplitSyllables(string line)
        {
            List<string> output = new List<string>();
            string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawWord in words)
            {
                string word = CleanWord(rawWord);
                if (word.Length == 0)
                    continue;
                List<string> parts = IsLiteralWord(word) ? new List<string> { word } : SplitWordSyllables(word);
                for (int i = 0; i < parts.Count; i++)
                {
                    if (i == parts.Count - 1)
                        parts[i] += " ";
                    output.Add(parts[i]);
                }
            }
            return output;
        }

        /// <summary>
        /// Splits a word between each pair of vowel nuclei and gives the following syllable the
        /// longest valid consonant onset of up to three letters. "cantare" gives "can", "ta", "re",
        /// since "nt" cannot start a syllable but "t" can. "finestra" gives "fi", "ne", "stra".
        /// Words of three letters or fewer, words with digits and words with one nucleus come back
        /// unsplit.
        /// </summary>
        private static List<string> SplitWordSyllables(string word)
        {
            List<string> output = new List<string>();
            if (string.IsNullOrWhiteSpace(word))
                return output;
            if (word.Length <= 3 || word.Any(char.IsDigit))
            {
                output.Add(word);
                return output;
            }

            List<VowelNucleus> nuclei = FindItalianVowelNuclei(word);
            if (nuclei.Count <= 1)
            {
                output.Add(word);
                return output;
            }

            int start = 0;
            for (int i = 0; i < nuclei.Count - 1; i++)
            {
                int leftEnd = nuclei[i].End;
                int rightStart = nuclei[i + 1].Start;
                int consonantStart = leftEnd + 1;
                int consonantCount = Math.Max(0, rightStart - consonantStart);
                int split = consonantCount == 0
                    ? rightStart
                    : rightStart - GetItalianOnsetLength(word, consonantStart, consonantCount);
                // If the onset would reach back into the previous piece, the split moves forward
                // so that each piece keeps at least one character.
                if (split <= start)
                    split = Math.Max(start + 1, rightStart);
                if (split > start && split < word.Length)
                {
                    output.Add(word.Substring(start, split - start));
                    start = split;
                }
            }
            if (start < word.Length)
                output.Add(word.Substring(start));
            return output.Count == 0 ? new List<string> { word } : output;
        }

        /// <summary>
        /// Scans left to right, grouping neighbouring vowels that `ShouldJoinItalianVowels` allows.
        /// "aiuto" gives the nuclei "aiu" and "o", so it splits as "aiu" and "to".
        /// </summary>
        private static List<VowelNucleus> FindItalianVowelNuclei(string word)
        {
            List<VowelNucleus> nuclei = new List<VowelNucleus>();
            int index = 0;
            while (index < word.Length)
            {
                if (!IsItalianVowel(word[index]))
                {
                    index++;
                    continue;
                }

                int start = index;
                int end = index;
                while (end + 1 < word.Length &&
                    IsItalianVowel(word[end + 1]) &&
                    ShouldJoinItalianVowels(word[end], word[end + 1]))
                {
                    end++;
                }
                nuclei.Add(new VowelNucleus { Start = start, End = end });
                index = end + 1;
            }
            return nuclei;
        }

        /// <summary>
        /// Two vowels share a nucleus only if neither is accented and at least one is i or u.
        /// "paese" keeps "a" and "e" apart, giving "pa", "e", "se".
        /// </summary>
        private static bool ShouldJoinItalianVowels(char first, char second)
        {
            if (!IsItalianVowel(first) || !IsItalianVowel(second))
                return false;
            if (IsItalianAccentedVowel(first) || IsItalianAccentedVowel(second))
                return false;
            return IsItalianWeakVowel(first) || IsItalianWeakVowel(second);
        }

        /// <summary>
        /// Tests the last three, two and then one of the consonants between two nuclei, and returns
        /// the length of the first that can start a syllable. If none can, one consonant goes to
        /// the right.
        /// </summary>
        private static int GetItalianOnsetLength(string word, int consonantStart, int consonantCount)
        {
            if (consonantCount <= 0)
                return 0;
            int maxLength = Math.Min(3, consonantCount);
            for (int length = maxLength; length >= 1; length--)
            {
                int candidateStart = consonantStart + consonantCount - length;
                if (CanStartItalianSyllable(word.Substring(candidateStart, length)))
                    return length;
            }
            return 1;
        }

        /// <summary>
        /// Accepts a single consonant; a pair that is s plus a consonant, one of gn, gl, sc, ch or
        /// gh, or one of b, c, d, f, g, p, t, v followed by r or l; and a triple that is s plus a
        /// valid pair, such as "str".
        /// </summary>
        private static bool CanStartItalianSyllable(string cluster)
        {
            if (string.IsNullOrEmpty(cluster))
                return false;
            cluster = cluster.ToLowerInvariant();
            if (cluster.Length == 1)
                return IsItalianConsonant(cluster[0]);
            if (cluster.Length == 2)
            {
                if (cluster[0] == 's' && IsItalianConsonant(cluster[1]))
                    return true;
                if (cluster == "gn" || cluster == "gl" || cluster == "sc" || cluster == "ch" || cluster == "gh")
                    return true;
                if ((cluster[1] == 'r' || cluster[1] == 'l') && "bcdfgptv".IndexOf(cluster[0]) >= 0)
                    return true;
                return false;
            }
            if (cluster.Length == 3)
                return cluster[0] == 's' && CanStartItalianSyllable(cluster.Substring(1));
            return false;
        }

        private static bool IsItalianVowel(char c)
        {
            c = char.ToLowerInvariant(c);
            return c == 'a' || c == 'e' || c == 'i' || c == 'o' || c == 'u' ||
                c == 'à' || c == 'è' || c == 'é' || c == 'ì' || c == 'ò' || c == 'ù';
        }

        private static bool IsItalianAccentedVowel(char c)
        {
            c = char.ToLowerInvariant(c);
            return c == 'à' || c == 'è' || c == 'é' || c == 'ì' || c == 'ò' || c == 'ù';
        }

        private static bool IsItalianWeakVowel(char c)
        {
            c = char.ToLowerInvariant(c);
            return c == 'i' || c == 'u';
        }

        /// <summary>
        /// Any letter outside the vowel set counts, so apostrophes and digits are never consonants.
        /// </summary>
        private static bool IsItalianConsonant(char c)
        {
            return char.IsLetter(c) && !IsItalianVowel(c);
        }

        private static bool IsVowel(char c)
        {
            c = char.ToLowerInvariant(c);
            return "aeiouàèéìòù".IndexOf(c) >= 0;
        }

        /// <summary>
        /// Formats as mm:ss.mmm for the list and the status bar: 83456 ms gives "01:23.456".
        /// </summary>
        private static string FormatTime(int ms)
        {
            int totalSeconds = ms / 1000;
            return (totalSeconds / 60).ToString("00") + ":" + (totalSeconds % 60).ToString("00") + "." + (ms % 1000).ToString("000");
        }

        /// <summary>
        /// The injected provider wins. Otherwise the player's position is used, or 0 when there is
        /// no player.
        /// </summary>
        private int GetPlaybackPosition()
        {
            if (_positionProvider != null)
                return _positionProvider();
            return _player == null ? 0 : _player.Position();
        }

        /// <summary>
        /// Only .mp3 and .wav, compared without regard to case, are saved as audio sidecars; every
        /// other path is saved as MIDI.
        /// </summary>
        private static bool IsAudioPath(string path)
        {
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return ext == ".mp3" || ext == ".wav";
        }

        /// <summary>
        /// A word containing "@" keeps all its inner characters. Any other word keeps only letters,
        /// digits and both apostrophe forms. Both then lose leading and trailing punctuation, so
        /// "(ciao!)" becomes "ciao".
        /// </summary>
        private static string CleanWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return "";
            word = word.Trim();
            if (IsLiteralWord(word))
                return TrimOuterPunctuation(word);
            return TrimOuterPunctuation(new string(word.Where(c => char.IsLetterOrDigit(c) || c == '\'' || c == '’').ToArray()));
        }

        private static bool IsLiteralWord(string word)
        {
            return !string.IsNullOrEmpty(word) && word.IndexOf('@') >= 0;
        }

        /// <summary>
        /// Strips the listed punctuation from both ends and keeps inner characters. A string made
        /// only of such punctuation becomes "".
        /// </summary>
        private static string TrimOuterPunctuation(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            int start = 0;
            int end = text.Length - 1;
            while (start <= end && IsSkippableOuterPunctuation(text[start]))
                start++;
            while (end >= start && IsSkippableOuterPunctuation(text[end]))
                end--;
            return start <= end ? text.Substring(start, end - start + 1) : "";
        }

        private static bool IsSkippableOuterPunctuation(char c)
        {
            return c == '.' || c == ',' || c == ':' || c == ';' || c == '!' || c == '?' || c == '"' ||
                c == '(' || c == ')' || c == '[' || c == ']';
        }

        /// <summary>
        /// A line holding both "(" and ")", or both "[" and "]", anywhere in it counts as an info
        /// line. It is kept as one token and is never split into words or syllables.
        /// </summary>
        private static bool IsInfoLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return false;
            return (line.Contains("(") && line.Contains(")")) || (line.Contains("[") && line.Contains("]"));
        }
    }
}
