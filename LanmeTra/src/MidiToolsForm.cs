/*
 * Builds a small tool window with a MIDI output selector and a set of buttons, and forwards each
 * user action to subscribers as an event instead of doing the work itself. The constructor first
 * builds a default grid layout. If a layout file of kind "Midi" with at least one item is found,
 * that layout replaces the grid: the existing combo box is reused, and every other item becomes a
 * new button or label. When a layout file is active, resizing the window rescales every named
 * control and its font from the stored canvas size. SetMidiDevices fills the selector without
 * raising MidiDeviceChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed class MidiToolsForm : Form
    {
        /// <summary>
        /// Raised with the Id of the chosen MidiOutDevice, only when the user changes the selection
        /// and never while SetMidiDevices is filling the list.
        /// </summary>
        public event Action<int> MidiDeviceChanged;
        /// <summary>
        /// Each button event below is raised through Raise with this form as sender and
        /// EventArgs.Empty, in both the default and the file-driven layout.
        /// </summary>
        public event EventHandler EditorTracksClicked;
        public event EventHandler ServicesClicked;
        public event EventHandler BpmClicked;
        public event EventHandler TransposeFileClicked;
        public event EventHandler TransposeDownClicked;
        public event EventHandler TransposeResetClicked;
        public event EventHandler TransposeUpClicked;
        public event EventHandler SaveClicked;
        public event EventHandler TrimSilenceClicked;
        public event EventHandler Format1Clicked;
        public event EventHandler RemoveProgramChangeClicked;

        private readonly ComboBox _midiOut = new ComboBox();
        private readonly ToolTip _tips = new ToolTip();
        /// <summary>
        /// The items and canvas size loaded from the layout file are kept because
        /// ApplyDesignerScaledBounds recomputes every control's bounds from these original values
        /// on each resize, not from the current bounds.
        /// </summary>
        private List<LayoutPreviewItem> _designerLayoutItems;
        private Size _designerCanvasSize;
        /// <summary>
        /// Set only after a layout file loads with kind "Midi" and at least one item; while false,
        /// resize scaling does nothing.
        /// </summary>
        private bool _designerLayoutActive;
        /// <summary>
        /// Stays true while SetMidiDevices changes the combo, so MidiOutSelectedIndexChanged
        /// ignores selection changes made in code.
        /// </summary>
        private bool _loadingMidiDevices;

        public MidiToolsForm()
        {
            Text = "MIDI - MelraFen 2026 Free";
            StartPosition = FormStartPosition.Manual;
            Icon = AppBranding.LoadIcon();
            Size = new Size(470, 236);
            MinimumSize = new Size(430, 216);
            SizeGripStyle = SizeGripStyle.Show;
            BackColor = AppTheme.AppBackground;

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(10);
            // Fixed heights for the selector and the two button rows, with the last row taking the
            // remaining height for the note.
            root.RowCount = 4;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            _midiOut.Dock = DockStyle.Fill;
            _midiOut.Name = "MidiOutCombo";
            _midiOut.DropDownStyle = ComboBoxStyle.DropDownList;
            // The handler is attached before any items exist, so any later selection made in code
            // must be guarded by _loadingMidiDevices.
            _midiOut.SelectedIndexChanged += MidiOutSelectedIndexChanged;
            root.Controls.Add(_midiOut, 0, 0);
            _tips.SetToolTip(_midiOut, "Periferica MIDI OUT");

            FlowLayoutPanel firstRow = MakeRow();
            root.Controls.Add(firstRow, 0, 1);
            // The button names here are the same keys that CreateDesignerControl matches, so a
            // layout item with one of these names gets the same event.
            AddButton(firstRow, "EditorTracks", "Editor Tracce", 104, delegate(object sender, EventArgs e) { Raise(EditorTracksClicked); }, "Apre la gestione completa delle tracce MIDI");
            AddButton(firstRow, "Servizi", "Servizi", 72, delegate(object sender, EventArgs e) { Raise(ServicesClicked); }, "Apre i servizi TapSync: firma, impostazioni e nome brano");
            AddButton(firstRow, "Bpm", "BPM", 56, delegate(object sender, EventArgs e) { Raise(BpmClicked); }, "Crea una copia MIDI con BPM modificato");
            AddButton(firstRow, "Trasponi", "Trasponi", 74, delegate(object sender, EventArgs e) { Raise(TransposeFileClicked); }, "Crea una copia MIDI trasposta");
            AddButton(firstRow, "KeyMinus", "Key-", 54, delegate(object sender, EventArgs e) { Raise(TransposeDownClicked); }, "Abbassa la tonalita in esecuzione");
            AddButton(firstRow, "KeyZero", "0", 34, delegate(object sender, EventArgs e) { Raise(TransposeResetClicked); }, "Tonalita originale");
            AddButton(firstRow, "KeyPlus", "Key+", 54, delegate(object sender, EventArgs e) { Raise(TransposeUpClicked); }, "Alza la tonalita in esecuzione");

            FlowLayoutPanel secondRow = MakeRow();
            root.Controls.Add(secondRow, 0, 2);
            AddButton(secondRow, "Salva", "Salva", 64, delegate(object sender, EventArgs e) { Raise(SaveClicked); }, "Salva una copia con le impostazioni MIDI correnti");
            AddButton(secondRow, "PulisciSilenzi", "Pulisci silenzi", 112, delegate(object sender, EventArgs e) { Raise(TrimSilenceClicked); }, "Elimina code mute iniziali e finali in una copia MIDI");
            AddButton(secondRow, "Format1", "Format 0 > 1", 104, delegate(object sender, EventArgs e) { Raise(Format1Clicked); }, "Converte un MIDI Format 0 in Format 1 con tracce separate");
            AddButton(secondRow, "NoProgram", "No Program", 98, delegate(object sender, EventArgs e) { Raise(RemoveProgramChangeClicked); }, "Crea una copia senza Bank Select e Program Change");

            Label note = new Label();
            note.Dock = DockStyle.Fill;
            note.Text = "Le operazioni su file creano sempre una copia: il MIDI originale non viene modificato.";
            note.Name = "Nota";
            note.TextAlign = ContentAlignment.MiddleLeft;
            note.ForeColor = AppTheme.TextSecondary;
            note.Font = new Font("Segoe UI", 9F, FontStyle.Italic);
            root.Controls.Add(note, 0, 3);
            // This runs after the default grid is built, so _midiOut already has its handler and
            // can be moved into the layout from the file.
            ApplyDesignerLayoutIfPresent();
            // ApplyDesignerScaledBounds returns at once unless a layout file is active, so the
            // default grid relies on docking alone.
            Resize += delegate(object sender, EventArgs e) { ApplyDesignerScaledBounds(); };
            AppTheme.ApplyToForm(this);
        }

        /// <summary>
        /// Selects the device whose Id equals selectedId, or else the first one. For example, Ids
        /// 3, 5, 7 with selectedId 5 select index 1, and selectedId 9 selects index 0. If two
        /// devices share the Id, the later one wins. A null or empty list leaves nothing selected.
        /// No MidiDeviceChanged is raised, even when the code falls back to the first device.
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

        private FlowLayoutPanel MakeRow()
        {
            // Contents do not wrap, so each row keeps its buttons on one line at their fixed
            // widths.
            return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 4, 0, 4), BackColor = AppTheme.AppBackground };
        }

        private Button AddButton(FlowLayoutPanel panel, string name, string text, int width, EventHandler click, string tip)
        {
            Button b = new Button();
            b.Name = name;
            b.Text = text;
            b.Width = width;
            // A height of 28 plus the 1-pixel top and bottom margins fits inside a 42-pixel row
            // after the panel's 4-pixel top and bottom padding.
            b.Height = 28;
            b.Margin = new Padding(0, 1, 6, 1);
            b.Click += click;
            AppTheme.StyleButton(b, false);
            _tips.SetToolTip(b, tip);
            panel.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Looks for the layout file and keeps the default grid if the file is missing, is not of
        /// kind "Midi", or has no items. If any step throws, the flag is reset so resize scaling
        /// stays off.
        /// </summary>
        private void ApplyDesignerLayoutIfPresent()
        {
            string path = FindDesignerLayoutPath("layout-midi.dklayout");
            if (!File.Exists(path)) return;
            try
            {
                string kind;
                Size canvasSize;
                List<LayoutPreviewItem> items;
                LayoutPreviewFile.Load(path, out kind, out canvasSize, out items);
                if (!string.Equals(kind, "Midi", StringComparison.OrdinalIgnoreCase) || items.Count == 0) return;
                _designerLayoutActive = true;
                _designerCanvasSize = canvasSize;
                _designerLayoutItems = items;
                // Removes the default grid. The combo box is taken out of that grid separately in
                // ConfigureDesignerControl.
                Controls.Clear();
                // The client area starts at the canvas size, so the first scaling pass uses a
                // scale of 1.
                ClientSize = canvasSize;
                BackColor = AppTheme.AppBackground;
                for (int i = 0; i < items.Count; i++)
                {
                    Control c = CreateDesignerControl(items[i]);
                    if (c != null) Controls.Add(c);
                }
                // SendToBack moves a control to the end of the collection, so a copy is walked.
                Control[] controls = new Control[Controls.Count];
                Controls.CopyTo(controls, 0);
                for (int i = 0; i < controls.Length; i++)
                {
                    Control c = controls[i];
                    // The label named "RiquadroMidi" is moved behind the other controls, so it
                    // sits as a frame under them.
                    if (c is Label && c.Name == "RiquadroMidi") c.SendToBack();
                }
                ApplyDesignerScaledBounds();
                AppTheme.ApplyToForm(this);
            }
            catch
            {
                _designerLayoutActive = false;
            }
        }

        /// <summary>
        /// Search order: the user's Personal folder, then Layouts under the startup folder, then
        /// Layouts under its parent. If none exists, a path in the startup folder is returned
        /// anyway, and the caller's File.Exists check decides.
        /// </summary>
        private static string FindDesignerLayoutPath(string fileName)
        {
            string documentsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
            if (File.Exists(documentsPath)) return documentsPath;
            string startupPath = Path.Combine(Application.StartupPath, "Layouts", fileName);
            if (File.Exists(startupPath)) return startupPath;
            DirectoryInfo parent = Directory.GetParent(Application.StartupPath);
            if (parent != null)
            {
                string parentLayoutPath = Path.Combine(parent.FullName, "Layouts", fileName);
                if (File.Exists(parentLayoutPath)) return parentLayoutPath;
            }
            return Path.Combine(Application.StartupPath, fileName);
        }

        /// <summary>
        /// Known names get the matching event. "MidiOutCombo" reuses the existing combo, so its
        /// items and selection handler are kept. Any other name, including a null one, becomes a
        /// label, with a single border when the item's Kind is "Panel".
        /// </summary>
        private Control CreateDesignerControl(LayoutPreviewItem item)
        {
            string name = item.Name ?? "";
            if (name == "MidiOutCombo") return ConfigureDesignerControl(_midiOut, item, false);
            if (name == "EditorTracks") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(EditorTracksClicked); });
            if (name == "Servizi") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(ServicesClicked); });
            if (name == "Bpm") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(BpmClicked); });
            if (name == "Trasponi") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(TransposeFileClicked); });
            if (name == "KeyMinus") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(TransposeDownClicked); });
            if (name == "KeyZero") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(TransposeResetClicked); });
            if (name == "KeyPlus") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(TransposeUpClicked); });
            if (name == "Salva") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(SaveClicked); });
            if (name == "PulisciSilenzi") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(TrimSilenceClicked); });
            if (name == "Format1") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(Format1Clicked); });
            if (name == "NoProgram") return MakeDesignerButton(item, delegate(object sender, EventArgs e) { Raise(RemoveProgramChangeClicked); });
            Label label = new Label { BorderStyle = item.Kind == "Panel" ? BorderStyle.FixedSingle : BorderStyle.None };
            return ConfigureDesignerControl(label, item, true);
        }

        private Button MakeDesignerButton(LayoutPreviewItem item, EventHandler click)
        {
            Button b = new Button();
            b.Click += click;
            // The button always gets the text from the layout item. Only the reused combo skips
            // the text.
            return (Button)ConfigureDesignerControl(b, item, true);
        }

        private Control ConfigureDesignerControl(Control control, LayoutPreviewItem item, bool applyText)
        {
            // Detaches the control from its current parent, such as the old grid holding _midiOut,
            // before the caller adds it to the form.
            if (control.Parent != null) control.Parent.Controls.Remove(control);
            control.Name = item.Name;
            // Docking is cleared and the control is anchored to the top-left, so the bounds set
            // here and in ApplyDesignerScaledBounds fully decide its position and size.
            control.Dock = DockStyle.None;
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            control.AutoSize = false;
            if (applyText) control.Text = item.Text;
            control.SetBounds(item.Bounds.X, item.Bounds.Y, item.Bounds.Width, item.Bounds.Height);
            control.BackColor = item.BackColor;
            control.ForeColor = item.ForeColor;
            FontStyle style = item.Bold ? FontStyle.Bold : FontStyle.Regular;
            // If the named font cannot be created, Segoe UI is used with the same size and style.
            try { control.Font = new Font(item.FontName, item.FontSize, style); }
            catch { control.Font = new Font("Segoe UI", item.FontSize, style); }
            Button button = control as Button;
            if (button != null) { button.TextAlign = DesignerAlignment(item.Align); AppTheme.StyleButton(button, false); }
            Label label = control as Label;
            if (label != null) label.TextAlign = DesignerAlignment(item.Align);
            ComboBox combo = control as ComboBox;
            if (combo != null) { combo.DropDownStyle = ComboBoxStyle.DropDownList; AppTheme.StyleCombo(combo); }
            return control;
        }

        private void ApplyDesignerScaledBounds()
        {
            // Scales from the original canvas coordinates, not from the current bounds, so
            // repeated resizes do not build up rounding errors.
            if (!_designerLayoutActive || _designerLayoutItems == null || _designerCanvasSize.Width <= 0 || _designerCanvasSize.Height <= 0) return;
            float scaleX = (float)ClientSize.Width / _designerCanvasSize.Width;
            float scaleY = (float)ClientSize.Height / _designerCanvasSize.Height;
            // The font factor is the smaller of the two axis scales, clamped to the range 0.42 to
            // 1.8. For example, a 400x200 canvas in an 800x300 client area gives scaleX 2, scaleY
            // 1.5 and factor 1.5, so a 9-point font becomes 13.5 points.
            float factor = Math.Max(0.42F, Math.Min(1.8F, Math.Min(scaleX, scaleY)));
            for (int i = 0; i < _designerLayoutItems.Count; i++)
            {
                LayoutPreviewItem item = _designerLayoutItems[i];
                // Only the first control with this name is resized. Items without a name or a
                // matching control are skipped.
                if (string.IsNullOrEmpty(item.Name)) continue;
                Control[] found = Controls.Find(item.Name, false);
                if (found.Length == 0) continue;
                Control c = found[0];
                // Each axis is scaled on its own and rounded. With scaleX 2, an item at X 10 with
                // width 50 moves to X 20 with width 100. Sizes never drop below 12 wide and 10
                // high, and fonts never drop below 6 points.
                c.SetBounds((int)Math.Round(item.Bounds.X * scaleX), (int)Math.Round(item.Bounds.Y * scaleY), Math.Max(12, (int)Math.Round(item.Bounds.Width * scaleX)), Math.Max(10, (int)Math.Round(item.Bounds.Height * scaleY)));
                FontStyle style = item.Bold ? FontStyle.Bold : FontStyle.Regular;
                try { c.Font = new Font(item.FontName, Math.Max(6F, item.FontSize * factor), style); }
                catch { c.Font = new Font("Segoe UI", Math.Max(6F, item.FontSize * factor), style); }
            }
        }

        /// <summary>
        /// Only "Left" and "Right" are matched, and only exactly. Any other value, including null,
        /// centers the content vertically and horizontally.
        /// </summary>
        private static ContentAlignment DesignerAlignment(string align)
        {
            if (align == "Left") return ContentAlignment.MiddleLeft;
            if (align == "Right") return ContentAlignment.MiddleRight;
            return ContentAlignment.MiddleCenter;
        }

        private void MidiOutSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loadingMidiDevices) return;
            // Nothing is raised if the selected item is not a MidiOutDevice or if no one has
            // subscribed.
            MidiOutDevice device = _midiOut.SelectedItem as MidiOutDevice;
            if (device != null && MidiDeviceChanged != null) MidiDeviceChanged(device.Id);
        }

        /// <summary>
        /// Callers pass the event field's current value, so the null check and the call use the
        /// same delegate even if a subscriber detaches in between.
        /// </summary>
        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
