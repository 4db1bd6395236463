using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// "Editor Layout": edits a .dklayout file. The item list and a canvas show the items where
    /// they stand; the PropertyGrid edits the selected one; Save writes the format that
    /// LayoutPreviewFile.Load reads. A missing file starts a new layout of the template its name
    /// implies (Player, Playlist, Live, Midi), holding every item that screen recognises; an entry
    /// "Name=Caption" starts the item with the caption the built-in window shows.
    /// </summary>
    internal sealed class LayoutEditorForm : Form
    {
        /// <summary>
        /// Each entry is "Name" or "Name=Caption". The part before '=' names the item and chooses
        /// its kind through Kind; a plain name becomes its own caption.
        /// </summary>
        private static readonly Dictionary<string, string[]> TemplateItems = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Player", new[] { "LogoMelraFen=" + AppInfo.ProductName, "TitoloBrano=Nessun MIDI caricato", "TempoTrascorso=00:00", "LineaTempo", "TempoRimanente=-00:00", "Play", "Pausa", "Stop", "Riavvia", "Back10", "Forward10", "Fade", "AutoVol", "Aiuto=?", "Rosso=R", "Giallo=G", "Verde=V", "Magenta=M", "Tracce=Output", "PlaylistToggle=PL", "KaraokeToggle=KAR", "Live", "DueRighe=2", "QuattroRighe=4", "Graf", "CantoSharp=Canto#", "Accordi", "AccSharp=Acc#", "TitSharp=Tit#", "IntroSharp=Intro#", "LitSharp=Lit#", "Salmi", "TapSync", "Piano", "SF2", "LayoutEditor=Ed", "Comandi", "KeyMinus=Key-", "KeyZero=0", "KeyPlus=Key+", "KeyBox=Tono 0", "Tonalita=Tonalità: C", "Bpm=BPM --", "MidiOutLabel=Midi", "MidiOutCombo", "FontCombo", "VistaCombo" } },
            { "Playlist", new[] { "TitoloFinestra=Nessun MIDI caricato", "PlaylistCombo", "NuovaPlaylist=Nuova", "RinominaPlaylist=Rinomina", "EliminaPlaylist=Elimina", "ImportaVanBasco=Importa VB", "ListaBrani", "SuPlaylist=Su", "GiuPlaylist=Giu", "RimuoviPlaylist=Rimuovi", "TestoPlaylist=Testo", "PreferitiPlaylist=Preferiti", "CopiaPreferiti", "AggiungiUno=<", "AggiungiTutti=< Tutti", "TogliUno=>", "SvuotaPlaylist=Svuota >", "CercaLabel=Cerca", "CercaTesto", "CercaNelTesto=Testo", "Percorso", "AggiornaCartella=Agg.", "ScegliCartella=Dir", "Desktop=Desk", "Documenti=Doc", "Download=Down", "Musica=Mus", "Video=Vid", "Salmi=Sal", "ElencoFile" } },
            { "Live", new[] { "TitoloLive=MelraFen 2026", "TempoTrascorsoLive=00:00", "LineaTempoLive", "TempoRimanenteLive=-00:00", "PlayLive", "PausaLive", "StopLive", "RiavviaLive", "Back10Live", "Forward10Live", "FadeLive=Fade", "AccSharpLive=Acc#", "FinestreLive=Finestre", "KeyMinusLive=Key-", "KeyZeroLive=0", "KeyPlusLive=Key+", "KeyTextLive=Tono 0", "MidiOutLive", "FontLive", "ListaLive" } },
            { "Midi", new[] { "MidiOutCombo", "EditorTracks=Editor Tracce", "Servizi", "Bpm=BPM", "Trasponi", "KeyMinus=Key-", "KeyZero=0", "KeyPlus=Key+", "Salva", "PulisciSilenzi=Pulisci silenzi", "Format1=Format 0 > 1", "NoProgram=No Program" } }
        };

        private readonly string _path;
        private readonly List<LayoutEditorItem> _items = new List<LayoutEditorItem>();
        private readonly ListBox _list = new ListBox();
        private readonly PropertyGrid _grid = new PropertyGrid();
        private readonly Panel _canvas = new Panel();
        private readonly Label _info = new Label();
        private string _template;
        private Size _canvasSize;

        /// <summary>
        /// With no path given, the file is layout-player.dklayout in the Personal folder, so a new
        /// layout gets the Player template.
        /// </summary>
        public LayoutEditorForm()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "layout-player.dklayout"))
        {
        }

        public LayoutEditorForm(string layoutPath)
        {
            _path = layoutPath;
            Text = "Editor Layout - " + Path.GetFileName(layoutPath);
            Icon = AppBranding.LoadIcon();
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1100, 640);
            MinimumSize = new Size(760, 420);

            FlowLayoutPanel tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 5, 6, 2), WrapContents = false };
            AddButton(tools, "Aggiungi", delegate { AddItem(); });
            AddButton(tools, "Rimuovi", delegate { RemoveItem(); });
            AddButton(tools, "Salva", delegate { SaveWithMessage(); });
            AddButton(tools, "Anteprima", delegate { ShowPreview(); });
            AddButton(tools, "Chiudi", delegate { Close(); });
            _info.AutoSize = false;
            _info.Width = 420;
            _info.Height = 28;
            _info.TextAlign = ContentAlignment.MiddleLeft;
            tools.Controls.Add(_info);

            _list.Dock = DockStyle.Left;
            _list.Width = 190;
            // The list index doubles as the _items index, because RefreshItems lists the items in
            // the same order.
            _list.SelectedIndexChanged += delegate { _grid.SelectedObject = _list.SelectedItem == null ? null : _items[_list.SelectedIndex]; };
            _grid.Dock = DockStyle.Right;
            _grid.Width = 300;
            // Every grid edit rebuilds both the list and the canvas, so the canvas always matches
            // the item values.
            _grid.PropertyValueChanged += delegate { RefreshItems(); };
            Panel canvasHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(210, 214, 222) };
            _canvas.Location = new Point(12, 12);
            _canvas.BackColor = Color.FromArgb(232, 236, 242);
            _canvas.BorderStyle = BorderStyle.FixedSingle;
            canvasHost.Controls.Add(_canvas);

            Controls.Add(canvasHost);
            Controls.Add(_grid);
            Controls.Add(_list);
            Controls.Add(tools);

            LoadLayout();
            AppTheme.ApplyToForm(this);
        }

        private static void AddButton(FlowLayoutPanel panel, string text, EventHandler click)
        {
            Button button = new Button { Text = text, Width = 96, Height = 28 };
            button.Click += click;
            AppTheme.StyleButton(button, false);
            panel.Controls.Add(button);
        }

        internal IList<LayoutEditorItem> Items { get { return _items; } }
        internal string Template { get { return _template; } }

        private void LoadLayout()
        {
            if (File.Exists(_path))
            {
                string template;
                List<LayoutPreviewItem> loaded;
                // Load sets _canvasSize directly; only the template and item list are copied
                // afterwards.
                LayoutPreviewFile.Load(_path, out template, out _canvasSize, out loaded);
                _template = template;
                _items.AddRange(loaded.Select(ToEditorItem));
            }
            else
            {
                string name = Path.GetFileNameWithoutExtension(_path).ToLowerInvariant();
                // The template comes from a substring of the file name, and any name that matches
                // none of them falls back to Player.
                _template = name.Contains("layout-playlist") ? "Playlist" : name.Contains("layout-live") ? "Live" : name.Contains("layout-midi") ? "Midi" : "Player";
                _canvasSize = _template == "Playlist" ? new Size(900, 600) : _template == "Live" ? new Size(780, 420) : _template == "Midi" ? new Size(600, 260) : new Size(780, 310);
                int x = 8, y = 8;
                foreach (string entry in TemplateItems[_template])
                {
                    string item = entry.Split('=')[0];
                    string kind = Kind(item);
                    // Titles and sliders span the canvas minus an 8 px margin each side. Lists are
                    // 300 wide, combos 150, everything else 84.
                    int w = kind == "Title" || kind == "Slider" ? _canvasSize.Width - 16 : kind == "List" ? 300 : kind == "Combo" ? 150 : 84;
                    int h = kind == "List" ? 160 : 28;
                    // When an item would cross the right margin it wraps to a new row 34 px lower,
                    // which is 28 px of height plus a 6 px gap.
                    if (x + w > _canvasSize.Width - 8) { x = 8; y += 34; }
                    // IndexOf gives -1 when there is no '=', so Substring(0) makes the caption the
                    // whole entry, e.g. "LineaTempo".
                    _items.Add(new LayoutEditorItem { Name = item, Type = kind, Text = entry.Substring(entry.IndexOf('=') + 1), X = x, Y = y, W = w, H = h, FontName = "Segoe UI", FontSize = 9f, Bold = kind == "Title", Alignment = "Center", ForeColor = kind == "Title" ? Color.White : Color.Black, BackColor = kind == "Title" ? AppTheme.TitleBarBackground : Color.White });
                    x += w + 6;
                    // A list is 160 tall, so the item after it starts a fresh row below it, 166 px
                    // lower.
                    if (h > 34) { x = 8; y += h + 6; }
                }
                // The height grows to hold the last row plus a margin. If the last row starts at y
                // 300, the canvas is at least 342 tall.
                _canvasSize.Height = Math.Max(_canvasSize.Height, y + 42);
            }
            RefreshItems();
            // Selecting the first item puts something in the grid from the start.
            if (_items.Count > 0) _list.SelectedIndex = 0;
        }

        /// <summary>
        /// The first matching rule wins, and a name that matches none of them is a Button.
        /// </summary>
        private static string Kind(string name)
        {
            if (name.StartsWith("Titolo")) return "Title";
            if (name.StartsWith("LineaTempo")) return "Slider";
            if (name.StartsWith("Riquadro")) return "Panel";
            if (name == "ListaBrani" || name == "ElencoFile" || name == "ListaLive") return "List";
            if (name.EndsWith("Combo") || name == "MidiOutLive" || name == "FontLive") return "Combo";
            if (name.StartsWith("Tempo") || name == "KeyBox" || name == "Tonalita" || name == "Bpm" || name == "KeyTextLive" || name == "CercaLabel" || name == "Percorso" || name == "LogoMelraFen") return "Label";
            return "Button";
        }

        private static LayoutEditorItem ToEditorItem(LayoutPreviewItem item)
        {
            return new LayoutEditorItem
            {
                Name = item.Name, Type = item.Kind, Text = item.Text,
                X = item.Bounds.X, Y = item.Bounds.Y, W = item.Bounds.Width, H = item.Bounds.Height,
                FontName = item.FontName, FontSize = item.FontSize, Bold = item.Bold, Alignment = item.Align,
                ForeColor = item.ForeColor, BackColor = item.BackColor
            };
        }

        /// <summary>
        /// Null or blank values get defaults here (Segoe UI 9, black on white, empty strings), so
        /// neither the canvas nor the saved file sees a null or an empty colour.
        /// </summary>
        private static LayoutPreviewItem ToPreviewItem(LayoutEditorItem item)
        {
            return new LayoutPreviewItem
            {
                Name = item.Name ?? "", Kind = item.Type ?? "", Text = item.Text ?? "",
                Bounds = new Rectangle(item.X, item.Y, item.W, item.H),
                FontName = string.IsNullOrWhiteSpace(item.FontName) ? "Segoe UI" : item.FontName, FontSize = item.FontSize > 0 ? item.FontSize : 9f,
                Bold = item.Bold, Align = item.Alignment ?? "",
                ForeColor = item.ForeColor.IsEmpty ? Color.Black : item.ForeColor, BackColor = item.BackColor.IsEmpty ? Color.White : item.BackColor
            };
        }

        private void RefreshItems()
        {
            // Clearing the list drops its selection. The old index is kept and restored only if it
            // is still in range.
            int selected = _list.SelectedIndex;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (LayoutEditorItem item in _items) _list.Items.Add((item.Name ?? "") + " (" + item.Type + ")");
            _list.EndUpdate();
            if (selected >= 0 && selected < _items.Count) _list.SelectedIndex = selected;
            _canvas.SuspendLayout();
            // Disposing a control removes it from the collection, so the loop walks a copy.
            foreach (Control old in _canvas.Controls.Cast<Control>().ToList()) old.Dispose();
            _canvas.Size = _canvasSize;
            for (int i = 0; i < _items.Count; i++)
            {
                // The lambda needs its own copy of the index; capturing i would give every control
                // the final loop value.
                int index = i;
                LayoutPreviewItem preview = ToPreviewItem(_items[i]);
                Control control = LayoutPreviewForm.CreateControl(preview);
                control.MouseDown += delegate { _list.SelectedIndex = index; };
                _canvas.Controls.Add(control);
                // Panels go to the back so the items placed over them stay visible and clickable.
                if (preview.Kind == "Panel") control.SendToBack();
            }
            _canvas.ResumeLayout();
            _info.Text = "Layout " + _template + "  " + _canvasSize.Width + " x " + _canvasSize.Height + "  -  " + _path;
        }

        private void AddItem()
        {
            // The name comes from the current count, e.g. Nuovo4 when three items exist.
            _items.Add(new LayoutEditorItem { Name = "Nuovo" + (_items.Count + 1), Type = "Button", Text = "Nuovo", X = 10, Y = 10, W = 90, H = 28, FontName = "Segoe UI", FontSize = 9f, Alignment = "Center", ForeColor = Color.Black, BackColor = Color.White });
            RefreshItems();
            _list.SelectedIndex = _items.Count - 1;
        }

        private void RemoveItem()
        {
            int index = _list.SelectedIndex;
            if (index < 0) return;
            _items.RemoveAt(index);
            RefreshItems();
            // This selects the item that moved into the removed slot, or the new last one. With an
            // empty list it gives -1, and the grid is cleared explicitly.
            _list.SelectedIndex = Math.Min(index, _items.Count - 1);
            if (_items.Count == 0) _grid.SelectedObject = null;
        }

        private void SaveWithMessage()
        {
            try
            {
                Save(_path);
                MessageBox.Show(this, "Layout salvato:\r\n" + _path + "\r\n\r\nRiavvia il programma se la finestra non si aggiorna.", "Editor Layout", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Non riesco a salvare il layout.\r\n\r\n" + ex.Message, "Editor Layout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        internal void Save(string target)
        {
            string dir = Path.GetDirectoryName(target);
            // A bare file name has no directory part, so nothing is created and the write goes to
            // the current directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            StringBuilder b = new StringBuilder();
            // The file holds one TEMPLATE|name|width|height line, then one ITEM line per item with
            // its fields in the order Load expects, each ending in CRLF.
            b.Append("TEMPLATE|").Append(Escape(_template)).Append('|').Append(Number(_canvasSize.Width)).Append('|').Append(Number(_canvasSize.Height)).Append("\r\n");
            foreach (LayoutPreviewItem item in _items.Select(ToPreviewItem))
            {
                b.Append("ITEM|").Append(Escape(item.Name)).Append('|').Append(Escape(item.Kind))
                    .Append('|').Append(Number(item.Bounds.X)).Append('|').Append(Number(item.Bounds.Y)).Append('|').Append(Number(item.Bounds.Width)).Append('|').Append(Number(item.Bounds.Height))
                    .Append('|').Append(Escape(item.Text)).Append('|').Append(Escape(item.FontName)).Append('|').Append(item.FontSize.ToString("R", CultureInfo.InvariantCulture))
                    .Append('|').Append(item.Bold ? "1" : "0").Append('|').Append(Escape(item.Align))
                    .Append('|').Append(ColorTranslator.ToHtml(item.ForeColor)).Append('|').Append(ColorTranslator.ToHtml(item.BackColor)).Append("\r\n");
            }
            // The text is written as UTF-8 without a byte order mark.
            File.WriteAllText(target, b.ToString(), new UTF8Encoding(false));
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The escapes LayoutPreviewFile.Load undoes: backslash, bar, CR and LF.
        /// </summary>
        private static string Escape(string value)
        {
            // Backslashes must be doubled first. Otherwise the backslashes added by the later
            // escapes would be doubled too. "a|b" becomes "a\pb".
            return (value ?? "").Replace("\\", "\\\\").Replace("|", "\\p").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private void ShowPreview()
        {
            try
            {
                // Every preview saves to the same temp file, overwriting the previous one.
                string temp = Path.Combine(Path.GetTempPath(), "MelraFenLayoutPreview.dklayout");
                Save(temp);
                LayoutPreviewForm preview = new LayoutPreviewForm(temp);
                preview.Show(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Non riesco ad aprire l'anteprima del layout.\r\n\r\n" + ex.Message, "Anteprima layout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
