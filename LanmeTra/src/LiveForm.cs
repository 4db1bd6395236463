/*
 * Builds a playback control window that does no playback itself: its buttons, seek bar, MIDI and
 * font pickers, key label and playlist turn user input into public events for an owner, which
 * pushes state back through the Set methods and the SeekMaximum, SeekValue and SelectedIndex
 * properties. The constructor first builds a fixed four-row table layout. If a designer layout
 * file for the page "Live" is found, it removes that layout, places the same field controls at
 * absolute positions, and rescales them whenever the window is resized. The flags _loading,
 * _loadingMidi and _loadingFont mute change events while the owner refills lists, so only user
 * changes are passed back. Keyboard shortcuts reach the form before any child control because of
 * KeyPreview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// Every public event is raised with this form as sender; an event with no subscribers is
    /// skipped rather than invoked.
    /// </summary>
    internal sealed class LiveForm : Form
    {
        /// <summary>
        /// Holds LivePlaylistItem objects and shows each through its Name property.
        /// </summary>
        private readonly ListBox _playlist;
        /// <summary>
        /// Holds MidiOutDevice objects; a selection is reported by the device Id, not by the list
        /// index.
        /// </summary>
        private readonly ComboBox _midiOut;
        /// <summary>
        /// Five entries at indexes 0 to 4, which map to font steps -2 to +2 by subtracting 2.
        /// </summary>
        private readonly ComboBox _fontSize;
        private readonly Label _key;
        private readonly Label _title;
        /// <summary>
        /// Range starts at 0 and never ends below 1000; values are read as milliseconds by
        /// UpdateTimeLabels.
        /// </summary>
        private readonly TrackBar _seek;
        private readonly Label _elapsed;
        private readonly Label _remaining;
        /// <summary>
        /// Not readonly because the designer layout replaces it with a new button; it stays null if
        /// a designer layout loads without an "AccSharpLive" item.
        /// </summary>
        private Button _compactChordsButton;
        /// <summary>
        /// True only while SetPlaylist refills the list, so the playlist's SelectedIndexChanged is
        /// not forwarded.
        /// </summary>
        private bool _loading;
        private bool _loadingMidi;
        private bool _loadingFont;
        /// <summary>
        /// Set only after a designer layout loaded with at least one item; it turns on rescaling in
        /// the Resize handler.
        /// </summary>
        private bool _designerLayoutActive;
        /// <summary>
        /// Canvas size and item list from the layout file, kept as the unscaled reference that
        /// every rescale works from.
        /// </summary>
        private Size _designerCanvasSize;
        private List<LayoutPreviewItem> _designerLayoutItems;
        private readonly ToolTip _tips;

        public event EventHandler PlayClicked;
        public event EventHandler PauseClicked;
        public event EventHandler StopClicked;
        public event EventHandler RestartClicked;
        public event EventHandler Back10Clicked;
        public event EventHandler Forward10Clicked;
        public event EventHandler FadeNextClicked;
        public event EventHandler CompactChordsClicked;
        public event EventHandler ReturnClicked;
        /// <summary>
        /// SeekStarted fires on mouse down; SeekFinished fires at the end of SeekMouseDown and
        /// again on mouse up, so subscribers see it twice per click.
        /// </summary>
        public event EventHandler SeekStarted;
        public event EventHandler SeekFinished;
        public event EventHandler SelectedIndexChanged;
        /// <summary>
        /// Carries the device Id of the chosen MidiOutDevice.
        /// </summary>
        public event Action<int> MidiDeviceChanged;
        /// <summary>
        /// Carries a step from -2 to +2, where 0 is the "Standard" entry.
        /// </summary>
        public event Action<int> FontSizeStepChanged;
        public event EventHandler TransposeDownClicked;
        public event EventHandler TransposeResetClicked;
        public event EventHandler TransposeUpClicked;
        /// <summary>
        /// Only ever raised with Keys.Space here.
        /// </summary>
        public event Action<Keys> TextStepClicked;

        public LiveForm()
        {
            _playlist = new ListBox();
            _midiOut = new ComboBox();
            _fontSize = new ComboBox();
            _key = new Label();
            _title = new Label();
            _seek = new TrackBar();
            _elapsed = new Label();
            _remaining = new Label();
            _tips = new ToolTip();

            Text = "Live - MelraFen 2026";
            StartPosition = FormStartPosition.Manual;
            Size = new Size(560, 520);
            MinimumSize = new Size(460, 360);
            BackColor = AppTheme.AppBackground;
            // Lets LiveFormKeyDown see keys before the focused control; keys it handles set
            // SuppressKeyPress, which also marks them handled.
            KeyPreview = true;
            KeyDown += LiveFormKeyDown;

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(8);
            root.RowCount = 4;
            root.ColumnCount = 1;
            // Row heights: title 34 px, seek row 36 px, two button rows 88 px, and the playlist
            // takes the rest.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            _title.Dock = DockStyle.Fill;
            _title.Text = "MelraFen 2026";
            _title.TextAlign = ContentAlignment.MiddleLeft;
            AppTheme.StyleTitleBar(_title);
            _title.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            _title.Padding = new Padding(8, 0, 8, 0);
            _title.BorderStyle = BorderStyle.FixedSingle;
            root.Controls.Add(_title, 0, 0);

            TableLayoutPanel seekRow = new TableLayoutPanel();
            seekRow.Dock = DockStyle.Fill;
            seekRow.BackColor = AppTheme.AppBackground;
            seekRow.ColumnCount = 3;
            seekRow.RowCount = 1;
            // Elapsed time gets 46 px, the seek bar stretches, and remaining time gets 54 px.
            seekRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
            seekRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            seekRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
            root.Controls.Add(seekRow, 0, 1);

            _elapsed.Dock = DockStyle.Fill;
            _elapsed.Text = "00:00";
            _elapsed.TextAlign = ContentAlignment.MiddleLeft;
            _elapsed.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            AppTheme.StyleSecondaryLabel(_elapsed);
            seekRow.Controls.Add(_elapsed, 0, 0);

            _seek.Dock = DockStyle.Fill;
            _seek.Minimum = 0;
            // 1000 is also the lowest maximum that SeekMaximum accepts.
            _seek.Maximum = 1000;
            _seek.TickStyle = TickStyle.None;
            _seek.Margin = new Padding(0, 4, 0, 0);
            // The two MouseDown handlers run in the order they are added, so SeekStarted is raised
            // before SeekMouseDown moves the value.
            _seek.MouseDown += delegate(object sender, MouseEventArgs e) { if (SeekStarted != null) SeekStarted(this, EventArgs.Empty); };
            _seek.MouseDown += SeekMouseDown;
            _seek.MouseUp += delegate(object sender, MouseEventArgs e) { if (SeekFinished != null) SeekFinished(this, EventArgs.Empty); };
            seekRow.Controls.Add(_seek, 1, 0);

            _remaining.Dock = DockStyle.Fill;
            _remaining.Text = "-00:00";
            _remaining.TextAlign = ContentAlignment.MiddleRight;
            _remaining.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            AppTheme.StyleSecondaryLabel(_remaining);
            seekRow.Controls.Add(_remaining, 2, 0);

            TableLayoutPanel controlRows = new TableLayoutPanel();
            controlRows.Dock = DockStyle.Fill;
            controlRows.RowCount = 2;
            controlRows.ColumnCount = 1;
            controlRows.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            controlRows.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            root.Controls.Add(controlRows, 0, 2);

            FlowLayoutPanel first = MakeRow();
            controlRows.Controls.Add(first, 0, 0);
            // Each lambda reads the event field at click time, so subscribers attached after
            // construction are still reached.
            AddIconButton(first, PlayerIcon.Play, delegate(object sender, EventArgs e) { Raise(PlayClicked); }, "Avvia");
            AddIconButton(first, PlayerIcon.Pause, delegate(object sender, EventArgs e) { Raise(PauseClicked); }, "Pausa");
            AddIconButton(first, PlayerIcon.Stop, delegate(object sender, EventArgs e) { Raise(StopClicked); }, "Stop");
            AddIconButton(first, PlayerIcon.Restart, delegate(object sender, EventArgs e) { Raise(RestartClicked); }, "Riavvia");
            AddIconButton(first, PlayerIcon.Back10, delegate(object sender, EventArgs e) { Raise(Back10Clicked); }, "Indietro 10 secondi");
            AddIconButton(first, PlayerIcon.Forward10, delegate(object sender, EventArgs e) { Raise(Forward10Clicked); }, "Avanti 10 secondi");
            AddButton(first, "Fade", 52, delegate(object sender, EventArgs e) { Raise(FadeNextClicked); }, "Fade e prossimo brano");
            // The reference is kept so SetCompactChordsActive can restyle this button later.
            _compactChordsButton = AddButton(first, "Acc#", 52, delegate(object sender, EventArgs e) { Raise(CompactChordsClicked); }, "Accordi sul karaoke");
            AddButton(first, "Finestre", 72, delegate(object sender, EventArgs e) { Raise(ReturnClicked); }, "Torna alle finestre principali");

            FlowLayoutPanel second = MakeRow();
            controlRows.Controls.Add(second, 0, 1);
            second.Controls.Add(MakeLabel("MIDI OUT", 64));
            _midiOut.Width = 150;
            _midiOut.DropDownStyle = ComboBoxStyle.DropDownList;
            _midiOut.SelectedIndexChanged += MidiOutChanged;
            second.Controls.Add(_midiOut);
            second.Controls.Add(MakeLabel("Font", 36));
            _fontSize.Width = 82;
            _fontSize.DropDownStyle = ComboBoxStyle.DropDownList;
            // The order matters: FontSizeChanged subtracts 2 from the index and SetFontSizeStep
            // adds 2, so "Standard" at index 2 is step 0.
            _fontSize.Items.Add("-40%");
            _fontSize.Items.Add("-20%");
            _fontSize.Items.Add("Standard");
            _fontSize.Items.Add("+20%");
            _fontSize.Items.Add("+40%");
            _fontSize.SelectedIndexChanged += FontSizeChanged;
            second.Controls.Add(_fontSize);
            AddButton(second, "Key-", 54, delegate(object sender, EventArgs e) { Raise(TransposeDownClicked); }, "Abbassa tonalita");
            _key.Width = 58;
            _key.Height = 30;
            _key.Text = "Tono 0";
            _key.TextAlign = ContentAlignment.MiddleCenter;
            _key.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            second.Controls.Add(_key);
            AddButton(second, "Key+", 54, delegate(object sender, EventArgs e) { Raise(TransposeUpClicked); }, "Alza tonalita");
            AddButton(second, "0", 34, delegate(object sender, EventArgs e) { Raise(TransposeResetClicked); }, "Tonalita originale");

            _playlist.Dock = DockStyle.Fill;
            _playlist.DisplayMember = "Name";
            _playlist.Font = new Font("Segoe UI", 12, FontStyle.Regular);
            _playlist.ItemHeight = 28;
            _playlist.BackColor = AppTheme.ListBackground;
            // Programmatic refills through SetPlaylist are not forwarded, because _loading is true
            // during them.
            _playlist.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                if (!_loading && SelectedIndexChanged != null)
                {
                    SelectedIndexChanged(this, EventArgs.Empty);
                }
            };
            // Double-clicking an entry raises PlayClicked, like the Play button.
            _playlist.DoubleClick += delegate(object sender, EventArgs e) { Raise(PlayClicked); };
            _playlist.KeyDown += PlaylistKeyDown;
            root.Controls.Add(_playlist, 0, 3);

            // Runs after the fixed layout exists because the designer path reuses the same field
            // controls; if no usable file is found, the fixed layout stays.
            ApplyDesignerLiveLayoutIfPresent();
            Resize += delegate(object sender, EventArgs e)
            {
                // Rescales only in the Normal state, so a maximized or minimized window keeps the
                // last normal bounds.
                if (_designerLayoutActive && WindowState == FormWindowState.Normal)
                {
                    ApplyDesignerLiveScaledBounds();
                }
            };
            // Applied last so the theme covers every control, including the designer-built ones.
            AppTheme.ApplyToForm(this);
        }

        private void ApplyDesignerLiveLayoutIfPresent()
        {
            // FindDesignerLayoutPath returns a path even when no file exists, so existence is
            // checked here.
            string path = FindDesignerLayoutPath("layout-live.dklayout");
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                string pageName;
                Size canvasSize;
                List<LayoutPreviewItem> items;
                LayoutPreviewFile.Load(path, out pageName, out canvasSize, out items);
                // A file for another page, or one with no items, leaves the fixed layout in place.
                if (!string.Equals(pageName, "Live", StringComparison.OrdinalIgnoreCase) || items.Count == 0)
                {
                    return;
                }

                _designerLayoutActive = true;
                _designerCanvasSize = canvasSize;
                _designerLayoutItems = items;
                SuspendLayout();
                // Removes the root table; the field controls survive because the fields still
                // reference them, and they are re-added below.
                Controls.Clear();
                BackColor = AppTheme.AppBackground;
                // Sizing the client area to the canvas makes the first scale factor 1 on both
                // axes.
                ClientSize = new Size(canvasSize.Width, canvasSize.Height);
                // Minimum size is at most 300 by 240 but never larger than the canvas; a canvas of
                // 800 by 200 gives a minimum of 300 by 200.
                MinimumSize = new Size(Math.Min(300, canvasSize.Width), Math.Min(240, canvasSize.Height));

                for (int i = 0; i < items.Count; i++)
                {
                    Control control = CreateDesignerLiveControl(items[i]);
                    if (control != null)
                    {
                        Controls.Add(control);
                    }
                }

                // Frame labels with this name go to the back of the z-order, so the buttons placed
                // over them stay on top. SendToBack moves a control to the end of the collection,
                // so a copy is walked.
                Control[] controls = new Control[Controls.Count];
                Controls.CopyTo(controls, 0);
                for (int i = 0; i < controls.Length; i++)
                {
                    Control candidate = controls[i];
                    if (candidate is Label && candidate.Name == "RiquadroComandiLive")
                    {
                        candidate.SendToBack();
                    }
                }

                // The first pass runs now. The queued second pass runs on the UI thread after
                // pending messages, when the form's final client size is in place; before the
                // window exists, as in the constructor, it runs when the form is first shown.
                ApplyDesignerLiveScaledBounds();
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(ApplyDesignerLiveScaledBounds));
                }
                else
                {
                    Shown += delegate { ApplyDesignerLiveScaledBounds(); };
                }
                ResumeLayout(true);
                // Theme is applied again because the controls were just created or restyled.
                AppTheme.ApplyToForm(this);
            }
            catch
            {
                // Any failure while loading or building ends the layout suspension and leaves the
                // form as it is at that point.
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Search order: the user's Personal folder, then a Layouts folder under the startup
        /// folder, then a Layouts folder under its parent. If none exists, the startup folder path
        /// is returned anyway, so callers must check existence.
        /// </summary>
        private static string FindDesignerLayoutPath(string fileName)
        {
            string userPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
            if (File.Exists(userPath))
            {
                return userPath;
            }

            string appPath = Path.Combine(Application.StartupPath, "Layouts", fileName);
            if (File.Exists(appPath))
            {
                return appPath;
            }

            DirectoryInfo parent = Directory.GetParent(Application.StartupPath);
            if (parent != null)
            {
                string parentLayoutPath = Path.Combine(parent.FullName, "Layouts", fileName);
                if (File.Exists(parentLayoutPath))
                {
                    return parentLayoutPath;
                }
            }

            return Path.Combine(Application.StartupPath, fileName);
        }

        /// <summary>
        /// Known names map to the existing field controls, so the Set methods keep working on them,
        /// or to new buttons wired to the same events as the fixed layout. Any other name,
        /// including a null one treated as empty, becomes a passive label. Title, seek, combo and
        /// list controls keep their own text, while the time and key labels take the designer text
        /// until their next update.
        /// </summary>
        private Control CreateDesignerLiveControl(LayoutPreviewItem item)
        {
            string name = item.Name ?? "";
            if (name == "TitoloLive")
            {
                return ConfigureDesignerLiveControl(_title, item, false);
            }
            if (name == "TempoTrascorsoLive")
            {
                return ConfigureDesignerLiveControl(_elapsed, item, true);
            }
            if (name == "LineaTempoLive")
            {
                return ConfigureDesignerLiveControl(_seek, item, false);
            }
            if (name == "TempoRimanenteLive")
            {
                return ConfigureDesignerLiveControl(_remaining, item, true);
            }
            if (name == "MidiOutLive")
            {
                return ConfigureDesignerLiveControl(_midiOut, item, false);
            }
            if (name == "FontLive")
            {
                return ConfigureDesignerLiveControl(_fontSize, item, false);
            }
            if (name == "KeyTextLive")
            {
                return ConfigureDesignerLiveControl(_key, item, true);
            }
            if (name == "ListaLive")
            {
                return ConfigureDesignerLiveControl(_playlist, item, false);
            }
            if (name == "PlayLive")
            {
                return MakeDesignerLiveIconButton(item, PlayerIcon.Play, delegate(object sender, EventArgs e) { Raise(PlayClicked); });
            }
            if (name == "PausaLive")
            {
                return MakeDesignerLiveIconButton(item, PlayerIcon.Pause, delegate(object sender, EventArgs e) { Raise(PauseClicked); });
            }
            if (name == "StopLive")
            {
                return MakeDesignerLiveIconButton(item, PlayerIcon.Stop, delegate(object sender, EventArgs e) { Raise(StopClicked); });
            }
            if (name == "RiavviaLive")
            {
                return MakeDesignerLiveIconButton(item, PlayerIcon.Restart, delegate(object sender, EventArgs e) { Raise(RestartClicked); });
            }
            if (name == "Back10Live")
            {
                return MakeDesignerLiveIconButton(item, PlayerIcon.Back10, delegate(object sender, EventArgs e) { Raise(Back10Clicked); });
            }
            if (name == "Forward10Live")
            {
                return MakeDesignerLiveIconButton(item, PlayerIcon.Forward10, delegate(object sender, EventArgs e) { Raise(Forward10Clicked); });
            }
            if (name == "FadeLive")
            {
                return MakeDesignerLiveButton(item, delegate(object sender, EventArgs e) { Raise(FadeNextClicked); });
            }
            if (name == "AccSharpLive")
            {
                // Replaces the constructor's button, which left the form with Controls.Clear, so
                // SetCompactChordsActive styles the visible one.
                _compactChordsButton = MakeDesignerLiveButton(item, delegate(object sender, EventArgs e) { Raise(CompactChordsClicked); });
                return _compactChordsButton;
            }
            if (name == "FinestreLive")
            {
                return MakeDesignerLiveButton(item, delegate(object sender, EventArgs e) { Raise(ReturnClicked); });
            }
            if (name == "KeyMinusLive")
            {
                return MakeDesignerLiveButton(item, delegate(object sender, EventArgs e) { Raise(TransposeDownClicked); });
            }
            if (name == "KeyPlusLive")
            {
                return MakeDesignerLiveButton(item, delegate(object sender, EventArgs e) { Raise(TransposeUpClicked); });
            }
            if (name == "KeyZeroLive")
            {
                return MakeDesignerLiveButton(item, delegate(object sender, EventArgs e) { Raise(TransposeResetClicked); });
            }

            Label label = new Label();
            label.AutoEllipsis = true;
            // Items of kind Panel or Title get a border; ConfigureDesignerLiveControl sets the
            // same border for labels of these kinds.
            label.BorderStyle = (item.Kind == "Panel" || item.Kind == "Title") ? BorderStyle.FixedSingle : BorderStyle.None;
            return ConfigureDesignerLiveControl(label, item, true);
        }

        private Button MakeDesignerLiveButton(LayoutPreviewItem item, EventHandler click)
        {
            Button button = new Button();
            button.Click += click;
            return (Button)ConfigureDesignerLiveControl(button, item, true);
        }

        /// <summary>
        /// applyText is false here, so the designer text is not put on the icon button.
        /// </summary>
        private Control MakeDesignerLiveIconButton(LayoutPreviewItem item, PlayerIcon icon, EventHandler click)
        {
            IconButton button = new IconButton(icon);
            button.Click += click;
            if (item.Bounds.Width > 0)
            {
                button.Width = item.Bounds.Width;
            }
            if (item.Bounds.Height > 0)
            {
                button.Height = item.Bounds.Height;
            }
            return ConfigureDesignerLiveControl(button, item, false);
        }

        /// <summary>
        /// Applies the item's name, position, colours and font, then styles the control by type.
        /// The name must equal item.Name because ApplyDesignerLiveScaledBounds finds controls with
        /// Controls.Find. Bounds here are in unscaled canvas units; scaling happens later.
        /// </summary>
        private Control ConfigureDesignerLiveControl(Control control, LayoutPreviewItem item, bool applyText)
        {
            // Field controls are still children of the removed table panels at this point, so they
            // are detached first.
            if (control.Parent != null)
            {
                control.Parent.Controls.Remove(control);
            }
            control.Name = item.Name;
            control.Dock = DockStyle.None;
            // Top-left anchoring with no docking keeps the control at the given bounds; only
            // ApplyDesignerLiveScaledBounds moves it afterwards.
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            control.AutoSize = false;
            if (applyText)
            {
                control.Text = item.Text;
            }
            control.SetBounds(item.Bounds.X, item.Bounds.Y, item.Bounds.Width, item.Bounds.Height);
            control.BackColor = item.BackColor;
            control.ForeColor = item.ForeColor;
            control.Margin = Padding.Empty;
            control.Padding = Padding.Empty;
            FontStyle style = item.Bold ? FontStyle.Bold : FontStyle.Regular;
            // If building the requested font throws, Segoe UI with the same size and style is used
            // instead.
            try
            {
                control.Font = new Font(item.FontName, item.FontSize, style);
            }
            catch
            {
                control.Font = new Font("Segoe UI", item.FontSize, style);
            }

            Label label = control as Label;
            if (label != null)
            {
                label.TextAlign = DesignerLiveAlignment(item.Align);
                if (item.Kind == "Title" || item.Kind == "Panel")
                {
                    label.BorderStyle = BorderStyle.FixedSingle;
                }
                if (item.Kind == "Title")
                {
                    AppTheme.StyleTitleBar(label);
                }
            }

            Button button = control as Button;
            // Icon buttons are excluded from text alignment and button theming.
            if (button != null && !(control is IconButton))
            {
                button.TextAlign = DesignerLiveAlignment(item.Align);
                AppTheme.StyleButton(button, false);
            }

            ComboBox combo = control as ComboBox;
            if (combo != null)
            {
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                AppTheme.StyleCombo(combo);
            }

            ListBox listBox = control as ListBox;
            if (listBox != null)
            {
                AppTheme.StyleListBox(listBox);
            }

            TrackBar trackBar = control as TrackBar;
            if (trackBar != null)
            {
                // AutoSize off lets the track bar take the designer height; Maximum is raised to
                // at least 1000 but never lowered, so a longer range set earlier survives.
                trackBar.AutoSize = false;
                trackBar.TickStyle = TickStyle.None;
                trackBar.Minimum = 0;
                if (trackBar.Maximum < 1000)
                {
                    trackBar.Maximum = 1000;
                }
            }

            return control;
        }

        /// <summary>
        /// Positions scale separately on each axis, while fonts use one uniform factor: the smaller
        /// axis ratio, clamped to the range 0.42 to 1.8. For example, with a canvas of 600 by 400
        /// and a client area of 900 by 500, scaleX is 1.5, scaleY is 1.25 and the font factor is
        /// 1.25. An item at (100, 40, 200, 30) becomes (150, 50, 300, 38), and a 10 pt font becomes
        /// 12.5 pt.
        /// </summary>
        private void ApplyDesignerLiveScaledBounds()
        {
            // No layout, no items, or a zero canvas size would mean nothing to scale or a division
            // by zero.
            if (!_designerLayoutActive || _designerLayoutItems == null || _designerCanvasSize.Width <= 0 || _designerCanvasSize.Height <= 0)
            {
                return;
            }

            float scaleX = (float)ClientSize.Width / _designerCanvasSize.Width;
            float scaleY = (float)ClientSize.Height / _designerCanvasSize.Height;
            float scale = Math.Max(0.42f, Math.Min(1.8f, Math.Min(scaleX, scaleY)));

            SuspendLayout();
            try
            {
                for (int i = 0; i < _designerLayoutItems.Count; i++)
                {
                    LayoutPreviewItem item = _designerLayoutItems[i];
                    // Lookup is by control name on this form only, not nested children, and the
                    // first match wins. Items without a name or that produced no control are
                    // skipped.
                    if (string.IsNullOrEmpty(item.Name))
                    {
                        continue;
                    }
                    Control[] matches = Controls.Find(item.Name, false);
                    if (matches.Length == 0)
                    {
                        continue;
                    }
                    Control control = matches[0];
                    control.Dock = DockStyle.None;
                    control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    // Widths are at least 12 px and heights at least 10 px, so even a strong
                    // shrink leaves each control clickable.
                    control.SetBounds(
                        (int)Math.Round(item.Bounds.X * scaleX),
                        (int)Math.Round(item.Bounds.Y * scaleY),
                        Math.Max(12, (int)Math.Round(item.Bounds.Width * scaleX)),
                        Math.Max(10, (int)Math.Round(item.Bounds.Height * scaleY)));
                    if (control.Font != null)
                    {
                        FontStyle style = item.Bold ? FontStyle.Bold : FontStyle.Regular;
                        try
                        {
                            // Font size is at least 6 pt; if the named font cannot be built, Segoe
                            // UI is used instead.
                            control.Font = new Font(item.FontName, Math.Max(6, item.FontSize * scale), style);
                        }
                        catch
                        {
                            control.Font = new Font("Segoe UI", Math.Max(6, item.FontSize * scale), style);
                        }
                    }
                }
                // Playlist rows scale from the fixed-layout height of 28 and are at least 16 px;
                // for example, a scale of 0.5 gives 14, which is raised to 16.
                _playlist.ItemHeight = Math.Max(16, (int)Math.Round(28 * scale));
            }
            finally
            {
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// The match is case-sensitive; "Left" and "Right" map to the middle of that side, and any
        /// other value, including null, centres the text.
        /// </summary>
        private static ContentAlignment DesignerLiveAlignment(string align)
        {
            if (align == "Left")
            {
                return ContentAlignment.MiddleLeft;
            }
            if (align == "Right")
            {
                return ContentAlignment.MiddleRight;
            }
            return ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// Values are in milliseconds; a maximum below 1000 is raised to 1000 before the time
        /// labels refresh.
        /// </summary>
        public int SeekMaximum
        {
            get { return _seek.Maximum; }
            set { _seek.Maximum = Math.Max(1000, value); UpdateTimeLabels(); }
        }

        public int SeekValue
        {
            get { return _seek.Value; }
            // Out-of-range values are clamped to the track range instead of being passed to
            // TrackBar, which would throw on them.
            set
            {
                _seek.Value = Math.Max(_seek.Minimum, Math.Min(_seek.Maximum, value));
                UpdateTimeLabels();
            }
        }

        public int SelectedIndex
        {
            get { return _playlist.SelectedIndex; }
            // Ignored when the list is empty and clamped otherwise; _loading is not set here, so a
            // changed index still raises SelectedIndexChanged.
            set
            {
                if (_playlist.Items.Count == 0)
                {
                    return;
                }
                _playlist.SelectedIndex = Math.Max(0, Math.Min(_playlist.Items.Count - 1, value));
            }
        }

        public void SetTitle(string title)
        {
            // A null, empty or whitespace title restores the default heading text.
            _title.Text = String.IsNullOrWhiteSpace(title) ? "MelraFen 2026" : title;
        }

        public void SetTempoText(string text)
        {
        }

        public void ResetTimeLabels()
        {
            _elapsed.Text = "00:00";
            _remaining.Text = "-00:00";
        }

        public void SetPlaylist(IList<LivePlaylistItem> items, int selectedIndex)
        {
            // The try/finally resets _loading even if adding an item throws, so later user
            // selections are forwarded again.
            _loading = true;
            try
            {
                _playlist.Items.Clear();
                if (items != null)
                {
                    foreach (LivePlaylistItem item in items)
                    {
                        _playlist.Items.Add(item);
                    }
                }
                if (_playlist.Items.Count > 0)
                {
                    // A negative selectedIndex becomes 0 and a large one becomes the last index,
                    // so a non-empty list always ends with a selection.
                    _playlist.SelectedIndex = Math.Max(0, Math.Min(_playlist.Items.Count - 1, selectedIndex));
                }
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Selects the device whose Id matches selectedId, or the first device if none matches.
        /// With duplicate Ids, the last match wins because the loop keeps overwriting.
        /// MidiDeviceChanged is not raised while the list is being filled.
        /// </summary>
        public void SetMidiDevices(IList<MidiOutDevice> devices, int selectedId)
        {
            _loadingMidi = true;
            _midiOut.Items.Clear();
            int selectedIndex = -1;
            if (devices != null)
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    _midiOut.Items.Add(devices[i]);
                    if (devices[i].Id == selectedId)
                    {
                        selectedIndex = i;
                    }
                }
            }
            if (_midiOut.Items.Count > 0)
            {
                _midiOut.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
            }
            _loadingMidi = false;
        }

        public void SetFontSizeStep(int step)
        {
            _loadingFont = true;
            // The step is shifted by 2 and clamped to 0 to 4; step -1 selects index 1 ("-20%"),
            // and step 5 selects index 4.
            _fontSize.SelectedIndex = Math.Max(0, Math.Min(4, step + 2));
            _loadingFont = false;
        }

        public void SetTranspose(int semitones)
        {
            // Positive values get a plus sign, and negative values keep their own minus; 3 gives
            // "Tono +3" and -2 gives "Tono -2".
            _key.Text = semitones == 0 ? "Tono 0" : "Tono " + (semitones > 0 ? "+" : "") + semitones;
        }

        public void SetCompactChordsActive(bool active)
        {
            // Null when a designer layout loaded without an "AccSharpLive" item.
            if (_compactChordsButton == null)
            {
                return;
            }
            _compactChordsButton.BackColor = active ? AppTheme.ButtonBackground : AppTheme.PanelMuted;
            _compactChordsButton.Font = new Font("Segoe UI", 8.5f, active ? FontStyle.Bold : FontStyle.Regular);
            _compactChordsButton.FlatAppearance.BorderColor = active ? AppTheme.Accent : AppTheme.ButtonBorder;
        }

        public void FocusPlaylist()
        {
            // When nothing is selected, the first entry is selected, which raises
            // SelectedIndexChanged because _loading is false.
            if (_playlist.Items.Count > 0 && _playlist.SelectedIndex < 0)
            {
                _playlist.SelectedIndex = 0;
            }
            _playlist.Focus();
        }
        private static FlowLayoutPanel MakeRow()
        {
            // WrapContents false keeps the controls on one line; those past the right edge are cut
            // off instead of wrapping.
            return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 4, 0, 4), BackColor = AppTheme.AppBackground };
        }

        private static Label MakeLabel(string text, int width)
        {
            return new Label { Text = text, Width = width, Height = 30, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.TextSecondary };
        }

        /// <summary>
        /// Returns the button so callers can keep a reference, as done for the chords button.
        /// </summary>
        private Button AddButton(FlowLayoutPanel row, string text, int width, EventHandler click, string tip)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 30;
            button.Margin = new Padding(2, 1, 3, 3);
            button.Click += click;
            _tips.SetToolTip(button, tip);
            AppTheme.StyleButton(button, false);
            row.Controls.Add(button);
            return button;
        }

        private void AddIconButton(FlowLayoutPanel panel, PlayerIcon icon, EventHandler click, string tip)
        {
            IconButton button = new IconButton(icon);
            button.Width = 42;
            button.Height = 28;
            button.Margin = new Padding(2, 1, 4, 2);
            button.Click += click;
            _tips.SetToolTip(button, tip);
            panel.Controls.Add(button);
        }

        private void SeekMouseDown(object sender, MouseEventArgs e)
        {
            // A zero width cannot map a click to a position.
            if (_seek.Width <= 0)
            {
                return;
            }
            // The click's x position becomes a fraction of the width; for example, a click at x
            // 100 on a 400 px bar with a range of 0 to 180000 gives 0.25 and a value of 45000,
            // shown as "00:45".
            double fraction = Math.Max(0, Math.Min(1, e.X / (double)Math.Max(1, _seek.Width)));
            SeekValue = (int)Math.Round(_seek.Minimum + fraction * (_seek.Maximum - _seek.Minimum));
            if (SeekFinished != null)
            {
                SeekFinished(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Remaining time is maximum minus value, never negative; with a maximum of 200000 and a
        /// value of 45000, the labels read "00:45" and "-02:35".
        /// </summary>
        private void UpdateTimeLabels()
        {
            int elapsed = Math.Max(0, _seek.Value);
            int remaining = Math.Max(0, _seek.Maximum - elapsed);
            _elapsed.Text = FormatClock(elapsed);
            _remaining.Text = "-" + FormatClock(remaining);
        }

        /// <summary>
        /// Minutes are not capped at 60; 3725000 ms is 3725 seconds and formats as "62:05".
        /// </summary>
        private static string FormatClock(int ms)
        {
            int totalSeconds = Math.Max(0, ms / 1000);
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            return minutes.ToString("00") + ":" + seconds.ToString("00");
        }

        private void MidiOutChanged(object sender, EventArgs e)
        {
            if (_loadingMidi)
            {
                return;
            }
            // The SelectedItem cast yields null for anything that is not a MidiOutDevice, and then
            // nothing is raised.
            MidiOutDevice device = _midiOut.SelectedItem as MidiOutDevice;
            if (device != null && MidiDeviceChanged != null)
            {
                MidiDeviceChanged(device.Id);
            }
        }

        private void FontSizeChanged(object sender, EventArgs e)
        {
            if (_loadingFont || _fontSize.SelectedIndex < 0)
            {
                return;
            }
            if (FontSizeStepChanged != null)
            {
                // Index 0 gives step -2 and index 4 gives step +2.
                FontSizeStepChanged(_fontSize.SelectedIndex - 2);
            }
        }

        /// <summary>
        /// Return plays the selected entry; Space asks the owner for a text step instead of
        /// toggling the list selection.
        /// </summary>
        private void PlaylistKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                Raise(PlayClicked);
            }
            else if (e.KeyCode == Keys.Space)
            {
                e.SuppressKeyPress = true;
                if (TextStepClicked != null)
                {
                    TextStepClicked(Keys.Space);
                }
            }
        }

        private void LiveFormKeyDown(object sender, KeyEventArgs e)
        {
            // Left and Right skip 10 seconds back or forward, Up and Down move the playlist
            // selection, and Return plays.
            if (e.KeyCode == Keys.Left)
            {
                e.SuppressKeyPress = true;
                Raise(Back10Clicked);
            }
            else if (e.KeyCode == Keys.Right)
            {
                e.SuppressKeyPress = true;
                Raise(Forward10Clicked);
            }
            else if (e.KeyCode == Keys.Up)
            {
                e.SuppressKeyPress = true;
                MovePlaylistSelection(-1);
            }
            else if (e.KeyCode == Keys.Down)
            {
                e.SuppressKeyPress = true;
                MovePlaylistSelection(1);
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                Raise(PlayClicked);
            }
            else if (e.KeyCode == Keys.Space && !(ActiveControl is ComboBox))
            {
                e.SuppressKeyPress = true;
                if (TextStepClicked != null)
                {
                    TextStepClicked(Keys.Space);
                }
            }
        }

        /// <summary>
        /// With no selection, the first entry is chosen whatever delta is; otherwise the index
        /// moves by delta and stops at the ends without wrapping. Focus then moves to the list so
        /// further keys act on it.
        /// </summary>
        public void MovePlaylistSelection(int delta)
        {
            if (_playlist.Items.Count == 0)
            {
                return;
            }
            int next = _playlist.SelectedIndex < 0 ? 0 : _playlist.SelectedIndex + delta;
            _playlist.SelectedIndex = Math.Max(0, Math.Min(_playlist.Items.Count - 1, next));
            _playlist.Focus();
        }

        /// <summary>
        /// A null handler means no subscribers, and the call does nothing.
        /// </summary>
        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
