/*
 * Stores projection texts in a line-based file format and lets the user edit them in a dialog.
 * PrayerDocument reads a header of "Key: value" lines up to the first blank line and keeps the
 * rest as the body. It writes the same layout back and cuts the body into display pages, either at
 * "---" lines or at refrain lines. PrayerEditorForm fills its controls through LoadDocument or
 * LoadTextFile. On save it builds a fresh PrayerDocument from the controls, writes it, closes with
 * OK and leaves the written file in SavedPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// Public fields hold one text with its display settings; the initial values are what a file
    /// gets for any header key it lacks.
    /// </summary>
    internal sealed class PrayerDocument
    {
        /// <summary>
        /// IsPrayerFile compares against this ignoring case; the editor's save dialog writes the
        /// same extension as a literal.
        /// </summary>
        public const string Extension = ".dommipray";

        public string Title;
        public string Body;
        /// <summary>
        /// Colours are kept as signed 32-bit ARGB values and written as decimal numbers, so opaque
        /// white is stored as -1.
        /// </summary>
        public int TextColorArgb = Color.White.ToArgb();
        public int BackgroundColorArgb = Color.Black.ToArgb();
        /// <summary>
        /// The 16 to 80 range is applied by Load and Save, not on assignment, so an out-of-range
        /// value can sit here until the document is written.
        /// </summary>
        public int FontSize = 34;
        public string FontName = "Segoe UI";
        /// <summary>
        /// TextEffect and Movement hold the same labels the editor's combo boxes list; Load keeps
        /// any other value as it is.
        /// </summary>
        public string TextEffect = "Normale";
        public string Movement = "Fermo";
        /// <summary>
        /// Load and Save keep this between 1 and 30.
        /// </summary>
        public int ScrollSpeed = 3;
        public string BackgroundImagePath = "";
        public string AudioPath = "";
        /// <summary>
        /// Recomputed from Body on every read, so a caller that reads it repeatedly redoes the
        /// whole split each time.
        /// </summary>
        public List<string> Pages { get { return SplitPages(Body); } }

        /// <summary>
        /// Only the extension is checked; the file's content is never looked at.
        /// </summary>
        public static bool IsPrayerFile(string path)
        {
            string ext = Path.GetExtension(path);
            return string.Equals(ext, Extension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing file is not an error: it yields an empty body with the file name as title.
        /// Errors from reading an existing file reach the caller.
        /// </summary>
        public static PrayerDocument Load(string path)
        {
            PrayerDocument document = new PrayerDocument();
            document.Title = Path.GetFileNameWithoutExtension(path);
            document.Body = "";
            if (!File.Exists(path)) return document;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            int index = 0;
            // Each recognised key line is consumed. A blank line ends the header and is consumed
            // too. The first unrecognised line also ends the header but stays as the first body
            // line, so a file without a header loads whole as body unless its first line starts
            // with a key.
            while (index < lines.Length)
            {
                string line = lines[index];
                if (line.Trim().Length == 0)
                {
                    index++;
                    break;
                }
                if (line.StartsWith("Titolo:", StringComparison.OrdinalIgnoreCase))
                {
                    // Each branch cuts off exactly its key's length, here the 7 characters of
                    // "Titolo:", and trims the value.
                    document.Title = line.Substring(7).Trim();
                    index++;
                }
                else if (line.StartsWith("ColoreTesto:", StringComparison.OrdinalIgnoreCase))
                {
                    // A malformed colour keeps the default, as TryParse would write 0 (transparent).
                    int argb;
                    if (int.TryParse(line.Substring(12).Trim(), out argb)) document.TextColorArgb = argb;
                    index++;
                }
                else if (line.StartsWith("ColoreSfondo:", StringComparison.OrdinalIgnoreCase))
                {
                    int argb;
                    if (int.TryParse(line.Substring(13).Trim(), out argb)) document.BackgroundColorArgb = argb;
                    index++;
                }
                else if (line.StartsWith("Carattere:", StringComparison.OrdinalIgnoreCase))
                {
                    int size;
                    // Out-of-range sizes are clamped, so 100 becomes 80 and 5 becomes 16. A
                    // non-numeric value keeps 34.
                    if (int.TryParse(line.Substring(10).Trim(), out size)) document.FontSize = Math.Max(16, Math.Min(80, size));
                    index++;
                }
                else if (line.StartsWith("TipoCarattere:", StringComparison.OrdinalIgnoreCase))
                {
                    document.FontName = line.Substring(14).Trim();
                    index++;
                }
                else if (line.StartsWith("EffettoTesto:", StringComparison.OrdinalIgnoreCase))
                {
                    document.TextEffect = line.Substring(13).Trim();
                    index++;
                }
                else if (line.StartsWith("Immagine:", StringComparison.OrdinalIgnoreCase))
                {
                    document.BackgroundImagePath = line.Substring(9).Trim();
                    index++;
                }
                else if (line.StartsWith("Audio:", StringComparison.OrdinalIgnoreCase))
                {
                    document.AudioPath = line.Substring(6).Trim();
                    index++;
                }
                else if (line.StartsWith("Movimento:", StringComparison.OrdinalIgnoreCase))
                {
                    document.Movement = line.Substring(10).Trim();
                    index++;
                }
                else if (line.StartsWith("Velocita:", StringComparison.OrdinalIgnoreCase))
                {
                    int speed;
                    // Clamped the same way: 0 becomes 1 and 50 becomes 30.
                    if (int.TryParse(line.Substring(9).Trim(), out speed)) document.ScrollSpeed = Math.Max(1, Math.Min(30, speed));
                    index++;
                }
                else
                {
                    break;
                }
            }

            // The remaining lines are rejoined with the platform newline. A separator is added
            // only once the builder holds text, so empty lines at the very start of the body are
            // not kept.
            StringBuilder body = new StringBuilder();
            for (int i = index; i < lines.Length; i++)
            {
                if (body.Length > 0) body.AppendLine();
                body.Append(lines[i]);
            }
            document.Body = body.ToString();
            // A "Titolo:" line with nothing after it falls back to the file name.
            if (string.IsNullOrWhiteSpace(document.Title)) document.Title = Path.GetFileNameWithoutExtension(path);
            return document;
        }

        /// <summary>
        /// Overwrites the file in UTF-8. It writes one header line per key in a fixed order, then a
        /// blank line, then the body with no trailing newline. That is exactly the layout Load
        /// parses back.
        /// </summary>
        public void Save(string path)
        {
            using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                // An empty title is written as "Titolo: ", which Load turns back into the file
                // name.
                writer.WriteLine("Titolo: " + (Title ?? "").Trim());
                writer.WriteLine("ColoreTesto: " + TextColorArgb);
                writer.WriteLine("ColoreSfondo: " + BackgroundColorArgb);
                // The same clamps as in Load, so a saved file always reads back within range.
                writer.WriteLine("Carattere: " + Math.Max(16, Math.Min(80, FontSize)));
                writer.WriteLine("TipoCarattere: " + (string.IsNullOrWhiteSpace(FontName) ? "Segoe UI" : FontName));
                writer.WriteLine("EffettoTesto: " + (string.IsNullOrWhiteSpace(TextEffect) ? "Normale" : TextEffect));
                // Paths are written as they are, without checking that the file exists.
                writer.WriteLine("Immagine: " + (BackgroundImagePath ?? ""));
                writer.WriteLine("Audio: " + (AudioPath ?? ""));
                writer.WriteLine("Movimento: " + (string.IsNullOrWhiteSpace(Movement) ? "Fermo" : Movement));
                writer.WriteLine("Velocita: " + Math.Max(1, Math.Min(30, ScrollSpeed)));
                writer.WriteLine();
                writer.Write(Body ?? "");
            }
        }

        /// <summary>
        /// Line endings are first unified, so CRLF, CR and LF bodies split the same way. The
        /// refrain split is tried only when "---" appears nowhere in the text, even inside a line,
        /// and is used only if it yields more than one page.
        /// </summary>
        private static List<string> SplitPages(string body)
        {
            List<string> pages = new List<string>();
            string normalized = (body ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            if (normalized.IndexOf("---", StringComparison.Ordinal) < 0)
            {
                List<string> psalmPages = SplitPsalmRefrainPages(normalized);
                if (psalmPages.Count > 1) return psalmPages;
            }

            StringBuilder current = new StringBuilder();
            string[] lines = normalized.Split(new char[] { '\n' });
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // A separator is a line that is exactly "---" after trimming; "----" stays as
                // text. Because AddPage drops empty pages, "A\n---\n---\nB" gives just "A" and
                // "B".
                if (line.Trim() == "---")
                {
                    AddPage(pages, current);
                    current.Length = 0;
                }
                else
                {
                    if (current.Length > 0) current.AppendLine();
                    current.Append(line);
                }
            }
            AddPage(pages, current);
            // The result is never empty: an empty body gives one empty page.
            if (pages.Count == 0) pages.Add("");
            return pages;
        }

        /// <summary>
        /// Each refrain line opens a new page that begins with that line, and any text before the
        /// first refrain is dropped. For "Intro\nRit. A\nv1\nv2\nRit. A\nv3\nv4\nRit. A" the pages
        /// are "Rit. A\nv1\nv2", "Rit. A\nv3\nv4" and "Rit. A"; the last is then removed, leaving
        /// two.
        /// </summary>
        private static List<string> SplitPsalmRefrainPages(string body)
        {
            List<string> pages = new List<string>();
            StringBuilder current = new StringBuilder();
            bool started = false;
            string[] lines = body.Split(new char[] { '\n' });

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (IsRefrainLine(line))
                {
                    if (started) AddPage(pages, current);
                    current.Length = 0;
                    started = true;
                }

                if (!started) continue;
                if (current.Length > 0) current.AppendLine();
                current.Append(line);
            }

            if (started) AddPage(pages, current);
            // Trailing refrain-only pages are removed one by one while more than one page remains.
            // A refrain with one verse line also counts as refrain-only, so several pages can go.
            // SplitPages discards any result of one page.
            while (pages.Count > 1 && IsSingleRefrainPage(pages[pages.Count - 1]))
            {
                pages.RemoveAt(pages.Count - 1);
            }
            return pages;
        }

        /// <summary>
        /// True for a page of one or two non-empty lines whose first line is a refrain; a blank
        /// page is false.
        /// </summary>
        private static bool IsSingleRefrainPage(string page)
        {
            string normalized = (page ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            if (normalized.Length == 0) return false;
            string[] lines = normalized.Split(new char[] { '\n' });
            int nonEmptyLines = 0;
            string first = "";
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0) continue;
                nonEmptyLines++;
                if (nonEmptyLines == 1) first = line;
                // Stops at the third non-empty line, since the page can no longer qualify.
                if (nonEmptyLines > 2) return false;
            }
            return nonEmptyLines >= 1 && nonEmptyLines <= 2 && IsRefrainLine(first);
        }

        /// <summary>
        /// Leading whitespace and letter case are ignored, so "  rit: ..." matches while
        /// "Ritornello" does not.
        /// </summary>
        private static bool IsRefrainLine(string line)
        {
            string text = (line ?? "").TrimStart();
            if (text.Length < 4) return false;
            return text.StartsWith("Rit.", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("Rit:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pages are trimmed and empty ones skipped, so runs of blank lines never become pages of
        /// their own.
        /// </summary>
        private static void AddPage(List<string> pages, StringBuilder builder)
        {
            string page = builder.ToString().Trim();
            if (page.Length > 0) pages.Add(page);
        }
    }

    /// <summary>
    /// Edits one document in a modal-style dialog. The chosen colours live in fields and everything
    /// else lives in the controls. SaveDocument gathers both into a PrayerDocument.
    /// </summary>
    internal sealed class PrayerEditorForm : Form
    {
        /// <summary>
        /// The file that "Salva" writes to. When it is null, saving first asks for a name.
        /// </summary>
        private string _path;
        /// <summary>
        /// Set only after a successful save, so it stays null when the dialog is cancelled.
        /// </summary>
        public string SavedPath { get; private set; }
        private readonly TextBox _title = new TextBox();
        private readonly TextBox _body = new TextBox();
        private readonly Button _textColor = new Button();
        private readonly Button _backgroundColor = new Button();
        private readonly NumericUpDown _fontSize = new NumericUpDown();
        private readonly ComboBox _fontName = new ComboBox();
        private readonly ComboBox _textEffect = new ComboBox();
        private readonly ComboBox _movement = new ComboBox();
        private readonly NumericUpDown _scrollSpeed = new NumericUpDown();
        private readonly TextBox _imagePath = new TextBox();
        private readonly TextBox _audioPath = new TextBox();
        /// <summary>
        /// The colour buttons only display these values; UpdateEditorPreview repaints the buttons
        /// and the body from them.
        /// </summary>
        private Color _selectedTextColor = Color.White;
        private Color _selectedBackgroundColor = Color.Black;

        public PrayerEditorForm()
        {
            Text = "Testo / Preghiera";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(720, 560);
            MinimumSize = new Size(520, 380);
            ShowInTaskbar = true;

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            // Seven rows: title label, title box, two style rows, media row, body and buttons.
            // Only the body row is a percentage, so it takes all the height left over.
            root.RowCount = 7;
            root.ColumnCount = 1;
            root.Padding = new Padding(10);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            Controls.Add(root);

            root.Controls.Add(new Label { Text = "Titolo", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10F, FontStyle.Bold) }, 0, 0);
            _title.Dock = DockStyle.Fill;
            _title.Font = new Font("Segoe UI", 11F, FontStyle.Regular);
            root.Controls.Add(_title, 0, 1);

            FlowLayoutPanel style = new FlowLayoutPanel();
            style.Dock = DockStyle.Fill;
            style.WrapContents = false;
            root.Controls.Add(style, 0, 2);
            ConfigureColorButton(_textColor, "Testo", _selectedTextColor);
            _textColor.Click += delegate { ChooseTextColor(); };
            style.Controls.Add(_textColor);
            ConfigureColorButton(_backgroundColor, "Sfondo", _selectedBackgroundColor);
            _backgroundColor.Click += delegate { ChooseBackgroundColor(); };
            style.Controls.Add(_backgroundColor);
            style.Controls.Add(new Label { Text = "Carattere:", Width = 70, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            _fontSize.Minimum = 16;
            _fontSize.Maximum = 80;
            _fontSize.Value = 34;
            _fontSize.Width = 58;
            _fontSize.Height = 28;
            // Font size and font name re-render the body preview; the other style controls do not.
            _fontSize.ValueChanged += delegate { UpdateEditorPreview(); };
            style.Controls.Add(_fontSize);
            style.Controls.Add(new Label { Text = "Movimento:", Width = 82, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            _movement.DropDownStyle = ComboBoxStyle.DropDownList;
            _movement.Width = 120;
            _movement.Items.Add("Fermo");
            _movement.Items.Add("Scorri su");
            _movement.Items.Add("Scorri sinistra");
            _movement.Items.Add("Scorri destra");
            _movement.Items.Add("Dissolvenza");
            _movement.Items.Add("Zoom");
            _movement.Items.Add("Macchina");
            _movement.Items.Add("Timer pagina");
            // Index 0 is "Fermo", matching the PrayerDocument default.
            _movement.SelectedIndex = 0;
            style.Controls.Add(_movement);
            style.Controls.Add(new Label { Text = "Vel:", Width = 34, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            _scrollSpeed.Minimum = 1;
            _scrollSpeed.Maximum = 30;
            _scrollSpeed.Value = 3;
            _scrollSpeed.Width = 48;
            _scrollSpeed.Height = 28;
            style.Controls.Add(_scrollSpeed);

            FlowLayoutPanel style2 = new FlowLayoutPanel();
            style2.Dock = DockStyle.Fill;
            style2.WrapContents = false;
            root.Controls.Add(style2, 0, 3);
            style2.Controls.Add(new Label { Text = "Font:", Width = 42, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            _fontName.DropDownStyle = ComboBoxStyle.DropDownList;
            _fontName.Width = 180;
            // The font list comes from the installed families. "Segoe UI" is preselected if it is
            // present, otherwise the first family.
            FontFamily[] fonts = (new System.Drawing.Text.InstalledFontCollection()).Families;
            foreach (FontFamily f in fonts) _fontName.Items.Add(f.Name);
            _fontName.SelectedItem = "Segoe UI";
            if (_fontName.SelectedIndex < 0 && _fontName.Items.Count > 0) _fontName.SelectedIndex = 0;
            _fontName.SelectedIndexChanged += delegate { UpdateEditorPreview(); };
            style2.Controls.Add(_fontName);
            style2.Controls.Add(new Label { Text = "Effetto:", Width = 58, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            _textEffect.DropDownStyle = ComboBoxStyle.DropDownList;
            _textEffect.Width = 110;
            _textEffect.Items.Add("Normale");
            _textEffect.Items.Add("Ombra");
            _textEffect.Items.Add("Bordato");
            _textEffect.SelectedIndex = 0;
            style2.Controls.Add(_textEffect);

            FlowLayoutPanel media = new FlowLayoutPanel();
            media.Dock = DockStyle.Fill;
            media.WrapContents = false;
            root.Controls.Add(media, 0, 4);
            AddPathPicker(media, "Immagine", _imagePath, "Immagini|*.jpg;*.jpeg;*.png;*.bmp;*.gif|Tutti i file|*.*");
            AddPathPicker(media, "Audio", _audioPath, "Audio|*.mp3;*.wav;*.wma|Tutti i file|*.*");

            _body.Dock = DockStyle.Fill;
            _body.Multiline = true;
            _body.AcceptsReturn = true;
            _body.AcceptsTab = true;
            _body.ScrollBars = ScrollBars.Vertical;
            _body.Font = new Font("Segoe UI", 15F, FontStyle.Regular);
            // The starter text shows the "---" page-separator convention that SplitPages uses.
            _body.Text = "Scrivi il testo da proiettare.\r\n\r\n---\r\n\r\nUsa tre trattini per separare una pagina dalla successiva.";
            root.Controls.Add(_body, 0, 5);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // With right-to-left flow the first button added sits rightmost, so "Annulla" is at
            // the right edge and "Apri" at the far left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            root.Controls.Add(buttons, 0, 6);
            AddButton(buttons, "Annulla", 86, delegate { DialogResult = DialogResult.Cancel; Close(); });
            AddButton(buttons, "Salva", 86, delegate { SaveDocument(false); });
            AddButton(buttons, "Salva con nome", 118, delegate { SaveDocument(true); });
            AddButton(buttons, "Apri", 86, delegate { OpenDocument(); });
        }

        /// <summary>
        /// A blank or missing path is ignored silently. Remembering _path lets "Salva" overwrite
        /// this same file without a dialog.
        /// </summary>
        public void LoadDocument(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            PrayerDocument document = PrayerDocument.Load(path);
            _path = path;
            _title.Text = document.Title;
            _body.Text = document.Body;
            _selectedTextColor = Color.FromArgb(document.TextColorArgb);
            _selectedBackgroundColor = Color.FromArgb(document.BackgroundColorArgb);
            // NumericUpDown rejects values outside its range, so the stored value is clamped to
            // the control's own limits first.
            _fontSize.Value = Math.Max(_fontSize.Minimum, Math.Min(_fontSize.Maximum, document.FontSize));
            // Tries the stored font, then "Segoe UI", then the first installed family; each later
            // step runs only when nothing ends up selected.
            _fontName.SelectedItem = string.IsNullOrWhiteSpace(document.FontName) ? "Segoe UI" : document.FontName;
            if (_fontName.SelectedIndex < 0) _fontName.SelectedItem = "Segoe UI";
            if (_fontName.SelectedIndex < 0 && _fontName.Items.Count > 0) _fontName.SelectedIndex = 0;
            _textEffect.SelectedItem = string.IsNullOrWhiteSpace(document.TextEffect) ? "Normale" : document.TextEffect;
            if (_textEffect.SelectedIndex < 0) _textEffect.SelectedIndex = 0;
            _imagePath.Text = document.BackgroundImagePath ?? "";
            _audioPath.Text = document.AudioPath ?? "";
            _movement.SelectedItem = string.IsNullOrWhiteSpace(document.Movement) ? "Fermo" : document.Movement;
            if (_movement.SelectedIndex < 0) _movement.SelectedIndex = 0;
            _scrollSpeed.Value = Math.Max(_scrollSpeed.Minimum, Math.Min(_scrollSpeed.Maximum, document.ScrollSpeed));
            // Needed because the colours changed here without going through the colour choosers,
            // which normally refresh the preview.
            UpdateEditorPreview();
        }

        /// <summary>
        /// Imports a plain text file as the body with fixed defaults (size 38, "Arial" if
        /// installed). Clearing _path makes the first save ask for a new name, so the source text
        /// file is not overwritten.
        /// </summary>
        public void LoadTextFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            _path = null;
            _title.Text = Path.GetFileNameWithoutExtension(path);
            _body.Text = File.ReadAllText(path, Encoding.UTF8);
            _selectedTextColor = Color.White;
            _selectedBackgroundColor = Color.Black;
            _fontSize.Value = Math.Max(_fontSize.Minimum, Math.Min(_fontSize.Maximum, 38));
            _fontName.SelectedItem = "Arial";
            if (_fontName.SelectedIndex < 0 && _fontName.Items.Count > 0) _fontName.SelectedIndex = 0;
            _textEffect.SelectedItem = "Normale";
            if (_textEffect.SelectedIndex < 0) _textEffect.SelectedIndex = 0;
            _imagePath.Text = "";
            _audioPath.Text = "";
            _movement.SelectedItem = "Fermo";
            if (_movement.SelectedIndex < 0) _movement.SelectedIndex = 0;
            _scrollSpeed.Value = Math.Max(_scrollSpeed.Minimum, Math.Min(_scrollSpeed.Maximum, 3));
            UpdateEditorPreview();
        }

        /// <summary>
        /// Only the .dommipray extension goes through the header parser. Any other choice,
        /// including the older extension in the filter, is read whole as plain text.
        /// </summary>
        private void OpenDocument()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Testi Milevan Prayer (*.dommipray)|*.dommipray|Vecchi testi Welnevia (*.sabopray)|*.sabopray|File di testo (*.txt)|*.txt|Tutti i file (*.*)|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (PrayerDocument.IsPrayerFile(dialog.FileName)) LoadDocument(dialog.FileName);
                else LoadTextFile(dialog.FileName);
            }
        }

        /// <summary>
        /// chooseName is true for "Salva con nome". Cancelling the dialog leaves the form open and
        /// writes nothing. Otherwise the document is written, its path remembered, and the form
        /// closed with OK.
        /// </summary>
        private void SaveDocument(bool chooseName)
        {
            string target = _path;
            if (chooseName || string.IsNullOrWhiteSpace(target))
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = "Testi Milevan Prayer (*.dommipray)|*.dommipray";
                    // The suggested name comes from the title with file-name characters replaced,
                    // or "Nuovo testo" when the title is blank.
                    dialog.FileName = SafeFileName(string.IsNullOrWhiteSpace(_title.Text) ? "Nuovo testo" : _title.Text) + ".dommipray";
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    target = dialog.FileName;
                }
            }

            PrayerDocument document = new PrayerDocument();
            // A blank title falls back to the chosen file's name.
            document.Title = string.IsNullOrWhiteSpace(_title.Text) ? Path.GetFileNameWithoutExtension(target) : _title.Text.Trim();
            document.Body = _body.Text ?? "";
            document.TextColorArgb = _selectedTextColor.ToArgb();
            document.BackgroundColorArgb = _selectedBackgroundColor.ToArgb();
            // The control's range keeps this cast within 16 to 80.
            document.FontSize = (int)_fontSize.Value;
            document.FontName = _fontName.SelectedItem == null ? "Segoe UI" : _fontName.SelectedItem.ToString();
            document.TextEffect = _textEffect.SelectedItem == null ? "Normale" : _textEffect.SelectedItem.ToString();
            document.BackgroundImagePath = _imagePath.Text ?? "";
            document.AudioPath = _audioPath.Text ?? "";
            document.Movement = _movement.SelectedItem == null ? "Fermo" : _movement.SelectedItem.ToString();
            document.ScrollSpeed = (int)_scrollSpeed.Value;
            document.Save(target);
            _path = target;
            SavedPath = target;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Each character Windows forbids in file names becomes an underscore, so "Salmo 23:
        /// Pastore" becomes "Salmo 23_ Pastore".
        /// </summary>
        private static string SafeFileName(string text)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char ch in invalid) text = text.Replace(ch, '_');
            return text.Trim();
        }

        private static void AddButton(FlowLayoutPanel panel, string text, int width, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 30;
            button.Click += click;
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Adds a label, the path box and a "..." browse button. The click handler captures this
        /// target box and filter. Cancelling the dialog leaves the text unchanged, and a path typed
        /// by hand is kept as well.
        /// </summary>
        private void AddPathPicker(FlowLayoutPanel panel, string label, TextBox target, string filter)
        {
            panel.Controls.Add(new Label { Text = label + ":", Width = 64, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            target.Width = 160;
            target.Height = 24;
            target.Margin = new Padding(2, 3, 2, 2);
            panel.Controls.Add(target);
            AddButton(panel, "...", 32, delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Filter = filter;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    target.Text = dialog.FileName;
                }
            });
        }

        /// <summary>
        /// The dialog opens on the current colour; cancelling keeps it.
        /// </summary>
        private void ChooseTextColor()
        {
            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.Color = _selectedTextColor;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _selectedTextColor = dialog.Color;
                UpdateEditorPreview();
            }
        }

        private void ChooseBackgroundColor()
        {
            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.Color = _selectedBackgroundColor;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _selectedBackgroundColor = dialog.Color;
                UpdateEditorPreview();
            }
        }

        /// <summary>
        /// The body shows the chosen colours and font, at 0.45 of the projection size clamped to 10
        /// to 22 points so it stays editable. Size 34 gives 15.3 points, 80 gives 36 clamped to 22,
        /// and 16 gives 7.2 raised to 10.
        /// </summary>
        private void UpdateEditorPreview()
        {
            ConfigureColorButton(_textColor, "Testo", _selectedTextColor);
            ConfigureColorButton(_backgroundColor, "Sfondo", _selectedBackgroundColor);
            _body.ForeColor = _selectedTextColor;
            _body.BackColor = _selectedBackgroundColor;
            string fontName = _fontName.SelectedItem == null ? "Segoe UI" : _fontName.SelectedItem.ToString();
            _body.Font = new Font(fontName, Math.Max(10F, Math.Min(22F, (float)_fontSize.Value * 0.45F)), FontStyle.Regular);
        }

        /// <summary>
        /// The button shows its own colour as background with a contrasting label.
        /// </summary>
        private static void ConfigureColorButton(Button button, string text, Color color)
        {
            button.Text = text;
            button.Width = 72;
            button.Height = 30;
            button.BackColor = color;
            button.ForeColor = GetReadableColor(color);
            button.FlatStyle = FlatStyle.Standard;
        }

        /// <summary>
        /// Weighted brightness from 0 to 255 using integer division. White (255) and yellow
        /// (255,255,0 gives 225) get black text; mid grey (128) and pure blue (29) get white.
        /// </summary>
        private static Color GetReadableColor(Color back)
        {
            int brightness = ((back.R * 299) + (back.G * 587) + (back.B * 114)) / 1000;
            return brightness > 140 ? Color.Black : Color.White;
        }
    }
}
