/*
 * Builds and lays out the main form's playlist and folder-browser area, and fills the folder file
 * list. When the designer layout is active, CreateDesignerPlaylistControl turns each
 * LayoutPreviewItem into a control: it either re-hosts an existing field such as _playlist or
 * creates a button wired to a playlist or folder action. ConfigureDesignerPlaylistControl then
 * gives that control the item's name, bounds, colors and font. Those names link the later passes,
 * since ApplyDesignerPlaylistScaledBounds and the search-button helpers find controls with
 * Controls.Find and rescale or reposition them. Other methods size the form and its companion
 * windows from the primary screen's working area, and fill _folderFiles from _currentFolder and
 * the search text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Maps a layout item to its control by the item's Name. A null name becomes empty and
        /// falls to the default label. Cases that reuse an existing field pass applyText false, so
        /// the field keeps its own text and contents. Each button case creates a new Button whose
        /// Click runs the named action. Two cases, TogliUno and RimuoviPlaylist, both call
        /// RemoveSelected. The caller must add the returned control to a parent, because
        /// ConfigureDesignerPlaylistControl only detaches it from any old one.
        /// </summary>
        private Control CreateDesignerPlaylistControl(LayoutPreviewItem item)
        {
            string name = item.Name ?? "";
            switch (name)
            {
                case "TitoloFinestra":
                    return ConfigureDesignerPlaylistControl(_title, item, false);
                case "PlaylistCombo":
                    return ConfigureDesignerPlaylistControl(_playlistNames, item, false);
                case "ListaBrani":
                    return ConfigureDesignerPlaylistControl(_playlist, item, false);
                case "CercaTesto":
                    return ConfigureDesignerPlaylistControl(_folderSearch, item, false);
                case "Percorso":
                    return ConfigureDesignerPlaylistControl(_folderPath, item, false);
                case "ElencoFile":
                    return ConfigureDesignerPlaylistControl(_folderFiles, item, false);
                case "NuovaPlaylist":
                    return MakeDesignerPlaylistButton(item, delegate { CreatePlaylist(); });
                case "RinominaPlaylist":
                    return MakeDesignerPlaylistButton(item, delegate { RenamePlaylist(); });
                case "EliminaPlaylist":
                    return MakeDesignerPlaylistButton(item, delegate { DeletePlaylist(); });
                case "ImportaVanBasco":
                    return MakeDesignerPlaylistButton(item, delegate { ImportVanBascoPlaylist(); });
                case "SuPlaylist":
                    return MakeDesignerPlaylistButton(item, delegate { MoveSelected(-1); });
                case "GiuPlaylist":
                    return MakeDesignerPlaylistButton(item, delegate { MoveSelected(1); });
                case "RimuoviPlaylist":
                    return MakeDesignerPlaylistButton(item, delegate { RemoveSelected(); });
                case "TestoPlaylist":
                    return MakeDesignerPlaylistButton(item, delegate { ShowPrayerEditor(); });
                case "PreferitiPlaylist":
                    return MakeDesignerPlaylistButton(item, delegate { AddToPreferiti(); });
                case "CopiaPreferiti":
                    return MakeDesignerPlaylistButton(item, delegate { CopyPreferiti(); });
                case "AggiungiUno":
                    return MakeDesignerPlaylistButton(item, delegate { AddSelectedFolderFile(); });
                case "AggiungiTutti":
                    return MakeDesignerPlaylistButton(item, delegate { AddAllCurrentFolderFiles(); });
                case "TogliUno":
                    return MakeDesignerPlaylistButton(item, delegate { RemoveSelected(); });
                case "SvuotaPlaylist":
                    return MakeDesignerPlaylistButton(item, delegate { RemoveAllPlaylistItems(); });
                case "AggiornaCartella":
                    return MakeDesignerPlaylistButton(item, delegate { RefreshFolderFiles(); });
                case "ScegliCartella":
                    return MakeDesignerPlaylistButton(item, delegate { ChooseFolder(); });
                case "CercaLabel":
                    return MakeFolderSearchDesignerButton(item);
                case "CercaNelTesto":
                    return MakeFolderTextSearchDesignerButton(item);
                case "Desktop":
                    // The shortcut buttons are always created. OpenFolderShortcut checks again at
                    // click time and does nothing if the folder is missing.
                    return MakeDesignerPlaylistButton(item, delegate { OpenFolderShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); });
                case "Documenti":
                    return MakeDesignerPlaylistButton(item, delegate { OpenFolderShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Personal)); });
                case "Download":
                    // The Downloads path is built by hand as the user profile folder plus
                    // "Downloads".
                    return MakeDesignerPlaylistButton(item, delegate { OpenFolderShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")); });
                case "Musica":
                    return MakeDesignerPlaylistButton(item, delegate { OpenFolderShortcut(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)); });
                case "Video":
                    return MakeDesignerPlaylistButton(item, delegate { OpenFolderShortcut(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)); });
                case "Salmi":
                    Button psalms = MakeDesignerPlaylistButton(item, delegate { OpenFolderShortcut(PsalmArchiveFolder); });
                    // The Salmi button is created and wired in every case, but it is shown only
                    // when AppInfo.IncludeLiturgy is true.
                    psalms.Visible = AppInfo.IncludeLiturgy;
                    return psalms;
                default:
                    // Any name not listed above becomes a static label that shows the item's text,
                    // with an ellipsis when the text does not fit.
                    Label label = new Label();
                    label.AutoEllipsis = true;
                    label.BorderStyle = item.Kind == "Panel" || item.Kind == "Title" ? BorderStyle.FixedSingle : BorderStyle.None;
                    return ConfigureDesignerPlaylistControl(label, item, true);
            }
        }

        /// <summary>
        /// Adds the CercaNelTesto button at most once. After that, the field set by
        /// MakeFolderTextSearchDesignerButton makes later calls return at once. It needs the
        /// designer layout and a control named CercaTesto, which exists only after
        /// ConfigureDesignerPlaylistControl has copied that name from an item.
        /// </summary>
        private void AddDesignerFolderTextSearchButtonIfNeeded()
        {
            if (_folderSearchTextButton != null || !_designerPlaylistLayoutActive) return;
            Control[] found = Controls.Find("CercaTesto", false);
            if (found.Length == 0) return;
            Control host = found[0];
            // The button starts on top of the search box, at the box's left edge and 54 pixels
            // wide. This item is not added to _designerPlaylistItems, so the scaling pass never
            // moves it. PositionDesignerFolderTextSearchButton places it next to the box instead.
            LayoutPreviewItem item = new LayoutPreviewItem {
                Name = "CercaNelTesto",
                Kind = "Button",
                Bounds = new Rectangle(host.Left, host.Top, 54, host.Height),
                Text = "Testo",
                FontName = "Segoe UI",
                FontSize = 8f,
                Bold = true,
                Align = "Center",
                ForeColor = Color.Black,
                BackColor = Color.White
            };
            // This goes through the CercaNelTesto case of the switch, which registers
            // _folderSearchTextButton and its tooltip.
            Control control = CreateDesignerPlaylistControl(item);
            if (control != null) Controls.Add(control);
        }

        /// <summary>
        /// Splits the search box's current area between the text-search button on the left and a
        /// narrower search box on the right. Because it reads the box's current bounds, it belongs
        /// after any scaling pass; running it twice would shrink the box again.
        /// </summary>
        private void PositionDesignerFolderTextSearchButton()
        {
            if (_folderSearchTextButton == null || !_designerPlaylistLayoutActive) return;
            Control[] searchFound = Controls.Find("CercaTesto", false);
            if (searchFound.Length == 0) return;
            Control search = searchFound[0];
            // The button width is a quarter of the box width, kept between 46 and 62. For a box
            // 300 wide, 75 is capped to 62 and the box becomes 233 wide starting 67 pixels to the
            // right. For a box 160 wide, 40 is raised to 46 and the box becomes 109 wide.
            int buttonWidth = Math.Max(46, Math.Min(62, search.Width / 4));
            int gap = 5;
            int left = search.Left;
            int top = search.Top;
            int height = search.Height;
            int width = search.Width;
            _folderSearchTextButton.SetBounds(left, top, buttonWidth, height);
            // The box never goes below 70 pixels wide, even if that makes it run past its original
            // right edge.
            search.SetBounds(left + buttonWidth + gap, top, Math.Max(70, width - buttonWidth - gap), height);
            // Brought to the front so the button stays visible if it overlaps the search box.
            _folderSearchTextButton.BringToFront();
        }

        /// <summary>
        /// Creates a new button, wires its handler and applies the item's name, text, bounds, font
        /// and the themed button style.
        /// </summary>
        private Button MakeDesignerPlaylistButton(LayoutPreviewItem item, EventHandler click)
        {
            Button button = new Button();
            button.Click += click;
            return (Button)ConfigureDesignerPlaylistControl(button, item, true);
        }

        /// <summary>
        /// Builds the folder search toggle. It is at least 64 pixels wide and its font is one point
        /// smaller than the item's, but not below 7.5.
        /// </summary>
        private Button MakeFolderSearchDesignerButton(LayoutPreviewItem item)
        {
            Button button = MakeDesignerPlaylistButton(item, delegate { ToggleFolderSearch(); });
            button.Width = Math.Max(button.Width, 64);
            button.Font = new Font(button.Font.FontFamily, Math.Max(7.5f, button.Font.Size - 1f), button.Font.Style);
            // Stored so UpdateFolderSearchButton can change its caption and colors.
            // UpdateFolderSearchButton is called right away so the button starts in the right
            // state.
            _folderSearchButton = button;
            _tips.SetToolTip(button, "Cerca nella cartella e sottocartelle. Se e' attivo, riclicca per annullare.");
            UpdateFolderSearchButton();
            return button;
        }

        private Button MakeFolderTextSearchDesignerButton(LayoutPreviewItem item)
        {
            Button button = MakeDesignerPlaylistButton(item, delegate { ToggleFolderTextSearch(); });
            // Setting this field also stops AddDesignerFolderTextSearchButtonIfNeeded from
            // creating a second button, and lets the positioning and state methods reach it.
            _folderSearchTextButton = button;
            _tips.SetToolTip(button, "Cerca anche dentro il testo karaoke dei MIDI/KAR.");
            UpdateFolderSearchButton();
            return button;
        }

        /// <summary>
        /// Applies one layout item to a control and returns the same control. Position comes from
        /// item.Bounds in canvas pixels, with docking and autosize turned off and a fixed top-left
        /// anchor, so only explicit SetBounds calls move it. Text is copied only when applyText is
        /// true.
        /// </summary>
        private Control ConfigureDesignerPlaylistControl(Control control, LayoutPreviewItem item, bool applyText)
        {
            // Detaching first lets a control that already has a parent be moved to a new parent by
            // the caller without staying in the old one.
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
            // If the Font constructor throws, Segoe UI is tried with the same size and style.
            try { control.Font = new Font(item.FontName, item.FontSize, style); }
            catch { control.Font = new Font("Segoe UI", item.FontSize, style); }

            Label label = control as Label;
            if (label != null)
            {
                label.TextAlign = DesignerPlaylistAlignment(item.Align);
                // Title and Panel labels always get a border. Title labels also get the theme's
                // title-bar style.
                if (item.Kind == "Title" || item.Kind == "Panel") label.BorderStyle = BorderStyle.FixedSingle;
                if (item.Kind == "Title") AppTheme.StyleTitleBar(label);
            }

            Button button = control as Button;
            if (button != null)
            {
                button.TextAlign = DesignerPlaylistAlignment(item.Align);
                AppTheme.StyleButton(button, false);
            }

            ComboBox combo = control as ComboBox;
            if (combo != null)
            {
                // The combo is set to a drop-down list, so the user can pick entries but not type
                // new ones.
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                AppTheme.StyleCombo(combo);
            }

            ListBox listBox = control as ListBox;
            if (listBox != null) AppTheme.StyleListBox(listBox);

            TextBox textBox = control as TextBox;
            // Only the _folderPath text box becomes read-only. It shows _currentFolder, which is
            // changed through the folder buttons and the list.
            if (textBox != null && ReferenceEquals(control, _folderPath)) textBox.ReadOnly = true;

            return control;
        }

        /// <summary>
        /// Scales every designer item from canvas coordinates to the current client size. It does
        /// nothing until the layout is active and the canvas size is positive, which also prevents
        /// a division by zero. X positions and widths use the horizontal ratio, Y positions and
        /// heights the vertical one. Example: a canvas of 800x600 in a client of 1200x600 gives
        /// scaleX 1.5 and scaleY 1.0, so an item at (100,50) sized 200x30 moves to (150,50) sized
        /// 300x30.
        /// </summary>
        private void ApplyDesignerPlaylistScaledBounds()
        {
            if (!_designerPlaylistLayoutActive || _designerPlaylistItems == null || _designerPlaylistCanvasSize.Width <= 0 || _designerPlaylistCanvasSize.Height <= 0) return;

            float scaleX = ClientSize.Width / (float)_designerPlaylistCanvasSize.Width;
            float scaleY = ClientSize.Height / (float)_designerPlaylistCanvasSize.Height;
            // Fonts use the smaller of the two ratios, clamped to 0.42–1.8, so text is never
            // stretched on one axis. In the example above the factor is 1.0.
            float fontScale = Math.Max(0.42f, Math.Min(1.8f, Math.Min(scaleX, scaleY)));
            // Layout is suspended so the many bound and font changes cause one layout pass, in the
            // finally block, even if one item throws.
            SuspendLayout();
            try
            {
                for (int i = 0; i < _designerPlaylistItems.Count; i++)
                {
                    LayoutPreviewItem item = _designerPlaylistItems[i];
                    // Controls are found by the Name that ConfigureDesignerPlaylistControl copied
                    // from the item, so an item without a name or whose control was never created
                    // is skipped.
                    if (string.IsNullOrEmpty(item.Name)) continue;
                    Control[] found = Controls.Find(item.Name, false);
                    if (found.Length == 0) continue;
                    Control control = found[0];
                    control.Dock = DockStyle.None;
                    control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    control.SetBounds(
                        (int)Math.Round(item.Bounds.X * scaleX),
                        (int)Math.Round(item.Bounds.Y * scaleY),
                        Math.Max(12, (int)Math.Round(item.Bounds.Width * scaleX)),
                        Math.Max(10, (int)Math.Round(item.Bounds.Height * scaleY)));
                    if (control.Font != null)
                    {
                        FontStyle style = item.Bold ? FontStyle.Bold : FontStyle.Regular;
                        // Font size is scaled but never drops below 6 points.
                        try { control.Font = new Font(item.FontName, Math.Max(6f, item.FontSize * fontScale), style); }
                        catch { control.Font = new Font("Segoe UI", Math.Max(6f, item.FontSize * fontScale), style); }
                    }
                }
                // The row heights of both lists scale with the font factor, from bases of 26 and
                // 24, and never go below 16. With factor 0.5 the playlist rows become 16 instead
                // of 13.
                _playlist.ItemHeight = Math.Max(16, (int)Math.Round(26f * fontScale));
                _folderFiles.ItemHeight = Math.Max(16, (int)Math.Round(24f * fontScale));
            }
            finally { ResumeLayout(true); }
        }

        /// <summary>
        /// Runs one scaling pass right away and then restarts the layout timer. Stop followed by
        /// Start restarts the interval, so repeated calls, for example during a resize, keep moving
        /// the next tick back.
        /// </summary>
        private void RestartDesignerPlaylistLayoutTimer()
        {
            if (!_designerPlaylistLayoutActive || IsDisposed || Disposing) return;
            // The pass counter is set to zero on every restart.
            _designerPlaylistLayoutPasses = 0;
            ApplyDesignerPlaylistScaledBounds();
            _designerPlaylistLayoutTimer.Stop();
            _designerPlaylistLayoutTimer.Start();
        }

        /// <summary>
        /// Any value other than "Left" or "Right", including null, centers the content.
        /// </summary>
        private static ContentAlignment DesignerPlaylistAlignment(string align)
        {
            if (align == "Left") return ContentAlignment.MiddleLeft;
            if (align == "Right") return ContentAlignment.MiddleRight;
            return ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// Places the lyrics, player, main form and tool windows on the primary screen. It uses the
        /// compact layout on screens up to 1100 wide or 800 high, or when the scale is 60 percent.
        /// Otherwise it uses a teleprompter band across the top, with the player and main form side
        /// by side below it.
        /// </summary>
        private void ApplyDefaultWindowLayout()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // The layout factor is the scale percent clamped to 0.6–1.0, so values above 100 do
            // not enlarge windows.
            double layoutScale = Math.Max(0.6, Math.Min(1.0, _layoutScalePercent / 100.0));
            bool smallScreen = area.Width <= 1100 || area.Height <= 800 || _layoutScalePercent == 60;
            if (smallScreen)
            {
                ApplyCompactWindowLayout(area);
            }
            else
            {
                // Example on a 1920x1040 working area at 100 percent: the band is max(230, 328.6),
                // rounded to 329. The player and editor start at y 329. The column split is at
                // 960. The player is 806 wide and 338 high, and the main form takes x 960 onward,
                // 960 wide and 711 high.
                int teleprompterH = (int)Math.Round(Math.Max(230, area.Height * 0.316) * layoutScale);
                int teleprompterTop = area.Top + teleprompterH;
                int majorColW = Math.Max(360, area.Width / 2);
                int playerW = (int)Math.Round(Math.Max(560, area.Width * 0.420) * layoutScale);
                int playerH = (int)Math.Round(Math.Min(area.Bottom - teleprompterTop, Math.Max(260, area.Height * 0.325)) * layoutScale);

                _lyrics.RestoreCompactBounds(new Rectangle(area.Left, area.Top, area.Width, teleprompterH));
                _lyrics.SetMode(2);
                _playerWindow.StartPosition = FormStartPosition.Manual;
                // The player width is capped at the column split minus 8 pixels, so it does not
                // reach into the main form's column.
                _playerWindow.Bounds = KeepFormBoundsOnScreen(new Rectangle(area.Left, teleprompterTop, Math.Min(playerW, majorColW - 8), playerH));

                StartPosition = FormStartPosition.Manual;
                // The main form size is not multiplied by the layout factor. It always fills the
                // right column from the band down to the bottom of the working area.
                Bounds = KeepFormBoundsOnScreen(new Rectangle(area.Left + majorColW, teleprompterTop, area.Width - majorColW, area.Bottom - teleprompterTop));

                int toolWindowW = (int)Math.Round(Math.Min(760, Math.Max(520, area.Width - 120)) * layoutScale);
                // The chords and tap-sync windows share one centered rectangle. Its width is the
                // screen width minus 120, kept between 520 and 760, then multiplied by the factor.
                int toolWindowLeft = area.Left + (area.Width - toolWindowW) / 2;
                _chords.StartPosition = FormStartPosition.Manual;
                _chords.Bounds = KeepFormBoundsOnScreen(new Rectangle(toolWindowLeft, teleprompterTop, toolWindowW, (int)Math.Round(Math.Min(520, Math.Max(360, area.Bottom - teleprompterTop)) * layoutScale)));
                _tapSync.StartPosition = FormStartPosition.Manual;
                _tapSync.Bounds = KeepFormBoundsOnScreen(new Rectangle(toolWindowLeft, teleprompterTop, toolWindowW, (int)Math.Round(Math.Min(560, Math.Max(420, area.Bottom - teleprompterTop)) * layoutScale)));

                // The piano window sits at the bottom-left. It is a third of the screen height
                // tall, kept between 230 and 300, then scaled. The staff window is placed 260
                // scaled pixels above it.
                int pianoH = (int)Math.Round(Math.Min(300, Math.Max(230, area.Height / 3)) * layoutScale);
                _piano.StartPosition = FormStartPosition.Manual;
                _piano.Bounds = KeepFormBoundsOnScreen(new Rectangle(area.Left, area.Bottom - pianoH, (int)Math.Round(Math.Min(900, area.Width) * layoutScale), pianoH));

                _staff.StartPosition = FormStartPosition.Manual;
                _staff.Bounds = KeepFormBoundsOnScreen(new Rectangle(area.Left + 40, area.Bottom - pianoH - (int)Math.Round(260 * layoutScale), (int)Math.Round(Math.Min(920, area.Width - 80) * layoutScale), (int)Math.Round(260 * layoutScale)));
                // The player gets the percentage itself, not the clamped factor.
                _playerWindow.SetLayoutScale(_layoutScalePercent);
            }
        }
        /// <summary>
        /// Sets smaller minimum sizes for the form and its companion windows, but only on screens
        /// up to 1100 wide or 800 high. On larger screens the existing minimums stay unchanged.
        /// </summary>
        private void ConfigureMinimumSizesForCurrentScreen()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            if (area.Width > 1100 && area.Height > 800) return;

            MinimumSize = new Size(360, 340);
            _playerWindow.MinimumSize = new Size(390, 205);
            _chords.MinimumSize = new Size(400, 280);
            _tapSync.MinimumSize = new Size(500, 320);
            _midiInfo.MinimumSize = new Size(500, 300);
            _piano.MinimumSize = new Size(500, 170);
            _staff.MinimumSize = new Size(500, 230);
            _liveWindow.MinimumSize = new Size(400, 280);
        }

        /// <summary>
        /// Keeps a saved window layout only if it still fits the current screen. Otherwise it
        /// switches to the recommended scale for this screen and marks the layout as not saved.
        /// </summary>
        private void PrepareLayoutForCurrentScreen()
        {
            int recommendedScale = GetRecommendedLayoutScale();
            if (!_hasSavedWindowLayout || !SavedPrimaryWindowsFitCurrentScreen())
            {
                _layoutScalePercent = recommendedScale;
                _playerWindow.SetLayoutScale(_layoutScalePercent);
                _hasSavedWindowLayout = false;
            }
        }

        /// <summary>
        /// The first matching rule wins. A 1366x728 working area gives 80 because its width is at
        /// most 1366. A 1920x1040 area gives 100.
        /// </summary>
        private int GetRecommendedLayoutScale()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            if (area.Width <= 1100 || area.Height <= 800) return 60; // 1024x768
            if (area.Width <= 1366 || area.Height <= 900) return 80;
            return 100;
        }

        /// <summary>
        /// A saved layout fits only if the lyrics strip, the player and the main form all lie fully
        /// inside the working area. The player and main form also must not overlap by more than 12
        /// pixels in both width and height. Finally, the lyrics strip must not overlap either of
        /// them vertically by more than 12 pixels. Rectangle.Intersect returns an empty rectangle
        /// when there is no overlap, which passes these checks.
        /// </summary>
        private bool SavedPrimaryWindowsFitCurrentScreen()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Rectangle compact = _lyrics.CompactBounds;
            Rectangle player = GetNormalBounds(_playerWindow);
            Rectangle editor = GetNormalBounds(this);
            if (!area.Contains(compact) || !area.Contains(player) || !area.Contains(editor)) return false;
            Rectangle playerEditor = Rectangle.Intersect(player, editor);
            if (playerEditor.Width > 12 && playerEditor.Height > 12) return false;
            if (Rectangle.Intersect(compact, player).Height > 12 || Rectangle.Intersect(compact, editor).Height > 12) return false;
            return true;
        }

        /// <summary>
        /// Layout for small screens. It does not use the layout factor: sizes come straight from
        /// the working area, with fixed limits. Example for 1024x728: the strip is 23% of 728,
        /// rounded to 167. The windows below start at y 171 with 557 pixels of height. The player
        /// is 645 wide and 280 high, and the main form is 375 wide.
        /// </summary>
        private void ApplyCompactWindowLayout(Rectangle area)
        {
            ConfigureMinimumSizesForCurrentScreen();
            int gap = 4;
            int topH = Math.Max(150, Math.Min(190, (int)Math.Round(area.Height * 0.23)));
            int top = area.Top + topH + gap;
            int bottomH = Math.Max(300, area.Bottom - top);
            int playerW = Math.Max(560, Math.Min(650, (int)Math.Round(area.Width * 0.63)));
            // The player is narrowed if needed so the main form keeps at least 360 pixels beside
            // it after the 4-pixel gap.
            playerW = Math.Min(playerW, area.Width - 360 - gap);
            int editorW = area.Width - playerW - gap;

            _lyrics.RestoreCompactBounds(new Rectangle(area.Left, area.Top, area.Width, topH));
            _lyrics.SetMode(2);
            _playerWindow.StartPosition = FormStartPosition.Manual;
            // The player and main form bounds are assigned directly here, without
            // KeepFormBoundsOnScreen.
            _playerWindow.Bounds = new Rectangle(area.Left, top, playerW, Math.Min(280, bottomH));
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(area.Left + playerW + gap, top, editorW, bottomH);

            // The tool windows are centered. Their width is the screen width minus 40, kept
            // between 500 and 720; on a 1024 screen that is 720 wide at x 152.
            int width = Math.Max(500, Math.Min(720, area.Width - 40));
            int left = area.Left + (area.Width - width) / 2;
            _chords.Bounds = KeepFormBoundsOnScreen(new Rectangle(left, top, width, Math.Min(440, bottomH)));
            _tapSync.Bounds = KeepFormBoundsOnScreen(new Rectangle(left, top, width, Math.Min(460, bottomH)));
            _midiInfo.Bounds = KeepFormBoundsOnScreen(new Rectangle(left, top, width, Math.Min(440, bottomH)));
            // The live window covers the player's column from the top of the lower area to the
            // bottom.
            _liveWindow.Bounds = KeepFormBoundsOnScreen(new Rectangle(area.Left, top, playerW, bottomH));
            _playerWindow.SetLayoutScale(_layoutScalePercent);
        }

        /// <summary>
        /// Adds a themed 28-pixel-high button to a flow panel. Position follows the panel's flow
        /// order, so buttons appear in the order they are added.
        /// </summary>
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

        /// <summary>
        /// Same as AddButton, but with a fixed font and a wider right margin to space the playlist
        /// manager buttons.
        /// </summary>
        private void AddPlaylistManagerButton(FlowLayoutPanel panel, string text, int width, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = width;
            b.Height = 28;
            b.Margin = new Padding(2, 2, 5, 2);
            b.Font = new Font("Segoe UI", 9.3f, FontStyle.Regular);
            b.Click += click;
            AppTheme.StyleButton(b, false);
            panel.Controls.Add(b);
        }

        /// <summary>
        /// Pads a flow panel from the top so its buttons sit vertically centered. Example: a panel
        /// 300 high holding three 28-pixel buttons with 4 pixels of vertical margin each holds 96
        /// pixels of content, so the top padding is 102. When the content is taller than the panel
        /// allows, the padding stays at 34.
        /// </summary>
        private static void CenterTransferButtons(FlowLayoutPanel panel)
        {
            int contentHeight = 0;
            foreach (Control c in panel.Controls) contentHeight += c.Height + c.Margin.Vertical;
            int topPadding = Math.Max(34, (panel.Height - contentHeight) / 2);
            panel.Padding = new Padding(4, topPadding, 4, 4);
        }

        /// <summary>
        /// Adds a 24-pixel-high button with a tooltip and returns it so the caller can keep a
        /// reference.
        /// </summary>
        private Button AddCompactToolButton(FlowLayoutPanel panel, string text, int width, string tip, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = width;
            b.Height = 24;
            b.Margin = new Padding(1, 0, 3, 0);
            b.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            b.Click += click;
            AppTheme.StyleButton(b, false);
            _tips.SetToolTip(b, tip);
            panel.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// No button is added when the path is blank or the folder does not exist when the panel is
        /// built. The click handler captures the path string.
        /// </summary>
        private void AddFolderShortcutButton(FlowLayoutPanel panel, string text, string tip, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
            Button b = new Button();
            b.Text = text;
            b.Width = 42;
            b.Height = 24;
            b.Margin = new Padding(1, 2, 3, 2);
            b.Font = new Font("Segoe UI", 8.8f, FontStyle.Regular);
            b.Click += delegate { OpenFolderShortcut(path); };
            AppTheme.StyleButton(b, false);
            _tips.SetToolTip(b, tip);
            panel.Controls.Add(b);
        }

        /// <summary>
        /// Shows the given folder in the file list and saves the state. Missing folders are
        /// ignored, so _currentFolder only changes to a folder that exists at that moment.
        /// </summary>
        private void OpenFolderShortcut(string path)
        {
            if (!Directory.Exists(path)) return;
            _currentFolder = path;
            RefreshFolderFiles();
            SaveState();
        }

        /// <summary>
        /// Computed on every access from the application's startup folder.
        /// </summary>
        private string PsalmArchiveFolder
        {
            get { return Path.Combine(Application.StartupPath, "Salmi Responsoriali"); }
        }

        /// <summary>
        /// Creates the psalm folder tree under the startup folder, with six subfolders.
        /// CreateDirectory does nothing for folders that already exist. The two text files are
        /// written only when absent, so edits made to them are kept. Any exception during these
        /// steps is caught and ignored.
        /// </summary>
        private void EnsurePsalmArchive()
        {
            try
            {
                string root = PsalmArchiveFolder;
                Directory.CreateDirectory(root);
                string[] folders = new string[] { "Anno A", "Anno B", "Anno C", "Feriale pari", "Feriale dispari", "Solennita" };
                foreach (string folder in folders)
                {
                    Directory.CreateDirectory(Path.Combine(root, folder));
                }

                string readme = Path.Combine(root, "LEGGIMI.txt");
                if (!File.Exists(readme))
                {
                    File.WriteAllText(readme,
                        "Archivio salmi responsoriali per MelraFen 2026\r\n\r\n" +
                        "Inserisci qui i testi in formato .txt o .dommipray che hai diritto di usare.\r\n" +
                        "I file .txt vengono visualizzati tra i testi proiettabili e possono essere aggiunti alla playlist.\r\n\r\n" +
                        "Struttura suggerita:\r\n" +
                        "- Anno A / Anno B / Anno C per domeniche e feste.\r\n" +
                        "- Feriale pari / Feriale dispari per i giorni feriali.\r\n" +
                        "- Solennita per celebrazioni particolari.\r\n",
                        Encoding.UTF8);
                }

                string template = Path.Combine(root, "MODELLO_Salmo_responsoriale.txt");
                if (!File.Exists(template))
                {
                    File.WriteAllText(template,
                        "Salmo responsoriale\r\n\r\n" +
                        "Rit. Scrivi qui il ritornello.\r\n\r\n" +
                        "Prima strofa del salmo.\r\n" +
                        "Seconda riga della strofa.\r\n\r\n" +
                        "Rit. Scrivi qui il ritornello.\r\n\r\n" +
                        "Seconda strofa del salmo.\r\n",
                        Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        private void ChooseFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // The dialog opens at the current folder, or at the Desktop if that folder no
                // longer exists. Cancelling leaves _currentFolder unchanged and does not save.
                dialog.SelectedPath = Directory.Exists(_currentFolder) ? _currentFolder : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _currentFolder = dialog.SelectedPath;
                RefreshFolderFiles();
                SaveState();
            }
        }

        /// <summary>
        /// Rebuilds _folderFiles from _currentFolder. A missing folder leaves the list empty. A
        /// non-empty search text replaces the listing with the recursive search results. Otherwise
        /// the list shows, in order: a parent entry, or the ready drives when at a root; the
        /// subfolders; then the supported files. Each path ends by refreshing the search button
        /// state.
        /// </summary>
        private void RefreshFolderFiles()
        {
            _folderPath.Text = _currentFolder;
            _folderFiles.Items.Clear();
            if (!Directory.Exists(_currentFolder))
            {
                UpdateFolderSearchButton();
                return;
            }

            string filter = (_folderSearch.Text ?? "").Trim();
            if (filter.Length > 0)
            {
                AddRecursiveFolderSearchResults(_currentFolder, filter);
                UpdateFolderSearchButton();
                return;
            }

            // Directory.GetParent returns null for a root such as C:\, so at a root the ready
            // drives are listed instead of a parent entry, letting the user move to another drive.
            var parent = Directory.GetParent(_currentFolder);
            if (parent != null && filter.Length == 0)
            {
                _folderFiles.Items.Add(new FolderItem("Cartella superiore", parent.FullName));
            }
            else if (filter.Length == 0)
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (!drive.IsReady) continue;
                    _folderFiles.Items.Add(new FolderItem("Disco " + drive.Name, drive.RootDirectory.FullName));
                }
            }

            string[] dirs = Directory.GetDirectories(_currentFolder);
            // Folders and files are each sorted by full path with Array.Sort's default string
            // comparison. Since they share one parent, this orders them by name.
            Array.Sort(dirs);
            foreach (var dir in dirs)
            {
                string name = Path.GetFileName(dir);
                if (MatchesFilter(name, filter)) _folderFiles.Items.Add(new FolderItem(name, dir));
            }

            string[] files = Directory.GetFiles(_currentFolder, "*.*");
            Array.Sort(files);
            foreach (var file in files)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                // Files are shown by their name without extension, and only when IsSupportedFile
                // accepts the full path.
                if (IsSupportedFile(file) && MatchesFilter(name, filter)) _folderFiles.Items.Add(new PlaylistItem(file, name));
            }

            UpdateFolderSearchButton();
        }

        /// <summary>
        /// When the search box is empty, the button only focuses and selects the box. When it has
        /// text, the button clears it and reloads, which brings back the normal folder listing.
        /// </summary>
        private void ToggleFolderSearch()
        {
            if (string.IsNullOrWhiteSpace(_folderSearch.Text))
            {
                _folderSearch.Focus();
                _folderSearch.SelectAll();
                return;
            }
            _folderSearch.Clear();
            RefreshFolderFiles();
            _folderFiles.Focus();
        }

        /// <summary>
        /// Flips the search between names only and text inside files, then reloads so the current
        /// search text is run again in the new mode.
        /// </summary>
        private void ToggleFolderTextSearch()
        {
            _folderSearchInsideText = !_folderSearchInsideText;
            UpdateFolderSearchButton();
            RefreshFolderFiles();
            _folderSearch.Focus();
        }

        /// <summary>
        /// Updates both search buttons. The main button shows "Cerca" while the search box is
        /// empty; otherwise it shows "Testo ON" or "Cerca ON" depending on the text-search flag, in
        /// bold on a yellow background. Without the main button the method returns early, so the
        /// text-search button is not updated either.
        /// </summary>
        private void UpdateFolderSearchButton()
        {
            if (_folderSearchButton == null) return;
            bool active = !string.IsNullOrWhiteSpace(_folderSearch.Text);
            _folderSearchButton.Text = active ? (_folderSearchInsideText ? "Testo ON" : "Cerca ON") : "Cerca";
            _folderSearchButton.BackColor = active ? Color.FromArgb(255, 236, 135) : AppTheme.ButtonBackground;
            _folderSearchButton.ForeColor = active ? Color.FromArgb(120, 50, 0) : AppTheme.TextPrimary;
            // Tag is given the same color as the new background.
            _folderSearchButton.Tag = _folderSearchButton.BackColor;
            // new Font(existing, style) keeps the family and size and changes only bold. The
            // text-search button below is handled the same way.
            _folderSearchButton.Font = new Font(_folderSearchButton.Font, active ? FontStyle.Bold : FontStyle.Regular);
            if (_folderSearchTextButton != null)
            {
                // The text-search button looks like a toggle: white with blue bold text when on,
                // light grey with regular text when off.
                _folderSearchTextButton.BackColor = _folderSearchInsideText ? Color.White : Color.FromArgb(238, 238, 238);
                _folderSearchTextButton.ForeColor = _folderSearchInsideText ? Color.FromArgb(20, 80, 150) : AppTheme.TextPrimary;
                _folderSearchTextButton.Tag = _folderSearchTextButton.BackColor;
                _folderSearchTextButton.Font = new Font(_folderSearchTextButton.Font, _folderSearchInsideText ? FontStyle.Bold : FontStyle.Regular);
            }
        }
    }
}
