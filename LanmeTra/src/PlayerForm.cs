/*
 * Builds the player window as a pure front end: it plays nothing itself and turns every button,
 * key, combo change and seek-bar click into a public event for the owner to handle. The
 * constructor first lays out a default UI of nested table and flow panels. If a "Player" layout
 * file is found, it then discards that UI and recreates the controls at absolute positions,
 * matching the file's items by name. The designer positions are rescaled to the client size on
 * every resize. The owner pushes state back in through the setters and properties, which use
 * loading flags so that programmatic combo changes do not come back as events. Button fields are
 * reassigned whenever a designer item builds a replacement, so toggle styling always reaches the
 * current button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// The form only knows its buttons through the fields below, so any new button that must show
    /// an on/off state needs a field, an assignment in both the default and designer paths, and a
    /// line in SetToggleStates.
    /// </summary>
    internal sealed class PlayerForm : Form
    {
        /// <summary>
        /// These readonly controls are created once and reused by both layouts;
        /// ConfigureDesignerControl detaches each one from its default panel and re-parents it onto
        /// the form, so their event handlers and current values survive a layout change.
        /// </summary>
        private readonly Label _title;
        private readonly TrackBar _seek;
        private readonly Label _elapsed;
        private readonly Label _remaining;
        private readonly Label _tempo;
        private readonly ComboBox _midiOut;
        private readonly ComboBox _fontSize;
        private readonly ComboBox _layoutScale;
        private readonly Label _transpose;
        private readonly ToolTip _tips;

        /// <summary>
        /// Not readonly, because CreateDesignerPlayerControl replaces these with new buttons when
        /// the layout file contains the matching item; a field stays pointing at the default button
        /// when the file has no such item.
        /// </summary>
        private Button _chordsButton;
        private Button _compactChordsButton;
        private Button _titlePreviewButton;
        private Button _introOutroButton;
        private Button _liturgicalInfoButton;
        private Button _psalmsButton;
        private Button _tapSyncButton;
        private Button _midiInfoButton;
        private Button _playlistButton;
        private Button _karaokeButton;
        private Button _liveButton;
        private Button _autoVolumeButton;
        private Button _vocalCutButton;
        private Button _pianoButton;
        private Button _staffButton;
        private Button _soundFontButton;
        private Button _midiButton;
        private Button _helpButton;
        private Button _keyDownButton;
        private Button _keyResetButton;
        private Button _keyUpButton;
        private Button _lyrics2Button;
        private Button _lyrics4Button;
        private Button _lyricsAllButton;
        private Button _graphicKaraokeButton;
        /// <summary>
        /// The flow rows that CenterAllCommandRows pads; cleared whenever a designer layout takes
        /// over, so the centering pass then has nothing to do.
        /// </summary>
        private readonly List<FlowLayoutPanel> _commandRows;
        /// <summary>
        /// One-shot timer that runs a second centering pass 80 ms after ScheduleCommandLayoutFix
        /// restarts it, catching sizes that settle late.
        /// </summary>
        private readonly System.Windows.Forms.Timer _layoutFixTimer;
        private readonly ResponsiveUiScaler _responsiveScaler;
        private static readonly HashSet<string> SecondaryControlNames = new HashSet<string>();
        /// <summary>
        /// Exists only when the layout file has a "Tonalita" item; SetTranspose checks it for null.
        /// </summary>
        private Label _tonalitaLabel;
        /// <summary>
        /// While one of these flags is true, the matching SelectedIndexChanged handler returns
        /// early, so values set by the owner are not echoed back as change events.
        /// </summary>
        private bool _loadingMidiDevices;
        private bool _loadingFontSize;
        private bool _loadingLayoutScale;
        /// <summary>
        /// Designer state: once active, resizes rescale the stored item bounds against this canvas
        /// size instead of using the responsive scaler.
        /// </summary>
        private bool _designerLayoutActive;
        private Size _designerCanvasSize;
        private List<LayoutPreviewItem> _designerLayoutItems;
        private static readonly Color PlayerActiveColor = Color.FromArgb(0, 140, 50);

        /// <summary>
        /// Each event is raised through Raise or a direct null check, so a click with no subscriber
        /// does nothing.
        /// </summary>
        public event EventHandler PlayClicked;
        public event EventHandler PauseClicked;
        public event EventHandler StopClicked;
        public event EventHandler RestartClicked;
        public event EventHandler Back10Clicked;
        public event EventHandler Forward10Clicked;
        /// <summary>
        /// Carries the key that triggered the step, either Keys.Return or Keys.Space.
        /// </summary>
        public event Action<Keys> TextStepClicked;
        public event EventHandler FadeNextClicked;
        public event EventHandler AutoVolumeClicked;
        public event EventHandler VocalCutClicked;
        public event EventHandler ChordsClicked;
        public event EventHandler CompactChordsClicked;
        public event EventHandler TitlePreviewClicked;
        public event EventHandler IntroOutroClicked;
        public event EventHandler LiturgicalInfoClicked;
        public event EventHandler PsalmsClicked;
        public event EventHandler TapSyncClicked;
        public event EventHandler MidiInfoClicked;
        public event EventHandler PlaylistClicked;
        public event EventHandler KaraokeClicked;
        public event EventHandler LiveClicked;
        public event EventHandler PianoClicked;
        public event EventHandler StaffClicked;
        public event EventHandler SoundFontClicked;
        public event EventHandler MidiClicked;
        public event EventHandler HelpClicked;
        public event EventHandler Lyrics2Clicked;
        public event EventHandler Lyrics4Clicked;
        public event EventHandler LyricsAllClicked;
        public event EventHandler GraphicKaraokeClicked;
        public event EventHandler ColorRedClicked;
        public event EventHandler ColorYellowClicked;
        public event EventHandler ColorGreenClicked;
        public event EventHandler ColorMagentaClicked;
        public event EventHandler TransposeDownClicked;
        public event EventHandler TransposeResetClicked;
        public event EventHandler TransposeUpClicked;
        /// <summary>
        /// Passes the Id of the chosen MidiOutDevice, not the combo index.
        /// </summary>
        public event Action<int> MidiDeviceChanged;
        /// <summary>
        /// Passes a step from -2 to +2, taken from the font combo index minus 2.
        /// </summary>
        public event Action<int> FontSizeStepChanged;
        /// <summary>
        /// Passes 100, 80 or 60, mapped from the view combo index.
        /// </summary>
        public event Action<int> LayoutScaleChanged;
        /// <summary>
        /// A press on the seek bar raises SeekStarted, then SeekFinished from SeekMouseDown after
        /// the value jumps, then SeekFinished again on mouse up, so handlers see two finishes per
        /// click.
        /// </summary>
        public event EventHandler SeekStarted;
        public event EventHandler SeekFinished;
        public event EventHandler LayoutEditorClicked;
        /// <summary>
        /// Raised only by the designer "Comandi" button; GetComandiButtonScreenLocation finds that
        /// same button by name.
        /// </summary>
        public event EventHandler SecondaryControlsClicked;

        /// <summary>
        /// All reusable controls must exist before ApplyDesignerPlayerLayoutIfPresent runs at the
        /// end, because the designer path takes these instances and moves them rather than creating
        /// new ones.
        /// </summary>
        public PlayerForm()
        {
            _title = new Label();
            _seek = new TrackBar();
            _elapsed = new Label();
            _remaining = new Label();
            _tempo = new Label();
            _midiOut = new ComboBox();
            _fontSize = new ComboBox();
            _layoutScale = new ComboBox();
            _transpose = new Label();
            _tips = new ToolTip();
            _commandRows = new List<FlowLayoutPanel>();
            _layoutFixTimer = new System.Windows.Forms.Timer();

            Text = "Player - MelraFen 2026 Free";
            StartPosition = FormStartPosition.Manual;
            Icon = AppBranding.LoadIcon();
            Size = new Size(740, 366);
            MinimumSize = new Size(390, 232);
            SizeGripStyle = SizeGripStyle.Show;
            BackColor = AppTheme.AppBackground;
            // Lets PlayerFormKeyDown see key presses before the focused child control handles
            // them.
            KeyPreview = true;
            KeyDown += PlayerFormKeyDown;
            _layoutFixTimer.Interval = 80;
            // The tick stops the timer first, so each Start gives exactly one delayed centering
            // pass.
            _layoutFixTimer.Tick += delegate
            {
                _layoutFixTimer.Stop();
                CenterAllCommandRows();
            };

            // Five rows: logo 42 px, title 28 px, time bar 42 px, command area filling the rest,
            // bottom bar 44 px; the second column is zero wide, so everything sits in column 0.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(10, 9, 10, 9);
            root.RowCount = 5;
            root.ColumnCount = 2;
            root.BackColor = AppTheme.AppBackground;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            Controls.Add(root);

            Panel logoPanel = new Panel();
            logoPanel.Dock = DockStyle.Fill;
            logoPanel.BackColor = AppTheme.AppBackground;
            root.Controls.Add(logoPanel, 0, 0);
            // Falls back to a text label when no logo image can be loaded.
            Image logo = AppBranding.LoadHorizontalLogo();
            if (logo != null)
            {
                PictureBox logoBox = new PictureBox();
                logoBox.Dock = DockStyle.Fill;
                logoBox.Image = logo;
                logoBox.SizeMode = PictureBoxSizeMode.Zoom;
                logoBox.Margin = new Padding(0, 0, 0, 3);
                logoPanel.Controls.Add(logoBox);
            }
            else
            {
                Label fallback = new Label();
                fallback.Dock = DockStyle.Fill;
                fallback.Text = "MelraFen 2026 Free";
                fallback.Font = new Font("Segoe UI", 18f, FontStyle.Bold);
                fallback.ForeColor = Color.FromArgb(20, 75, 155);
                fallback.TextAlign = ContentAlignment.MiddleCenter;
                logoPanel.Controls.Add(fallback);
            }

            _title.Dock = DockStyle.Fill;
            _title.TextAlign = ContentAlignment.MiddleLeft;
            _title.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            AppTheme.StyleTitleBar(_title);
            _title.BorderStyle = BorderStyle.FixedSingle;
            _title.Padding = new Padding(8, 0, 8, 0);
            _title.Margin = new Padding(0, 0, 0, 3);
            _title.Text = "Nessun MIDI caricato";
            root.Controls.Add(_title, 0, 1);

            // Elapsed time at 46 px, seek bar taking the remaining width, remaining time at 52 px.
            TableLayoutPanel timePanel = new TableLayoutPanel();
            timePanel.Dock = DockStyle.Fill;
            timePanel.BackColor = AppTheme.AppBackground;
            timePanel.ColumnCount = 3;
            timePanel.RowCount = 1;
            timePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46f));
            timePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            timePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52f));
            root.Controls.Add(timePanel, 0, 2);

            _elapsed.Dock = DockStyle.Fill;
            _elapsed.Text = "00:00";
            _elapsed.TextAlign = ContentAlignment.MiddleLeft;
            _elapsed.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            AppTheme.StyleSecondaryLabel(_elapsed);
            timePanel.Controls.Add(_elapsed, 0, 0);

            _seek.Dock = DockStyle.Fill;
            _seek.Minimum = 0;
            // The seek range is read as milliseconds by UpdateTimeLabels, and 1000 is the floor
            // that SeekMaximum also enforces.
            _seek.Maximum = 1000;
            _seek.TickStyle = TickStyle.None;
            _seek.Margin = new Padding(0, 6, 0, 0);
            // Handler order matters: SeekStarted is raised before SeekMouseDown moves the thumb
            // and raises SeekFinished.
            _seek.MouseDown += delegate { if (SeekStarted != null) SeekStarted(this, EventArgs.Empty); };
            _seek.MouseDown += SeekMouseDown;
            _seek.MouseUp += delegate { if (SeekFinished != null) SeekFinished(this, EventArgs.Empty); };
            timePanel.Controls.Add(_seek, 1, 0);

            _remaining.Dock = DockStyle.Fill;
            _remaining.Text = "-00:00";
            _remaining.TextAlign = ContentAlignment.MiddleRight;
            _remaining.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            AppTheme.StyleSecondaryLabel(_remaining);
            timePanel.Controls.Add(_remaining, 2, 0);

            // Command grid on the left, an 84 px column on the right for the transpose box.
            TableLayoutPanel bottom = new TableLayoutPanel();
            bottom.Dock = DockStyle.Fill;
            bottom.ColumnCount = 2;
            bottom.RowCount = 1;
            bottom.BackColor = AppTheme.AppBackground;
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
            root.Controls.Add(bottom, 0, 3);

            Panel commandGrid = new Panel();
            commandGrid.Dock = DockStyle.Fill;
            commandGrid.BorderStyle = BorderStyle.FixedSingle;
            commandGrid.Padding = new Padding(8, 4, 8, 4);
            commandGrid.BackColor = AppTheme.CardBackground;
            bottom.Controls.Add(commandGrid, 0, 0);

            // Three equal rows, one for each command row built below.
            TableLayoutPanel rows = new TableLayoutPanel();
            rows.Dock = DockStyle.Fill;
            rows.BackColor = AppTheme.CardBackground;
            rows.ColumnCount = 1;
            rows.RowCount = 3;
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34f));
            commandGrid.Controls.Add(rows);

            FlowLayoutPanel row1 = MakeCommandRow();
            rows.Controls.Add(row1, 0, 0);
            _commandRows.Add(row1);
            // Re-centers the row's buttons whenever the row itself is resized.
            row1.Resize += CenterCommandRow;
            AddIconButton(row1, PlayerIcon.Play, "Avvia", delegate { Raise(PlayClicked); });
            AddIconButton(row1, PlayerIcon.Pause, "Pausa", delegate { Raise(PauseClicked); });
            AddIconButton(row1, PlayerIcon.Stop, "Stop", delegate { Raise(StopClicked); });
            AddIconButton(row1, PlayerIcon.Restart, "Riavvia", delegate { Raise(RestartClicked); });
            AddIconButton(row1, PlayerIcon.Back10, "Indietro 10 secondi", delegate { Raise(Back10Clicked); });
            AddIconButton(row1, PlayerIcon.Forward10, "Avanti 10 secondi", delegate { Raise(Forward10Clicked); });
            // The Fade button is not kept in a field, so it never receives toggle styling.
            AddButton(row1, "Fade", 54, delegate { Raise(FadeNextClicked); });
            _autoVolumeButton = AddButton(row1, "AutoVol", 70, delegate { Raise(AutoVolumeClicked); });
            _helpButton = AddButton(row1, "?", 34, delegate { Raise(HelpClicked); });
            _tips.SetToolTip(_helpButton, "Guida e attivazione");

            FlowLayoutPanel row2 = MakeCommandRow();
            rows.Controls.Add(row2, 0, 1);
            _commandRows.Add(row2);
            row2.Resize += CenterCommandRow;
            AddColorButton(row2, "R", Color.Red, Color.White, delegate { Raise(ColorRedClicked); }, "Testo rosso");
            AddColorButton(row2, "G", Color.Gold, Color.Black, delegate { Raise(ColorYellowClicked); }, "Testo giallo");
            AddColorButton(row2, "V", Color.LightGreen, Color.Black, delegate { Raise(ColorGreenClicked); }, "Testo verde");
            AddColorButton(row2, "M", Color.Magenta, Color.White, delegate { Raise(ColorMagentaClicked); }, "Testo magenta");
            _midiInfoButton = AddButton(row2, "Output", 62, delegate { Raise(MidiInfoClicked); });
            _tips.SetToolTip(_midiInfoButton, "Monitor output tracce");
            _playlistButton = AddButton(row2, "PL", 34, delegate { Raise(PlaylistClicked); });
            _tips.SetToolTip(_playlistButton, "Mostra playlist");
            _karaokeButton = AddButton(row2, "KAR", 42, delegate { Raise(KaraokeClicked); });
            _tips.SetToolTip(_karaokeButton, "Mostra karaoke");
            _liveButton = AddButton(row2, "Live", 50, delegate { Raise(LiveClicked); });
            // An empty 6 px label used only as a gap between the view toggles and the lyric
            // buttons.
            row2.Controls.Add(new Label { Width = 6, Height = 24 });
            _lyrics2Button = AddButton(row2, "2", 38, delegate { Raise(Lyrics2Clicked); });
            _lyrics4Button = AddButton(row2, "4", 38, delegate { Raise(Lyrics4Clicked); });
            // This "Canto#" button raises VocalCutClicked, and both fields reference it, so the
            // vocalCut flag in SetToggleStates colors it.
            _lyricsAllButton = AddButton(row2, "Canto#", 64, delegate { Raise(VocalCutClicked); });
            _vocalCutButton = _lyricsAllButton;
            // The small font lets the label fit in 64 px; SetToggleState later rebuilds the font,
            // keeping this size but forcing bold Segoe UI.
            _lyricsAllButton.Font = new Font("Segoe UI", 6.1f, FontStyle.Bold);
            _tips.SetToolTip(_lyricsAllButton, "Abbassa la traccia canto scelta nella finestra Output");
            _graphicKaraokeButton = AddButton(row2, "Graf", 46, delegate { Raise(GraphicKaraokeClicked); });
            _tips.SetToolTip(_graphicKaraokeButton, "Motore grafico karaoke");
            row2.Controls.Add(MakeLabel("Vista", 38));
            _layoutScale.Width = 66;
            _layoutScale.Height = 26;
            _layoutScale.DropDownStyle = ComboBoxStyle.DropDownList;
            _layoutScale.Margin = new Padding(2, 1, 4, 2);
            _layoutScale.Items.Add("100%");
            _layoutScale.Items.Add("80%");
            _layoutScale.Items.Add("60%");
            // The index is set before the handler is attached, so construction raises no
            // LayoutScaleChanged.
            _layoutScale.SelectedIndex = 0;
            _layoutScale.SelectedIndexChanged += LayoutScaleSelectedIndexChanged;
            row2.Controls.Add(_layoutScale);

            FlowLayoutPanel row3 = MakeCommandRow();
            rows.Controls.Add(row3, 0, 2);
            _commandRows.Add(row3);
            row3.Resize += CenterCommandRow;
            _chordsButton = AddButton(row3, "Accordi", 68, delegate { Raise(ChordsClicked); });
            _compactChordsButton = AddButton(row3, "Acc#", 54, delegate { Raise(CompactChordsClicked); });
            _titlePreviewButton = AddButton(row3, "Tit#", 54, delegate { Raise(TitlePreviewClicked); });
            _introOutroButton = AddButton(row3, "Intro#", 58, delegate { Raise(IntroOutroClicked); });
            _liturgicalInfoButton = AddButton(row3, "Lit#", 48, delegate { Raise(LiturgicalInfoClicked); });
            _psalmsButton = AddButton(row3, "Salmi", 54, delegate { Raise(PsalmsClicked); });
            // The two liturgy buttons exist in every build but are shown only when
            // AppInfo.IncludeLiturgy is true; CenterCommandRow skips hidden controls, so they take
            // no space.
            _liturgicalInfoButton.Visible = AppInfo.IncludeLiturgy;
            _psalmsButton.Visible = AppInfo.IncludeLiturgy;
            _tapSyncButton = AddButton(row3, "TapSync", 70, delegate { Raise(TapSyncClicked); });
            _pianoButton = AddButton(row3, "Piano", 56, delegate { Raise(PianoClicked); });
            _soundFontButton = AddButton(row3, "SF2", 42, delegate { Raise(SoundFontClicked); });
            _staffButton = AddButton(row3, "Pent", 44, delegate { Raise(StaffClicked); });
            // The staff button is created and wired but kept hidden; the designer path hides it
            // too.
            _staffButton.Visible = false;

            // Stacks the transpose readout and the three key buttons top to bottom, anchored to
            // the right edge of its cell.
            FlowLayoutPanel keyBox = new FlowLayoutPanel();
            keyBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            keyBox.Width = 76;
            keyBox.Height = 126;
            keyBox.FlowDirection = FlowDirection.TopDown;
            keyBox.WrapContents = false;
            keyBox.Padding = new Padding(3, 4, 3, 4);
            keyBox.BorderStyle = BorderStyle.FixedSingle;
            keyBox.Margin = new Padding(0, 4, 0, 0);
            keyBox.BackColor = AppTheme.CardBackground;
            bottom.Controls.Add(keyBox, 1, 0);

            _transpose.Width = 70;
            _transpose.Height = 24;
            _transpose.TextAlign = ContentAlignment.MiddleCenter;
            _transpose.Text = "Tono 0";
            keyBox.Controls.Add(_transpose);
            _keyDownButton = AddButton(keyBox, "Key-", 64, delegate { Raise(TransposeDownClicked); });
            _keyResetButton = AddButton(keyBox, "0", 64, delegate { Raise(TransposeResetClicked); });
            _keyUpButton = AddButton(keyBox, "Key+", 64, delegate { Raise(TransposeUpClicked); });
            // Starts with the reset button highlighted, matching the "Tono 0" text.
            SetKeyToggleState(0);

            // Columns: Midi button 76 px, output combo filling the rest, tempo 76 px, "Font" label
            // 44 px, font combo 86 px.
            TableLayoutPanel bottomBar = new TableLayoutPanel();
            bottomBar.Dock = DockStyle.Fill;
            bottomBar.Padding = new Padding(0);
            bottomBar.BackColor = AppTheme.AppBackground;
            bottomBar.ColumnCount = 5;
            bottomBar.RowCount = 1;
            bottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76f));
            bottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76f));
            bottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44f));
            bottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86f));
            root.Controls.Add(bottomBar, 0, 4);

            _midiButton = AddButtonToTable(bottomBar, "Midi", 0, delegate { Raise(MidiClicked); });
            _tips.SetToolTip(_midiButton, "Apre la finestra delle funzioni MIDI");
            _midiOut.Dock = DockStyle.Fill;
            _midiOut.DropDownStyle = ComboBoxStyle.DropDownList;
            _midiOut.Margin = new Padding(0);
            // Attached before any items exist; SetMidiDevices fills the list later behind
            // _loadingMidiDevices.
            _midiOut.SelectedIndexChanged += MidiOutSelectedIndexChanged;
            bottomBar.Controls.Add(_midiOut, 1, 0);

            _tempo.Dock = DockStyle.Fill;
            _tempo.Text = "BPM --";
            _tempo.TextAlign = ContentAlignment.MiddleCenter;
            _tempo.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _tempo.Margin = new Padding(8, 0, 2, 0);
            bottomBar.Controls.Add(_tempo, 2, 0);

            Label fontLabel = new Label();
            fontLabel.Dock = DockStyle.Fill;
            fontLabel.Text = "Font";
            fontLabel.TextAlign = ContentAlignment.MiddleLeft;
            fontLabel.Margin = new Padding(8, 0, 2, 0);
            bottomBar.Controls.Add(fontLabel, 3, 0);

            _fontSize.Dock = DockStyle.Fill;
            _fontSize.DropDownStyle = ComboBoxStyle.DropDownList;
            _fontSize.Margin = new Padding(0);
            _fontSize.Items.Add("-40%");
            _fontSize.Items.Add("-20%");
            _fontSize.Items.Add("Standard");
            _fontSize.Items.Add("+20%");
            _fontSize.Items.Add("+40%");
            // Index 2 is "Standard", the zero step; it is set before the handler is attached, so
            // no event fires here.
            _fontSize.SelectedIndex = 2;
            _fontSize.SelectedIndexChanged += FontSizeSelectedIndexChanged;
            bottomBar.Controls.Add(_fontSize, 4, 0);

            
            _responsiveScaler = new ResponsiveUiScaler(this, 720, 327);
            // These events only schedule centering, since row sizes are not final until the window
            // is shown and laid out.
            Shown += delegate { ScheduleCommandLayoutFix(); };
            Activated += delegate { ScheduleCommandLayoutFix(); };
            VisibleChanged += delegate { ScheduleCommandLayoutFix(); };
            // Resize and SizeChanged both call ApplyResponsiveLayout, so a size change can run it
            // twice; it only sets bounds and fonts and schedules centering, so repeats just redo
            // the same work.
            Resize += delegate { ApplyResponsiveLayout(); };
            SizeChanged += delegate { ApplyResponsiveLayout(); };
            // Runs last so that it can clear the default layout just built and reuse its controls.
            ApplyDesignerPlayerLayoutIfPresent();
            SetupSlidePanel();
            AppTheme.ApplyToForm(this);
        }

        /// <summary>
        /// Leaves the default layout untouched unless the file exists, loads without error, names
        /// the "Player" screen (any case) and has at least one item; the state fields are only set
        /// after all of these checks pass.
        /// </summary>
        private void ApplyDesignerPlayerLayoutIfPresent()
        {
            string path = FindDesignerLayoutPath("layout-player.dklayout");
            // FindDesignerLayoutPath always returns a path, even when nothing exists there, so
            // existence is checked here.
            if (!File.Exists(path)) return;

            try
            {
                string screenKey;
                Size canvasSize;
                List<LayoutPreviewItem> items;
                LayoutPreviewFile.Load(path, out screenKey, out canvasSize, out items);
                if (!string.Equals(screenKey, "Player", StringComparison.OrdinalIgnoreCase) || items.Count == 0) return;

                _designerLayoutActive = true;
                _designerCanvasSize = canvasSize;
                _designerLayoutItems = items;

                SuspendLayout();
                // Removes the default table panels from the form; the reused controls are still
                // inside them until ConfigureDesignerControl detaches each one.
                Controls.Clear();
                _commandRows.Clear();
                BackColor = AppTheme.AppBackground;
                // Sizing the client area to the canvas makes the first scale factors 1, so items
                // start at their saved positions.
                ClientSize = new Size(canvasSize.Width, canvasSize.Height);
                // The minimum is 320 by 180 but never larger than the canvas; for example, a 300
                // by 400 canvas gives a minimum of 300 by 180.
                MinimumSize = new Size(Math.Min(320, canvasSize.Width), Math.Min(180, canvasSize.Height));
                AutoScroll = false;

                // Controls are added in file order; this order decides z-order before the
                // backdrops are sent back.
                for (int i = 0; i < items.Count; i++)
                {
                    Control control = CreateDesignerPlayerControl(items[i]);
                    if (control != null) Controls.Add(control);
                }

                // Il backdrop deve restare dietro ai pulsanti, ma davanti al fondo colore finestra.
                // SendToBack moves a control to the end of the collection, so a copy is walked.
                Control[] controls = new Control[Controls.Count];
                Controls.CopyTo(controls, 0);
                for (int i = 0; i < controls.Length; i++)
                {
                    Control control = controls[i];
                    // Only Labels are moved: "RiquadroComandi" arrives as a generic label,
                    // "KeyBox" is the reused transpose readout, and "LogoMelraFen" is a Label only
                    // when no logo image loaded.
                    if (control is Label && (control.Name == "RiquadroComandi" || control.Name == "KeyBox" || control.Name == "LogoMelraFen"))
                        control.SendToBack();
                }

                // Applies the scaled bounds once right away, against the ClientSize set above.
                ApplyDesignerScaledBounds();
                // Runs once against the current ClientSize and once more from the message queue,
                // after pending messages have been handled, or when the form is first shown if
                // its window does not exist yet, as in the constructor.
                if (IsHandleCreated) BeginInvoke(new Action(ApplyDesignerScaledBounds));
                else Shown += delegate { ApplyDesignerScaledBounds(); };
                ResumeLayout(true);
                AppTheme.ApplyToForm(this);
            }
            catch
            {
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Searches the user's Personal folder, then "Layouts" beside the executable, then
        /// "Layouts" in the executable's parent folder, and returns the first existing file;
        /// otherwise it returns a path beside the executable without checking it.
        /// </summary>
        private static string FindDesignerLayoutPath(string fileName)
        {
            string personal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
            if (File.Exists(personal)) return personal;
            string nextToAssemblyLayouts = Path.Combine(Application.StartupPath, "Layouts", fileName);
            if (File.Exists(nextToAssemblyLayouts)) return nextToAssemblyLayouts;
            DirectoryInfo parent = Directory.GetParent(Application.StartupPath);
            if (parent != null)
            {
                string parentLayouts = Path.Combine(parent.FullName, "Layouts", fileName);
                if (File.Exists(parentLayouts)) return parentLayouts;
            }
            return Path.Combine(Application.StartupPath, fileName);
        }

        private Control CreateDesignerPlayerControl(LayoutPreviewItem item)
        {
            // A null name becomes empty and falls through every case to the generic label at the
            // end, so this method always returns a control.
            string name = item.Name ?? "";
            if (name == "LogoMelraFen") return MakeDesignerLogo(item);
            // The last argument controls whether the file's text replaces the control's; it is
            // false where runtime text, such as the song title, must be kept.
            if (name == "TitoloBrano") return ConfigureDesignerControl(_title, item, false);
            if (name == "TempoTrascorso") return ConfigureDesignerControl(_elapsed, item, true);
            if (name == "TempoRimanente") return ConfigureDesignerControl(_remaining, item, true);
            if (name == "LineaTempo") return ConfigureDesignerControl(_seek, item, false);
            // The item called "MidiOutLabel" becomes the Midi button, and its text is forced to
            // "Midi" after the file's text has been applied.
            if (name == "MidiOutLabel") { _midiButton = MakeDesignerButton(item, delegate { Raise(MidiClicked); }); _midiButton.Text = "Midi"; return _midiButton; }
            if (name == "MidiOutCombo") return ConfigureDesignerControl(_midiOut, item, false);
            if (name == "FontCombo") return ConfigureDesignerControl(_fontSize, item, false);
            if (name == "VistaCombo") return ConfigureDesignerControl(_layoutScale, item, false);
            // The "KeyBox" item is drawn by the reused transpose label, so its saved text shows
            // until SetTranspose is next called.
            if (name == "KeyBox") return ConfigureDesignerControl(_transpose, item, true);
            if (name == "Bpm") return ConfigureDesignerControl(_tempo, item, true);

            // Icon buttons do not take the file's text, so their drawn icon is what shows.
            if (name == "Play") return MakeDesignerIconButton(item, PlayerIcon.Play, "Avvia", delegate { Raise(PlayClicked); });
            if (name == "Pausa") return MakeDesignerIconButton(item, PlayerIcon.Pause, "Pausa", delegate { Raise(PauseClicked); });
            if (name == "Stop") return MakeDesignerIconButton(item, PlayerIcon.Stop, "Stop", delegate { Raise(StopClicked); });
            if (name == "Riavvia") return MakeDesignerIconButton(item, PlayerIcon.Restart, "Riavvia", delegate { Raise(RestartClicked); });
            if (name == "Back10") return MakeDesignerIconButton(item, PlayerIcon.Back10, "Indietro 10 secondi", delegate { Raise(Back10Clicked); });
            if (name == "Forward10") return MakeDesignerIconButton(item, PlayerIcon.Forward10, "Avanti 10 secondi", delegate { Raise(Forward10Clicked); });
            if (name == "Fade") return MakeDesignerButton(item, delegate { Raise(FadeNextClicked); });
            if (name == "AutoVol") { _autoVolumeButton = MakeDesignerButton(item, delegate { Raise(AutoVolumeClicked); }); return _autoVolumeButton; }
            if (name == "Aiuto") { _helpButton = MakeDesignerButton(item, delegate { Raise(HelpClicked); }); return _helpButton; }
            // Color buttons take their caption from the file and a tooltip of that caption plus
            // the color name.
            if (name == "Rosso") return MakeDesignerColorButton(item, "Rosso", delegate { Raise(ColorRedClicked); });
            if (name == "Giallo") return MakeDesignerColorButton(item, "Giallo", delegate { Raise(ColorYellowClicked); });
            if (name == "Verde") return MakeDesignerColorButton(item, "Verde", delegate { Raise(ColorGreenClicked); });
            if (name == "Magenta") return MakeDesignerColorButton(item, "Magenta", delegate { Raise(ColorMagentaClicked); });
            if (name == "Tracce") { _midiInfoButton = MakeDesignerButton(item, delegate { Raise(MidiInfoClicked); }); _midiInfoButton.Text = "Output"; return _midiInfoButton; }
            if (name == "PlaylistToggle") { _playlistButton = MakeDesignerButton(item, delegate { Raise(PlaylistClicked); }); return _playlistButton; }
            if (name == "KaraokeToggle") { _karaokeButton = MakeDesignerButton(item, delegate { Raise(KaraokeClicked); }); return _karaokeButton; }
            if (name == "Live") { _liveButton = MakeDesignerButton(item, delegate { Raise(LiveClicked); }); return _liveButton; }
            if (name == "DueRighe") { _lyrics2Button = MakeDesignerButton(item, delegate { Raise(Lyrics2Clicked); }); return _lyrics2Button; }
            if (name == "QuattroRighe") { _lyrics4Button = MakeDesignerButton(item, delegate { Raise(Lyrics4Clicked); }); return _lyrics4Button; }
            // Like the default "Canto#" button, this raises VocalCutClicked. Its font shrinks by
            // 1.2 pt with a floor of 7.2: a 9 pt item gets 7.8 pt, and an 8 pt item gets 7.2 pt
            // instead of 6.8.
            if (name == "TuttoTesto")
            {
                _lyricsAllButton = MakeDesignerButton(item, delegate { Raise(VocalCutClicked); });
                _lyricsAllButton.Text = "Canto#";
                _lyricsAllButton.Font = new Font("Segoe UI", Math.Max(7.2f, _lyricsAllButton.Font.Size - 1.2f), FontStyle.Bold);
                _vocalCutButton = _lyricsAllButton;
                return _lyricsAllButton;
            }
            if (name == "Graf") { _graphicKaraokeButton = MakeDesignerButton(item, delegate { Raise(GraphicKaraokeClicked); }); return _graphicKaraokeButton; }
            // If the file has both "TuttoTesto" and "CantoSharp", whichever comes later in file
            // order ends up in _vocalCutButton and receives the vocalCut toggle styling.
            if (name == "CantoSharp") { _vocalCutButton = MakeDesignerButton(item, delegate { Raise(VocalCutClicked); }); _vocalCutButton.Font = new Font("Segoe UI", Math.Max(7.2f, _vocalCutButton.Font.Size - 1.2f), FontStyle.Bold); return _vocalCutButton; }
            if (name == "Accordi") { _chordsButton = MakeDesignerButton(item, delegate { Raise(ChordsClicked); }); return _chordsButton; }
            if (name == "AccSharp") { _compactChordsButton = MakeDesignerButton(item, delegate { Raise(CompactChordsClicked); }); return _compactChordsButton; }
            if (name == "TitSharp") { _titlePreviewButton = MakeDesignerButton(item, delegate { Raise(TitlePreviewClicked); }); return _titlePreviewButton; }
            if (name == "IntroSharp") { _introOutroButton = MakeDesignerButton(item, delegate { Raise(IntroOutroClicked); }); return _introOutroButton; }
            // Liturgy buttons follow AppInfo.IncludeLiturgy here as in the default layout.
            if (name == "LitSharp") { _liturgicalInfoButton = MakeDesignerButton(item, delegate { Raise(LiturgicalInfoClicked); }); _liturgicalInfoButton.Visible = AppInfo.IncludeLiturgy; return _liturgicalInfoButton; }
            if (name == "Salmi") { _psalmsButton = MakeDesignerButton(item, delegate { Raise(PsalmsClicked); }); _psalmsButton.Visible = AppInfo.IncludeLiturgy; return _psalmsButton; }
            if (name == "TapSync") { _tapSyncButton = MakeDesignerButton(item, delegate { Raise(TapSyncClicked); }); return _tapSyncButton; }
            if (name == "Piano") { _pianoButton = MakeDesignerButton(item, delegate { Raise(PianoClicked); }); return _pianoButton; }
            if (name == "SF2") { _soundFontButton = MakeDesignerButton(item, delegate { Raise(SoundFontClicked); }); return _soundFontButton; }
            if (name == "Pent") { _staffButton = MakeDesignerButton(item, delegate { Raise(StaffClicked); }); _staffButton.Visible = false; return _staffButton; }
            // Built by hand rather than through ConfigureDesignerControl, so the file's colors,
            // alignment and text are not applied; only its bounds and font are used, and Name is
            // set explicitly so lookups by name find it.
            if (name == "LayoutEditor")
            {
                Button btn = new Button();
                btn.Name = "LayoutEditor"; btn.Text = "Ed";
                btn.FlatStyle = FlatStyle.Flat; btn.FlatAppearance.BorderSize = 0;
                btn.BackColor = Color.FromArgb(18, 117, 214); btn.ForeColor = Color.White;
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 187, 221);
                btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(9, 87, 171);
                btn.Cursor = Cursors.Hand;
                btn.SetBounds(item.Bounds.X, item.Bounds.Y, item.Bounds.Width, item.Bounds.Height);
                FontStyle st = item.Bold ? FontStyle.Bold : FontStyle.Regular;
                // If the saved font name cannot be used to build a Font, Segoe UI is used with the
                // same size and style; other designer font lines follow the same pattern.
                try { btn.Font = new Font(item.FontName, item.FontSize, st); } catch { btn.Font = new Font("Segoe UI", item.FontSize, st); }
                btn.Click += delegate { Raise(LayoutEditorClicked); };
                return btn;
            }

            // The key label starts at C and is kept in _tonalitaLabel so that SetTranspose can
            // update it.
            if (name == "Tonalita")
            {
                _tonalitaLabel = new Label();
                _tonalitaLabel.Text = "Tonalità: C";
                return ConfigureDesignerControl(_tonalitaLabel, item, false);
            }
            if (name == "Comandi")
            {
                // Raises through a direct null check rather than Raise; the effect is the same.
                return MakeDesignerButton(item, delegate { if (SecondaryControlsClicked != null) SecondaryControlsClicked(this, EventArgs.Empty); });
            }
            if (name == "KeyMinus") { _keyDownButton = MakeDesignerButton(item, delegate { Raise(TransposeDownClicked); }); return _keyDownButton; }
            if (name == "KeyZero") { _keyResetButton = MakeDesignerButton(item, delegate { Raise(TransposeResetClicked); }); return _keyResetButton; }
            if (name == "KeyPlus") { _keyUpButton = MakeDesignerButton(item, delegate { Raise(TransposeUpClicked); }); return _keyUpButton; }

            // Any unrecognized name becomes a passive label showing the item's text, bordered for
            // the "Panel" and "Title" kinds.
            Label generic = new Label();
            generic.BorderStyle = item.Kind == "Panel" || item.Kind == "Title" ? BorderStyle.FixedSingle : BorderStyle.None;
            generic.AutoEllipsis = true;
            return ConfigureDesignerControl(generic, item, true);
        }

        private void ForceDesignerBounds(List<LayoutPreviewItem> items)
        {
            if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                LayoutPreviewItem item = items[i];
                Control[] found = this.Controls.Find(item.Name, false);
                if (found.Length == 0) continue;
                Control c = found[0];
                c.Dock = DockStyle.None;
                c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                c.SetBounds(item.Bounds.X, item.Bounds.Y, item.Bounds.Width, item.Bounds.Height);
            }
        }

        private void ApplyDesignerScaledBounds()
        {
            // Does nothing outside designer mode or with a zero-sized canvas, which also prevents
            // division by zero below.
            if (!_designerLayoutActive || _designerLayoutItems == null || _designerCanvasSize.Width <= 0 || _designerCanvasSize.Height <= 0) return;
            // Positions scale on each axis separately, while fonts use the smaller factor clamped
            // to 0.42..1.8. For example, a 720x400 canvas in a 1080x500 client gives sx 1.5, sy
            // 1.25 and a font factor of 1.25, so an item at (100,40,80,30) in 9 pt becomes
            // (150,50,120,38) in 11.25 pt.
            float sx = ClientSize.Width / (float)_designerCanvasSize.Width;
            float sy = ClientSize.Height / (float)_designerCanvasSize.Height;
            float font = Math.Max(0.42f, Math.Min(1.8f, Math.Min(sx, sy)));

            SuspendLayout();
            try
            {
                for (int i = 0; i < _designerLayoutItems.Count; i++)
                {
                    LayoutPreviewItem item = _designerLayoutItems[i];
                    // Controls are matched by Name, which ConfigureDesignerControl copied from the
                    // item. When two items share a name, only the first control found is moved.
                    // Items without a name or that produced no control are skipped.
                    if (string.IsNullOrEmpty(item.Name)) continue;
                    Control[] found = Controls.Find(item.Name, false);
                    if (found.Length == 0) continue;
                    Control c = found[0];
                    c.Dock = DockStyle.None;
                    c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    // Scaled sizes never go below 12 px wide, 10 px high or 6 pt, so controls stay
                    // clickable in a very small window.
                    c.SetBounds(
                        (int)Math.Round(item.Bounds.X * sx),
                        (int)Math.Round(item.Bounds.Y * sy),
                        Math.Max(12, (int)Math.Round(item.Bounds.Width * sx)),
                        Math.Max(10, (int)Math.Round(item.Bounds.Height * sy)));
                    // The font is rebuilt on every pass from the item's saved size, not from the
                    // current one, so repeated resizes do not compound.
                    if (c.Font != null)
                    {
                        FontStyle style = item.Bold ? FontStyle.Bold : FontStyle.Regular;
                        try { c.Font = new Font(item.FontName, Math.Max(6f, item.FontSize * font), style); }
                        catch { c.Font = new Font("Segoe UI", Math.Max(6f, item.FontSize * font), style); }
                    }
                }
            }
            finally
            {
                ResumeLayout(true);
            }
        }


        /// <summary>
        /// A PictureBox is used when a logo image loads; otherwise a bordered label shows the
        /// item's text. Only the label case is sent to the back later.
        /// </summary>
        private Control MakeDesignerLogo(LayoutPreviewItem item)
        {
            Image logo = AppBranding.LoadHorizontalLogo();
            if (logo != null)
            {
                PictureBox box = new PictureBox();
                box.Image = logo;
                box.SizeMode = PictureBoxSizeMode.Zoom;
                return ConfigureDesignerControl(box, item, false);
            }
            Label fallback = new Label();
            fallback.TextAlign = ContentAlignment.MiddleCenter;
            fallback.BorderStyle = BorderStyle.FixedSingle;
            return ConfigureDesignerControl(fallback, item, true);
        }

        /// <summary>
        /// Takes the file's bounds and colors but not its text, so the icon drawing is kept; the
        /// tooltip text comes from the caller.
        /// </summary>
        private Button MakeDesignerIconButton(LayoutPreviewItem item, PlayerIcon icon, string tip, EventHandler click)
        {
            Button btn = new IconButton(icon);
            btn.Click += click;
            _tips.SetToolTip(btn, tip);
            ConfigureDesignerControl(btn, item, false);
            FontStyle style = item.Bold ? FontStyle.Bold : FontStyle.Regular;
            try { btn.Font = new Font(item.FontName, item.FontSize, style); } catch { btn.Font = new Font("Segoe UI", item.FontSize, style); }
            return btn;
        }

        /// <summary>
        /// The file's text becomes the caption, and the click handler is attached before
        /// configuration.
        /// </summary>
        private Button MakeDesignerButton(LayoutPreviewItem item, EventHandler click)
        {
            Button btn = new Button();
            btn.Click += click;
            return (Button)ConfigureDesignerControl(btn, item, true);
        }

        private Button MakeDesignerColorButton(LayoutPreviewItem item, string colorName, EventHandler click)
        {
            // The flat border is set after ConfigureDesignerControl has applied the theme button
            // style, so these settings take effect on top of it.
            Button btn = MakeDesignerButton(item, click);
            _tips.SetToolTip(btn, btn.Text + " = " + colorName);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 2;
            btn.FlatAppearance.BorderColor = AppTheme.TitleBarBackground;
            return btn;
        }

        /// <summary>
        /// Detaches the control from any current parent first, so a reused default control leaves
        /// its old panel before being added straight to the form. Name is copied from the item, and
        /// ApplyDesignerScaledBounds and GetComandiButtonScreenLocation rely on it for
        /// Controls.Find.
        /// </summary>
        private Control ConfigureDesignerControl(Control control, LayoutPreviewItem item, bool applyText)
        {
            if (control.Parent != null) control.Parent.Controls.Remove(control);
            control.Name = item.Name;
            control.Dock = DockStyle.None;
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            control.AutoSize = false;
            if (applyText) control.Text = item.Text;
            control.SetBounds(item.Bounds.X, item.Bounds.Y, item.Bounds.Width, item.Bounds.Height);
            control.BackColor = item.BackColor;
            control.ForeColor = item.ForeColor;
            control.Margin = Padding.Empty;
            control.Padding = Padding.Empty;
            FontStyle style = item.Bold ? FontStyle.Bold : FontStyle.Regular;
            try { control.Font = new Font(item.FontName, item.FontSize, style); }
            catch { control.Font = new Font("Segoe UI", item.FontSize, style); }

            Label label = control as Label;
            if (label != null)
            {
                label.TextAlign = DesignerContentAlignment(item.Align);
                // "Title" and "Panel" labels get a single border, and titles also get the
                // title-bar theme.
                if (item.Kind == "Title" || item.Kind == "Panel") label.BorderStyle = BorderStyle.FixedSingle;
                if (item.Kind == "Title") AppTheme.StyleTitleBar(label);
            }
            Button button = control as Button;
            if (button != null)
            {
                button.TextAlign = DesignerContentAlignment(item.Align);
                // Karaoke color buttons keep their own colors; every other button gets the
                // standard theme style.
                if (!AppTheme.IsKaraokeColorButton(button)) AppTheme.StyleButton(button, false);
            }
            ComboBox combo = control as ComboBox;
            if (combo != null)
            {
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                // The height is set again after DropDownList, with the item height as the
                // requested value.
                combo.Height = item.Bounds.Height;
                AppTheme.StyleCombo(combo);
            }
            TrackBar track = control as TrackBar;
            if (track != null)
            {
                track.AutoSize = false;
                track.TickStyle = TickStyle.None;
                track.Minimum = 0;
                // Keeps a larger maximum that has already been set, such as a loaded song's length
                // in ms, and only raises a smaller one to the 1000 floor.
                if (track.Maximum < 1000) track.Maximum = 1000;
            }
            return control;
        }

        /// <summary>
        /// Only "Left" and "Right" are recognized; null or any other value centers the text.
        /// </summary>
        private static ContentAlignment DesignerContentAlignment(string align)
        {
            if (align == "Left") return ContentAlignment.MiddleLeft;
            if (align == "Right") return ContentAlignment.MiddleRight;
            return ContentAlignment.MiddleCenter;
        }

        private void SetupSlidePanel()
        {
            return;
        }

        private void ToggleSlide()
        {
            return;
        }

        /// <summary>
        /// Designer mode only rescales the saved bounds; the default layout hands off to the
        /// responsive scaler and then re-centers the command rows.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            if (_designerLayoutActive)
            {
                ApplyDesignerScaledBounds();
                return;
            }

            _responsiveScaler.Apply();
            ScheduleCommandLayoutFix();
        }

        /// <summary>
        /// Rows do not wrap, so buttons that do not fit are clipped; the padding set here is
        /// overwritten by CenterCommandRow.
        /// </summary>
        private static FlowLayoutPanel MakeCommandRow()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                Padding = new Padding(8, 2, 0, 6),
                AutoSize = false,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = AppTheme.CardBackground
            };
        }

        /// <summary>
        /// Values below 1000 are raised to 1000; for example, 500 gives 1000.
        /// </summary>
        public int SeekMaximum
        {
            get { return _seek.Maximum; }
            set { _seek.Maximum = Math.Max(1000, value); }
        }

        /// <summary>
        /// Clamps to the seek range, for example -5 gives 0, and refreshes both time labels.
        /// Setting it from code raises no seek events.
        /// </summary>
        public int SeekValue
        {
            get { return _seek.Value; }
            set
            {
                _seek.Value = Math.Max(_seek.Minimum, Math.Min(_seek.Maximum, value));
                UpdateTimeLabels();
            }
        }

        /// <summary>
        /// A null, empty or whitespace title shows the "no MIDI loaded" text.
        /// </summary>
        public void SetTitle(string title)
        {
            _title.Text = string.IsNullOrWhiteSpace(title) ? "Nessun MIDI caricato" : title;
        }

        /// <summary>
        /// Only the labels are reset; the seek bar position is left where it was.
        /// </summary>
        public void ResetTimeLabels()
        {
            _elapsed.Text = "00:00";
            _remaining.Text = "-00:00";
        }

        public void SetTempoText(string text)
        {
            SetSingleLineFittingText(_tempo, CompactTempoText(text));
        }

        /// <summary>
        /// Strips a leading "BPM " in any case and surrounding spaces: "BPM 120" gives "120", and "
        /// bpm 96.5 " gives "96.5"; null or blank gives "--".
        /// </summary>
        private static string CompactTempoText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "--";
            text = text.Trim();
            if (text.StartsWith("BPM ", StringComparison.OrdinalIgnoreCase)) text = text.Substring(4).Trim();
            if (text.Equals("BPM --", StringComparison.OrdinalIgnoreCase)) return "--";
            return text;
        }

        /// <summary>
        /// Shrinks the font in 0.4 pt steps until the text fits the client width minus 4 px,
        /// stopping once the size is no longer above 6.2 pt. It starts from the label's current
        /// font, so the font only gets smaller, and a later shorter text keeps the reduced size.
        /// </summary>
        private static void SetSingleLineFittingText(Label label, string text)
        {
            if (label == null) return;
            label.Text = text;
            label.AutoEllipsis = false;
            // Labels narrower than 9 px, or with no font, just get the text with no fitting.
            if (label.Width <= 8 || label.Font == null) return;

            FontStyle style = label.Font.Style;
            string family = label.Font.FontFamily.Name;
            float originalSize = label.Font.Size;
            float size = originalSize;
            using (Graphics g = label.CreateGraphics())
            {
                while (size > 6.2f)
                {
                    using (Font test = new Font(family, size, style))
                    {
                        Size measured = TextRenderer.MeasureText(g, text, test,
                            new Size(int.MaxValue, int.MaxValue),
                            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                        if (measured.Width <= Math.Max(1, label.ClientSize.Width - 4))
                            break;
                    }
                    size -= 0.4f;
                }
            }
            // The font object is replaced only when the size actually changed.
            if (Math.Abs(size - label.Font.Size) > 0.05f)
                label.Font = new Font(family, size, style);
        }

        /// <summary>
        /// Selects the device whose Id matches selectedId, or the first one if none matches. A null
        /// or empty list leaves the combo empty with nothing selected, and no MidiDeviceChanged is
        /// raised during the reload.
        /// </summary>
        public void SetMidiDevices(IList<MidiOutDevice> devices, int selectedId)
        {
            _loadingMidiDevices = true;
            _midiOut.Items.Clear();
            int selectedIndex = -1;
            if (devices != null)
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    _midiOut.Items.Add(devices[i]);
                    if (devices[i].Id == selectedId) selectedIndex = i;
                }
            }
            if (_midiOut.Items.Count > 0) _midiOut.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
            _loadingMidiDevices = false;
        }

        /// <summary>
        /// Positive values get a plus sign: 2 gives "Tono +2", -3 gives "Tono -3", and 0 gives
        /// "Tono 0". The designer key label shows C at zero and the signed number otherwise.
        /// </summary>
        public void SetTranspose(int semitones)
        {
            _transpose.Text = semitones == 0 ? "Tono 0" : "Tono " + (semitones > 0 ? "+" : "") + semitones;
            if (_tonalitaLabel != null)
            {
                if (semitones == 0) _tonalitaLabel.Text = "Tonalità: C";
                else _tonalitaLabel.Text = "Tonalità: " + (semitones > 0 ? "+" : "") + semitones;
            }
        }

        /// <summary>
        /// Returns the top-right corner of the "Comandi" button in screen coordinates. Without that
        /// button, as in the default layout, it returns the form's right edge at its top.
        /// </summary>
        public Point GetComandiButtonScreenLocation()
        {
            Control btn = null;
            Control[] found = this.Controls.Find("Comandi", false);
            if (found.Length > 0) btn = found[0];
            if (btn == null) return new Point(this.Left + this.Width, this.Top);
            return btn.PointToScreen(new Point(btn.Width, 0));
        }

        /// <summary>
        /// Maps a step to a combo index by adding 2 and clamping to 0..4: 1 gives index 3 ("+20%"),
        /// and 5 gives 4.
        /// </summary>
        public void SetFontSizeStep(int step)
        {
            _loadingFontSize = true;
            int idx = Math.Max(0, Math.Min(4, step + 2));
            _fontSize.SelectedIndex = idx;
            _loadingFontSize = false;
        }

        /// <summary>
        /// Only modes 2 and 4 light a button; any other value turns both off.
        /// </summary>
        public void SetLyricsMode(int mode)
        {
            SetToggleState(_lyrics2Button, mode == 2);
            SetToggleState(_lyrics4Button, mode == 4);
        }

        /// <summary>
        /// Rounds into the three choices: up to 60 gives 60%, up to 80 gives 80% (so 75 gives 80%),
        /// and anything above gives 100%.
        /// </summary>
        public void SetLayoutScale(int percent)
        {
            _loadingLayoutScale = true;
            if (percent <= 60) _layoutScale.SelectedIndex = 2;
            else if (percent <= 80) _layoutScale.SelectedIndex = 1;
            else _layoutScale.SelectedIndex = 0;
            _loadingLayoutScale = false;
        }

        /// <summary>
        /// Rebuilds a reduced fallback with only the title and time row placed in the table, then
        /// lets a designer layout replace it when the file loads. The loading flags are not set
        /// here, so resetting the font and view combos can raise FontSizeStepChanged and
        /// LayoutScaleChanged.
        /// </summary>
        public void ReloadLayout()
        {
            try
            {
                SuspendLayout();
                Controls.Clear();
                _commandRows.Clear();
                // Must be cleared before ApplyDesignerPlayerLayoutIfPresent, because that method
                // only sets it when a layout loads.
                _designerLayoutActive = false;
                BackColor = AppTheme.AppBackground;

                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.Padding = new Padding(10, 9, 10, 9);
                root.RowCount = 5;
                root.ColumnCount = 2;
                root.BackColor = AppTheme.AppBackground;
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0f));
                Controls.Add(root);

                _title.Dock = DockStyle.Fill;
                _title.Text = "Nessun brano";
                _title.TextAlign = ContentAlignment.MiddleCenter;
                _title.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
                _title.Height = 48;
                root.Controls.Add(_title, 0, 0);

                TableLayoutPanel timePanel = new TableLayoutPanel();
                timePanel.Dock = DockStyle.Fill;
                timePanel.BackColor = AppTheme.AppBackground;
                timePanel.ColumnCount = 3;
                timePanel.RowCount = 1;
                timePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46f));
                timePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                timePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52f));
                root.Controls.Add(timePanel, 0, 2);

                _elapsed.Dock = DockStyle.Fill;
                _elapsed.Text = "00:00";
                _elapsed.TextAlign = ContentAlignment.MiddleLeft;
                _elapsed.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                timePanel.Controls.Add(_elapsed, 0, 0);

                _seek.Dock = DockStyle.Fill;
                _seek.Minimum = 0;
                _seek.Maximum = 1000;
                _seek.TickStyle = TickStyle.None;
                _seek.Margin = new Padding(0, 6, 0, 0);
                timePanel.Controls.Add(_seek, 1, 0);

                _remaining.Dock = DockStyle.Fill;
                _remaining.Text = "-00:00";
                _remaining.TextAlign = ContentAlignment.MiddleRight;
                _remaining.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                timePanel.Controls.Add(_remaining, 2, 0);

                _midiOut.Dock = DockStyle.Fill;
                _midiOut.DropDownStyle = ComboBoxStyle.DropDownList;
                _midiOut.Margin = new Padding(0);

                _fontSize.Dock = DockStyle.Fill;
                _fontSize.DropDownStyle = ComboBoxStyle.DropDownList;
                _fontSize.Margin = new Padding(0);
                _fontSize.Items.Clear();
                _fontSize.Items.AddRange(new object[] { "-40%", "-20%", "Standard", "+20%", "+40%" });
                _fontSize.SelectedIndex = 2;

                _layoutScale.Dock = DockStyle.Fill;
                _layoutScale.DropDownStyle = ComboBoxStyle.DropDownList;
                _layoutScale.Margin = new Padding(0);
                _layoutScale.Items.Clear();
                _layoutScale.Items.AddRange(new object[] { "100%", "80%", "60%" });
                _layoutScale.SelectedIndex = 0;

                _tempo.Dock = DockStyle.Fill;
                _tempo.Text = "BPM --";
                _tempo.TextAlign = ContentAlignment.MiddleCenter;
                _tempo.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                _tempo.Margin = new Padding(8, 0, 2, 0);

                _designerLayoutActive = false;
                ApplyDesignerPlayerLayoutIfPresent();
                SetupSlidePanel();
                AppTheme.ApplyToForm(this);
                ResumeLayout(true);
                Invalidate(true);
            }
            catch
            {
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Exactly one of the three key buttons is highlighted, chosen by the sign of semitones.
        /// </summary>
        private void SetKeyToggleState(int semitones)
        {
            SetToggleState(_keyDownButton, semitones < 0);
            SetToggleState(_keyResetButton, semitones == 0);
            SetToggleState(_keyUpButton, semitones > 0);
        }

        /// <summary>
        /// Each flag styles its button through SetToggleState; buttons that were never created are
        /// null and are skipped.
        /// </summary>
        public void SetToggleStates(bool chords, bool compactChords, bool titlePreview, bool introOutro, bool liturgicalInfo, bool psalms, bool midiInfo, bool playlist, bool karaoke, bool graphicKaraoke, bool tapSync, bool piano, bool staff, bool autoVolume, bool vocalCut, bool soundFont)
        {
            SetToggleState(_chordsButton, chords);
            SetToggleState(_compactChordsButton, compactChords);
            SetToggleState(_titlePreviewButton, titlePreview);
            SetToggleState(_introOutroButton, introOutro);
            SetToggleState(_liturgicalInfoButton, liturgicalInfo);
            SetToggleState(_psalmsButton, psalms);
            SetToggleState(_midiInfoButton, midiInfo);
            SetToggleState(_playlistButton, playlist);
            SetToggleState(_karaokeButton, karaoke);
            SetToggleState(_graphicKaraokeButton, graphicKaraoke);
            SetToggleState(_tapSyncButton, tapSync);
            SetToggleState(_pianoButton, piano);
            SetToggleState(_staffButton, staff);
            SetToggleState(_autoVolumeButton, autoVolume);
            SetToggleState(_vocalCutButton, vocalCut);
            SetToggleState(_soundFontButton, soundFont);
        }

        private static void SetToggleState(Button button, bool active)
        {
            if (button == null) return;
            // Active buttons turn green with white text, and inactive ones take the muted panel
            // color; a copy of the back color is also stored in Tag.
            button.BackColor = active ? PlayerActiveColor : AppTheme.PanelMuted;
            button.Tag = button.BackColor;
            button.ForeColor = active ? Color.White : Color.Black;
            // Keeps the current font size, or 8.5 pt if there is none, but always switches to bold
            // Segoe UI.
            float size = button.Font == null ? 8.5f : button.Font.Size;
            button.Font = new Font("Segoe UI", size, FontStyle.Bold);
            button.FlatAppearance.BorderColor = active ? AppTheme.Accent : AppTheme.ButtonBorder;
        }

        /// <summary>
        /// Creates a themed 26 px button of the given width and appends it to a flow row, returning
        /// it so callers can keep a reference.
        /// </summary>
        private Button AddButton(FlowLayoutPanel panel, string text, int width, EventHandler click)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Width = width;
            btn.Height = 26;
            btn.Margin = new Padding(2, 1, 4, 2);
            btn.Click += click;
            AppTheme.StyleButton(btn, false);
            panel.Controls.Add(btn);
            return btn;
        }

        /// <summary>
        /// The button fills its table cell, so the column width decides its size.
        /// </summary>
        private Button AddButtonToTable(TableLayoutPanel panel, string text, int column, EventHandler click)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Dock = DockStyle.Fill;
            btn.Margin = new Padding(0, 0, 4, 0);
            btn.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btn.Click += click;
            AppTheme.StyleButton(btn, false);
            panel.Controls.Add(btn, column, 0);
            return btn;
        }

        /// <summary>
        /// Builds a right-aligned caption in the secondary text color, sized to sit beside the 26
        /// px buttons.
        /// </summary>
        private static Label MakeLabel(string text, int width)
        {
            return new Label
            {
                Text = text,
                Width = width,
                Height = 26,
                Margin = new Padding(6, 1, 0, 2),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = AppTheme.TextSecondary
            };
        }

        /// <summary>
        /// Jumps straight to the clicked point instead of the trackbar's default paging. For
        /// example, a 400 px bar with a maximum of 240000 clicked at x=100 gives a ratio of 0.25
        /// and a value of 60000, then raises SeekFinished immediately.
        /// </summary>
        private void SeekMouseDown(object sender, MouseEventArgs e)
        {
            if (_seek.Width <= 0) return;
            // The ratio is clamped to 0..1, so clicks outside the bar's width land on the ends.
            double ratio = Math.Max(0, Math.Min(1, e.X / (double)Math.Max(1, _seek.Width)));
            SeekValue = (int)Math.Round(_seek.Minimum + ratio * (_seek.Maximum - _seek.Minimum));
            if (SeekFinished != null) SeekFinished(this, EventArgs.Empty);
        }

        /// <summary>
        /// With the example above, the value 60000 and maximum 240000 show "01:00" and "-03:00".
        /// </summary>
        private void UpdateTimeLabels()
        {
            int elapsed = Math.Max(0, _seek.Value);
            int remaining = Math.Max(0, _seek.Maximum - elapsed);
            _elapsed.Text = FormatClock(elapsed);
            _remaining.Text = "-" + FormatClock(remaining);
        }

        /// <summary>
        /// Whole seconds only, with minutes not wrapped into hours: 61999 ms gives "01:01", and
        /// 6000000 ms gives "100:00".
        /// </summary>
        private static string FormatClock(int ms)
        {
            int total = Math.Max(0, ms / 1000);
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        /// <summary>
        /// Icon buttons are 42x28 and are not themed here; their look comes from IconButton.
        /// </summary>
        private void AddIconButton(FlowLayoutPanel panel, PlayerIcon icon, string tip, EventHandler click)
        {
            IconButton btn = new IconButton(icon);
            btn.Width = 42;
            btn.Height = 28;
            btn.Margin = new Padding(2, 1, 4, 2);
            btn.Click += click;
            _tips.SetToolTip(btn, tip);
            panel.Controls.Add(btn);
        }

        /// <summary>
        /// Color buttons keep fixed colors and a grey flat border instead of the theme style.
        /// </summary>
        private void AddColorButton(FlowLayoutPanel panel, string text, Color back, Color fore, EventHandler click, string tip)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Width = 34;
            btn.Height = 28;
            btn.Margin = new Padding(2, 1, 4, 2);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderColor = Color.FromArgb(120, 120, 120);
            btn.BackColor = back;
            btn.ForeColor = fore;
            btn.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btn.Click += click;
            _tips.SetToolTip(btn, tip);
            panel.Controls.Add(btn);
        }

        /// <summary>
        /// Receives the event's delegate at the moment of the click, so subscribers added after
        /// construction are still called.
        /// </summary>
        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void MidiOutSelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores changes made by SetMidiDevices, and items that are not MidiOutDevice.
            if (_loadingMidiDevices) return;
            MidiOutDevice dev = _midiOut.SelectedItem as MidiOutDevice;
            if (dev != null && MidiDeviceChanged != null) MidiDeviceChanged(dev.Id);
        }

        private void FontSizeSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loadingFontSize || _fontSize.SelectedIndex < 0) return;
            // Index 3 ("+20%") sends 1; index 0 ("-40%") sends -2.
            if (FontSizeStepChanged != null) FontSizeStepChanged(_fontSize.SelectedIndex - 2);
        }

        private void LayoutScaleSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loadingLayoutScale || _layoutScale.SelectedIndex < 0) return;
            // Index 2 sends 60, index 1 sends 80, and any other index sends 100.
            int percent = _layoutScale.SelectedIndex == 2 ? 60 : (_layoutScale.SelectedIndex == 1 ? 80 : 100);
            if (LayoutScaleChanged != null) LayoutScaleChanged(percent);
        }

        /// <summary>
        /// Adapts the row's Resize event to the centering routine.
        /// </summary>
        private static void CenterCommandRow(object sender, EventArgs e)
        {
            FlowLayoutPanel panel = sender as FlowLayoutPanel;
            if (panel == null) return;
            CenterCommandRow(panel);
        }

        private void CenterAllCommandRows()
        {
            // Skips work while hidden, minimized or being disposed; PerformLayout first makes the
            // row sizes current before padding is computed.
            if (!Visible || WindowState == FormWindowState.Minimized || IsDisposed || Disposing) return;
            PerformLayout();
            foreach (FlowLayoutPanel panel in _commandRows)
            {
                CenterCommandRow(panel);
            }
        }

        private void ScheduleCommandLayoutFix()
        {
            // The first pass is posted to run after queued messages, and the restarted timer adds
            // a second pass 80 ms later, so a burst of calls collapses into one delayed pass.
            if (!Visible || !IsHandleCreated || IsDisposed || Disposing) return;
            if (WindowState == FormWindowState.Minimized) return;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed || Disposing || WindowState == FormWindowState.Minimized) return;
                    CenterAllCommandRows();
                    _layoutFixTimer.Stop();
                    _layoutFixTimer.Start();
                }));
            }
            catch
            {
                CenterAllCommandRows();
            }
        }

        /// <summary>
        /// Pads the row so its visible controls sit in the middle. For example, a 600x40 row
        /// holding 420 px of controls and margins with 30 px height gets 90 px on the left and 5 px
        /// above and below; rows wider than the panel get zero padding.
        /// </summary>
        private static void CenterCommandRow(FlowLayoutPanel panel)
        {
            int totalWidth = 0;
            int maxHeight = 0;
            foreach (Control c in panel.Controls)
            {
                if (!c.Visible) continue;
                totalWidth += c.Width + c.Margin.Horizontal;
                maxHeight = Math.Max(maxHeight, c.Height + c.Margin.Vertical);
            }
            int horizontal = Math.Max(0, (panel.ClientSize.Width - totalWidth) / 2);
            int vertical = Math.Max(0, (panel.ClientSize.Height - maxHeight) / 2);
            panel.Padding = new Padding(horizontal, vertical, 0, vertical);
        }

        /// <summary>
        /// Compares KeyCode only, while ProcessCmdKey compares whole key combinations, so presses
        /// with modifiers, such as Shift+Left, that reach here still trigger the same actions.
        /// </summary>
        private void PlayerFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                Raise(Back10Clicked);
            }
            else if (e.KeyCode == Keys.Right)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                Raise(Forward10Clicked);
            }
            else if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                Raise(TransposeUpClicked);
            }
            else if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                Raise(TransposeDownClicked);
            }
            else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                RaiseTextStep(e.KeyCode);
            }
        }

        /// <summary>
        /// Checked for keys pressed in any focused child of the form; returning true marks the key
        /// as handled. Exact matches include modifiers, so Ctrl+E opens the editor, and a plain 2
        /// or 4 switches the lyric line count.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.E))
            {
                Raise(LayoutEditorClicked);
                return true;
            }
            if (keyData == Keys.D2 || keyData == Keys.NumPad2)
            {
                Raise(Lyrics2Clicked);
                return true;
            }
            if (keyData == Keys.D4 || keyData == Keys.NumPad4)
            {
                Raise(Lyrics4Clicked);
                return true;
            }
            if (keyData == Keys.Return || keyData == Keys.Space)
            {
                RaiseTextStep(keyData);
                return true;
            }
            if (keyData == Keys.Left)
            {
                Raise(Back10Clicked);
                return true;
            }
            if (keyData == Keys.Right)
            {
                Raise(Forward10Clicked);
                return true;
            }
            if (keyData == Keys.Add || keyData == Keys.Oemplus)
            {
                Raise(TransposeUpClicked);
                return true;
            }
            if (keyData == Keys.Subtract || keyData == Keys.OemMinus)
            {
                Raise(TransposeDownClicked);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Forwards Return or Space to the owner, which decides what a text step means.
        /// </summary>
        private void RaiseTextStep(Keys key)
        {
            if (TextStepClicked != null) TextStepClicked(key);
        }
    }
}
