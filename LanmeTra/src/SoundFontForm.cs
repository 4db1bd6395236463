/*
 * Shows a dialog for choosing an SF2 SoundFont, switching live MIDI playback with it on or off,
 * and rendering MIDI/KAR to WAV, MP3 or MP4. It renders either the one file given to the
 * constructor or every MIDI/KAR file in a chosen folder. Each export handler first checks its
 * preconditions and TrialConversionLimiter.CanConvert, then hands the rendering to
 * RunWithProgress, which runs it on a BackgroundWorker behind the modal ProgressForm and reports
 * whether it threw. The karaoke sync sidecar and RegisterConverted follow only a successful run.
 * Batch output copies the input's subfolder layout into a sibling folder and writes a text report
 * beside it, and SettingsChanged tells the owner about SoundFont and live-playback changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed class SoundFontForm : Form
    {
        /// <summary>
        /// Read-only, so the SF2 path changes only through the browse dialog or the SoundFontPath
        /// setter.
        /// </summary>
        private readonly TextBox _soundFont = new TextBox();
        private readonly TextBox _batchFolder = new TextBox();
        private readonly ComboBox _batchFormat = new ComboBox();
        private readonly CheckBox _batchSubfolders = new CheckBox();
        private readonly CheckBox _live = new CheckBox();
        private readonly Label _engine = new Label();
        /// <summary>
        /// Source for the single-file exports; it may be null or missing, in which case
        /// EnsureCanRender refuses and the initial batch folder falls back to My Music.
        /// </summary>
        private readonly string _currentMidiPath;

        /// <summary>
        /// Raised when the live checkbox toggles and after a SoundFont is picked in the dialog;
        /// assigning SoundFontPath in code does not raise it.
        /// </summary>
        public event EventHandler SettingsChanged;
        /// <summary>
        /// Maps a MIDI path to track indices that are passed to the sync sidecar; it is optional,
        /// and GetChordTracksFor tolerates it being unset or throwing.
        /// </summary>
        public Func<string, List<int>> ChordTracksProvider { get; set; }

        public string SoundFontPath
        {
            // Trimmed on read, so the File.Exists checks see the path without surrounding
            // whitespace.
            get { return _soundFont.Text.Trim(); }
            // Null is stored as an empty string, which the render checks treat as no SoundFont
            // chosen.
            set { _soundFont.Text = value ?? ""; }
        }

        public bool LiveEnabled
        {
            get { return _live.Checked; }
            // A change here fires CheckedChanged, so the setter also raises SettingsChanged when
            // the value actually differs.
            set { _live.Checked = value; }
        }

        /// <summary>
        /// Builds an eight-row layout: title, SoundFont path and browse, live checkbox, batch
        /// heading, batch folder row, batch options, tool status and the bottom button bar.
        /// </summary>
        public SoundFontForm(string currentMidiPath)
        {
            _currentMidiPath = currentMidiPath;
            Text = "Gestione evoluta SoundFont SF2 - Batch diagnostica 2";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 430);
            MinimumSize = new Size(640, 390);
            BackColor = AppTheme.AppBackground;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(10);
            root.RowCount = 8;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            // The only percentage row, so the tool status label takes all extra height when the
            // window is resized.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            this.Controls.Add(root);

            Label title = new Label();
            title.Dock = DockStyle.Fill;
            title.Text = "SoundFont per suono MIDI realistico";
            title.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            title.TextAlign = ContentAlignment.MiddleLeft;
            AppTheme.StyleTitleBar(title);
            root.Controls.Add(title, 0, 0);

            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 2;
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
            root.Controls.Add(row, 0, 1);

            _soundFont.Dock = DockStyle.Fill;
            _soundFont.ReadOnly = true;
            _soundFont.BackColor = AppTheme.CardBackground;
            _soundFont.ForeColor = AppTheme.TextPrimary;
            _soundFont.BorderStyle = BorderStyle.FixedSingle;
            row.Controls.Add(_soundFont, 0, 0);
            Button browse = MakeButton("Scegli...");
            browse.Click += new EventHandler(ChooseSoundFont);
            row.Controls.Add(browse, 1, 0);

            _live.Dock = DockStyle.Fill;
            _live.Text = "Usa SoundFont per suonare i MIDI/KAR";
            _live.ForeColor = AppTheme.TextPrimary;
            // Fires for user clicks and for LiveEnabled assignments alike, so the owner hears of
            // every real change.
            _live.CheckedChanged += delegate { RaiseSettingsChanged(); };
            root.Controls.Add(_live, 0, 2);

            Label batchTitle = new Label();
            batchTitle.Dock = DockStyle.Fill;
            batchTitle.Text = "Conversione cartella MIDI/KAR";
            batchTitle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            batchTitle.TextAlign = ContentAlignment.MiddleLeft;
            batchTitle.ForeColor = AppTheme.TextPrimary;
            root.Controls.Add(batchTitle, 0, 3);

            TableLayoutPanel batchRow = new TableLayoutPanel();
            batchRow.Dock = DockStyle.Fill;
            batchRow.ColumnCount = 3;
            batchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            batchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            batchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            root.Controls.Add(batchRow, 0, 4);

            _batchFolder.Dock = DockStyle.Fill;
            _batchFolder.ReadOnly = true;
            // Computed once here, so it reflects whether the current MIDI file existed when the
            // dialog opened.
            _batchFolder.Text = GetInitialBatchFolder();
            _batchFolder.BackColor = AppTheme.CardBackground;
            _batchFolder.ForeColor = AppTheme.TextPrimary;
            _batchFolder.BorderStyle = BorderStyle.FixedSingle;
            batchRow.Controls.Add(_batchFolder, 0, 0);

            Button chooseBatch = MakeButton("Cartella...");
            chooseBatch.Width = 104;
            chooseBatch.Click += new EventHandler(ChooseBatchFolder);
            batchRow.Controls.Add(chooseBatch, 1, 0);

            Button openOutBatch = MakeButton("Apri out");
            openOutBatch.Width = 84;
            openOutBatch.Click += new EventHandler(OpenBatchOutputFolder);
            batchRow.Controls.Add(openOutBatch, 2, 0);

            FlowLayoutPanel batchOptions = new FlowLayoutPanel();
            batchOptions.Dock = DockStyle.Fill;
            batchOptions.WrapContents = false;
            batchOptions.BackColor = AppTheme.AppBackground;
            root.Controls.Add(batchOptions, 0, 5);

            batchOptions.Controls.Add(MakeLabel("Formato", 58));

            _batchFormat.DropDownStyle = ComboBoxStyle.DropDownList;
            _batchFormat.Width = 92;
            _batchFormat.Height = 26;
            _batchFormat.Margin = new Padding(2, 2, 10, 2);
            _batchFormat.Items.Add("WAV");
            _batchFormat.Items.Add("MP3");
            _batchFormat.Items.Add("MP4");
            // Selects MP3. The item strings are compared literally in ConvertBatchFolder and
            // ConvertOneBatchFile, and any text other than "WAV" or "MP3" takes the MP4 path
            // there.
            _batchFormat.SelectedIndex = 1;
            AppTheme.StyleCombo(_batchFormat);
            batchOptions.Controls.Add(_batchFormat);

            _batchSubfolders.Text = "includi sottocartelle";
            _batchSubfolders.Width = 150;
            _batchSubfolders.Height = 26;
            _batchSubfolders.Margin = new Padding(2, 4, 8, 2);
            _batchSubfolders.ForeColor = AppTheme.TextPrimary;
            batchOptions.Controls.Add(_batchSubfolders);

            Button convertFolder = MakeButton("Converti cartella");
            convertFolder.Width = 132;
            convertFolder.Click += new EventHandler(ConvertBatchFolder);
            batchOptions.Controls.Add(convertFolder);

            _engine.Dock = DockStyle.Fill;
            _engine.TextAlign = ContentAlignment.TopLeft;
            _engine.ForeColor = AppTheme.TextSecondary;
            _engine.BackColor = AppTheme.AppBackground;
            // Built once at construction and rebuilt only after a SoundFont is chosen, so tools
            // added while the dialog is open show up only then.
            _engine.Text = BuildEngineText();
            root.Controls.Add(_engine, 0, 6);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // Right-to-left flow puts the first added button (Chiudi) at the far right, so the
            // visible order is MP4 Karaoke, WAV, MP3, Chiudi.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.BackColor = AppTheme.AppBackground;
            root.Controls.Add(buttons, 0, 7);

            Button close = MakeButton("Chiudi");
            close.Click += delegate { Close(); };
            buttons.Controls.Add(close);
            Button mp3 = MakeButton("MP3");
            mp3.Click += new EventHandler(ExportMp3);
            buttons.Controls.Add(mp3);
            Button wav = MakeButton("WAV");
            wav.Click += new EventHandler(ExportWav);
            buttons.Controls.Add(wav);
            Button karaokeVideo = MakeButton("MP4 Karaoke");
            karaokeVideo.Width = 112;
            karaokeVideo.Click += new EventHandler(ExportKaraokeVideo);
            buttons.Controls.Add(karaokeVideo);
            AppTheme.ApplyToForm(this);
        }

        private void ChooseSoundFont(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Scegli SoundFont";
                dialog.Filter = "SoundFont (*.sf2)|*.sf2";
                // Opens in SoundFontRenderer.SoundFontFolder when that folder exists, otherwise in
                // the user's documents folder.
                dialog.InitialDirectory = Directory.Exists(SoundFontRenderer.SoundFontFolder)
                    ? SoundFontRenderer.SoundFontFolder
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SoundFontPath = dialog.FileName;
                // Refreshes the tool status text, then notifies the owner so it can pick up the
                // new path.
                _engine.Text = BuildEngineText();
                RaiseSettingsChanged();
            }
        }

        private void ChooseBatchFolder(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Scegli la cartella che contiene i file MIDI/KAR da convertire";
                // The current folder is preselected only if it still exists.
                if (Directory.Exists(_batchFolder.Text)) dialog.SelectedPath = _batchFolder.Text;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _batchFolder.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Opens the output folder for the format selected now, which may not be the one the last
        /// batch used.
        /// </summary>
        private void OpenBatchOutputFolder(object sender, EventArgs e)
        {
            string outputFolder = GetBatchOutputFolder();
            if (string.IsNullOrWhiteSpace(outputFolder)) return;
            // Creates the folder first so the shell always has something to open; any failure to
            // launch it is ignored.
            Directory.CreateDirectory(outputFolder);
            try { Process.Start(outputFolder); } catch { }
        }

        /// <summary>
        /// Steps run in order: source and SoundFont checks, limiter check, save dialog, render,
        /// sidecar, then registration. If the render throws, RunWithProgress shows the error and
        /// nothing after it runs.
        /// </summary>
        private void ExportWav(object sender, EventArgs e)
        {
            if (!EnsureCanRender()) return;
            if (!TrialConversionLimiter.CanConvert(this, "WAV", 1)) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Esporta WAV con SoundFont";
                dialog.Filter = "Audio WAV (*.wav)|*.wav";
                dialog.FileName = Path.GetFileNameWithoutExtension(_currentMidiPath) + ".wav";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Copied to a local before the background work, so the worker delegate uses a
                // plain string instead of reading the TextBox from the worker thread.
                string soundFontPath = SoundFontPath;
                if (!RunWithProgress("Creazione WAV", "Creo il file WAV con SoundFont...",
                    delegate(Action<int> progress)
                    {
                        SoundFontRenderer.RenderWav(_currentMidiPath, soundFontPath, dialog.FileName, progress);
                    })) return;
                // The sidecar is written only after a successful render, and its result just
                // chooses which confirmation text is shown.
                bool synced = AudioKaraokeLoader.SaveMidiSyncSidecar(_currentMidiPath, dialog.FileName, GetChordTracksFor(_currentMidiPath));
                TrialConversionLimiter.RegisterConverted("WAV", 1);
                MessageBox.Show(this, synced ? "WAV creato con testo karaoke sincronizzato." : "WAV creato.", "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ExportMp3(object sender, EventArgs e)
        {
            if (!EnsureCanRender()) return;
            if (!TrialConversionLimiter.CanConvert(this, "MP3", 1)) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Esporta MP3 con SoundFont";
                dialog.Filter = "Audio MP3 (*.mp3)|*.mp3";
                dialog.FileName = Path.GetFileNameWithoutExtension(_currentMidiPath) + ".mp3";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string soundFontPath = SoundFontPath;
                // Progress is split across two steps: the temporary WAV fills 0–80 and the MP3
                // conversion fills 85–100. For example, render at 50 reports 40, and conversion at
                // 60 reports 85 + Math.Round(9.0) = 94.
                if (!RunWithProgress("Creazione MP3", "Creo il WAV temporaneo...",
                    delegate(Action<int> progress)
                    {
                        string tempWav = SoundFontRenderer.RenderTempWav(
                            _currentMidiPath,
                            soundFontPath,
                            delegate(int value)
                            {
                                progress(Math.Min(80, Math.Max(0, (int)Math.Round(value * 0.80))));
                            });
                        progress(85);
                        SoundFontRenderer.ConvertWavToMp3(
                            tempWav,
                            dialog.FileName,
                            delegate(int value)
                            {
                                progress(85 + Math.Min(15, Math.Max(0, (int)Math.Round(value * 0.15))));
                            });
                        progress(100);
                    })) return;
                bool synced = AudioKaraokeLoader.SaveMidiSyncSidecar(_currentMidiPath, dialog.FileName, GetChordTracksFor(_currentMidiPath));
                TrialConversionLimiter.RegisterConverted("MP3", 1);
                MessageBox.Show(this, synced ? "MP3 creato con testo karaoke sincronizzato." : "MP3 creato.", "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Needs FFmpeg, which is checked before the save dialog so the user isn't asked for a file
        /// name in vain. No sync sidecar is written for video.
        /// </summary>
        private void ExportKaraokeVideo(object sender, EventArgs e)
        {
            if (!EnsureCanRender()) return;
            if (!TrialConversionLimiter.CanConvert(this, "MP4", 1)) return;
            if (string.IsNullOrWhiteSpace(SoundFontRenderer.FindFfmpeg()))
            {
                MessageBox.Show(this, "FFmpeg non trovato. Inserisci ffmpeg.exe nella cartella Tools\\FFmpeg del programma.", "Video Karaoke", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Esporta video karaoke Full HD";
                dialog.Filter = "Video MP4 (*.mp4)|*.mp4";
                dialog.FileName = Path.GetFileNameWithoutExtension(_currentMidiPath) + " Karaoke.mp4";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string soundFontPath = SoundFontPath;
                if (!RunWithProgress("Creazione MP4 Karaoke", "Creo il video karaoke Full HD...",
                    delegate(Action<int> progress)
                    {
                        KaraokeVideoExporter.ExportMidi(_currentMidiPath, soundFontPath, dialog.FileName, progress);
                    })) return;
                TrialConversionLimiter.RegisterConverted("MP4", 1);
                MessageBox.Show(this, "Video MP4 karaoke creato.", "Video Karaoke", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Checks preconditions, scans for files, asks the limiter for the full count, checks
        /// FFmpeg for MP3/MP4, confirms with the user, re-checks the SoundFont, then converts every
        /// file on the worker and reports the results.
        /// </summary>
        private void ConvertBatchFolder(object sender, EventArgs e)
        {
            if (!EnsureCanBatchRender()) return;
            string inputFolder = _batchFolder.Text.Trim();
            // Falls back to "MP3" if the combo has no selection.
            string format = (_batchFormat.SelectedItem ?? "MP3").ToString();
            string outputFolder = GetBatchOutputFolder();
            // Takes every file and keeps only MIDI/KAR extensions through IsMidiFile, sorted by
            // full path so the processing order and the report order are the same between runs.
            List<string> files = Directory.GetFiles(inputFolder, "*.*", _batchSubfolders.Checked ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(IsMidiFile)
                .OrderBy(p => p)
                .ToList();

            if (files.Count == 0)
            {
                MessageBox.Show(this, "Nella cartella scelta non ho trovato file MIDI/KAR.", "Conversione cartella", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The limiter is asked for every file found, before the user confirms, while
            // RegisterConverted later counts only the successful ones.
            if (!TrialConversionLimiter.CanConvert(this, format, files.Count)) return;

            // WAV needs only FluidSynth, which EnsureCanBatchRender already checked; MP3 and MP4
            // also go through FFmpeg.
            if (format == "MP3" || format == "MP4")
            {
                if (string.IsNullOrWhiteSpace(SoundFontRenderer.FindFfmpeg()))
                {
                    MessageBox.Show(this, "FFmpeg non trovato. Inserisci ffmpeg.exe nella cartella Tools\\FFmpeg del programma.", "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            DialogResult answer = MessageBox.Show(this,
                "Creo " + files.Count + " file " + format + " nella cartella:\r\n" + outputFolder +
                "\r\n\r\nPer WAV/MP3 verra' salvata anche la sincronizzazione karaoke .sabokar.",
                "Conversione cartella", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (answer != DialogResult.OK) return;

            int converted = 0;
            int failed = 0;
            string soundFontPath = SoundFontPath;
            // Made absolute so the report and the renderers get a full path. If GetFullPath
            // throws, the original text is kept and the File.Exists check below decides.
            try { soundFontPath = Path.GetFullPath(soundFontPath); } catch { }
            // Checked again because the file may have gone away while the earlier dialogs were
            // open.
            if (!File.Exists(soundFontPath))
            {
                MessageBox.Show(this,
                    "Il SoundFont scelto non esiste piu':\r\n" + soundFontPath,
                    "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // At most eight short messages are kept for the message box, while the report gets
            // every error with its full exception text.
            List<string> errors = new List<string>();
            // Filled on the worker thread and read again only after the progress dialog closes, so
            // the two threads never use it at the same time.
            List<string> report = new List<string>();
            report.Add("Report conversione MelraFen");
            report.Add("Data: " + DateTime.Now);
            report.Add("Cartella sorgente: " + inputFolder);
            report.Add("Cartella destinazione: " + outputFolder);
            report.Add("Formato: " + format);
            report.Add("SoundFont: " + soundFontPath);
            report.Add("FluidSynth: " + SoundFontRenderer.FindFluidSynth());
            report.Add("FFmpeg: " + SoundFontRenderer.FindFfmpeg());
            report.Add("");

            if (!RunWithProgress("Conversione cartella " + format, "Converto i file MIDI/KAR con SoundFont...",
                delegate(Action<int> progress)
                {
                    // Each file has its own try/catch so one failure doesn't stop the batch;
                    // RunWithProgress returns false only if something outside these blocks throws.
                    for (int i = 0; i < files.Count; i++)
                    {
                        string midiPath = files[i];
                        try
                        {
                            report.Add("[INIZIO] " + midiPath);
                            ConvertOneBatchFile(inputFolder, outputFolder, midiPath, format, soundFontPath, delegate(int inner)
                            {
                                // Overall percent is (file index + inner fraction) / file count.
                                // With 4 files, i = 1 and inner = 50, that is 1.5 / 4 × 100 =
                                // 37.5, which Math.Round turns into 38. The callback runs inside
                                // this iteration, so it always sees the current i.
                                int total = (int)Math.Round(((i + (inner / 100.0)) / files.Count) * 100.0);
                                progress(total);
                            });
                            converted++;
                            report.Add("[OK] " + midiPath);
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            if (errors.Count < 8) errors.Add(Path.GetFileName(midiPath) + ": " + ShortError(ex.Message));
                            report.Add("[ERRORE] " + midiPath);
                            report.Add(ex.ToString());
                        }
                        // After each file, success or not, the bar jumps to the end of that file's
                        // share; the second of four files gives 50.
                        progress((int)Math.Round(((i + 1) / (double)files.Count) * 100.0));
                    }
                })) return;

            // The report is written even when files failed; an empty path means writing it failed,
            // and it is then left out of the message.
            string reportPath = TryWriteBatchReport(outputFolder, report);
            TrialConversionLimiter.RegisterConverted(format, converted);
            string message = "Conversione completata.\r\nCreati: " + converted + "\r\nErrori: " + failed + "\r\n\r\nCartella:\r\n" + outputFolder;
            if (!string.IsNullOrWhiteSpace(reportPath)) message += "\r\n\r\nReport:\r\n" + reportPath;
            if (errors.Count > 0) message += "\r\n\r\nPrimi errori:\r\n" + string.Join("\r\n", errors.ToArray());
            MessageBox.Show(this, message, "Conversione cartella", MessageBoxButtons.OK, failed == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Mirrors the input's subfolder layout under the output root. For example, with input
        /// C:\Music\Kar, the file C:\Music\Kar\Pop\song.kar and format MP3, the relative folder is
        /// Pop and the result is &lt;output folder&gt;\Pop\song.mp3.
        /// </summary>
        private void ConvertOneBatchFile(string inputRoot, string outputRoot, string midiPath, string format, string soundFontPath, Action<int> progress)
        {
            // For a file directly in the input folder the relative path is just its name,
            // GetDirectoryName yields "", and the output goes straight into the output root.
            string relativeDir = Path.GetDirectoryName(MakeRelativePath(inputRoot, midiPath)) ?? "";
            string outputDir = Path.Combine(outputRoot, relativeDir);
            Directory.CreateDirectory(outputDir);
            string fileBase = Path.GetFileNameWithoutExtension(midiPath);

            if (format == "WAV")
            {
                string outputPath = Path.Combine(outputDir, fileBase + ".wav");
                SoundFontRenderer.RenderWav(midiPath, soundFontPath, outputPath, progress);
                AudioKaraokeLoader.SaveMidiSyncSidecar(midiPath, outputPath, GetChordTracksFor(midiPath));
            }
            else if (format == "MP3")
            {
                string outputPath = Path.Combine(outputDir, fileBase + ".mp3");
                string tempWav = SoundFontRenderer.RenderTempWav(midiPath, soundFontPath, delegate(int value)
                {
                    // This split is 0–80 for rendering and 80–100 for conversion, without the
                    // fixed 85 step of ExportMp3; conversion at 50 reports 80 + 10 = 90. Progress
                    // may be null here.
                    if (progress != null) progress(Math.Min(80, Math.Max(0, (int)Math.Round(value * 0.8))));
                });
                SoundFontRenderer.ConvertWavToMp3(tempWav, outputPath, delegate(int value)
                {
                    if (progress != null) progress(80 + Math.Min(20, Math.Max(0, (int)Math.Round(value * 0.2))));
                });
                AudioKaraokeLoader.SaveMidiSyncSidecar(midiPath, outputPath, GetChordTracksFor(midiPath));
            }
            else
            {
                string outputPath = Path.Combine(outputDir, fileBase + " Karaoke.mp4");
                KaraokeVideoExporter.ExportMidi(midiPath, soundFontPath, outputPath, progress);
            }
            // Marks this file's share as finished once all its outputs are written.
            if (progress != null) progress(100);
        }

        /// <summary>
        /// Shows a message for the first unmet condition and returns false. The current MIDI file
        /// is checked before the SoundFont.
        /// </summary>
        private bool EnsureCanRender()
        {
            if (string.IsNullOrWhiteSpace(_currentMidiPath) || !File.Exists(_currentMidiPath))
            {
                MessageBox.Show(this, "Seleziona o avvia prima un file MIDI/KAR.", "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (string.IsNullOrWhiteSpace(SoundFontPath) || !File.Exists(SoundFontPath))
            {
                MessageBox.Show(this, "Scegli prima un file SoundFont .sf2.", "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Besides a folder and a SoundFont, batch work also requires FluidSynth to be found;
        /// single exports don't check it here.
        /// </summary>
        private bool EnsureCanBatchRender()
        {
            if (string.IsNullOrWhiteSpace(_batchFolder.Text) || !Directory.Exists(_batchFolder.Text))
            {
                MessageBox.Show(this, "Scegli prima una cartella con file MIDI/KAR.", "Conversione cartella", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (string.IsNullOrWhiteSpace(SoundFontPath) || !File.Exists(SoundFontPath))
            {
                MessageBox.Show(this, "Scegli prima un file SoundFont .sf2.", "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (string.IsNullOrWhiteSpace(SoundFontRenderer.FindFluidSynth()))
            {
                MessageBox.Show(this, "FluidSynth non trovato. Inserisci fluidsynth.exe nella cartella Tools\\FluidSynth del programma.", "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gives three lines: the FluidSynth path or a not-found note, the FFmpeg path or a note
        /// that MP3 is unavailable, and a fixed engine label.
        /// </summary>
        private string BuildEngineText()
        {
            string fluid = SoundFontRenderer.FindFluidSynth();
            string ffmpeg = SoundFontRenderer.FindFfmpeg();
            return "FluidSynth: " + (string.IsNullOrWhiteSpace(fluid) ? "non trovato" : fluid) + "\r\n" +
                   "FFmpeg: " + (string.IsNullOrWhiteSpace(ffmpeg) ? "non trovato, MP3 non disponibile" : ffmpeg) + "\r\n" +
                   "Motore SF2: Batch diagnostica 2 - 2026-06-06 11:35";
        }

        /// <summary>
        /// Runs the action on the progress dialog's worker and hands it a callback that clamps
        /// values to 0–100 and passes them to ReportProgress. An exception is caught into error
        /// instead of being left to the worker. ShowDialog blocks until the work ends and the
        /// dialog closes itself; a stored error is then shown and false is returned.
        /// </summary>
        private bool RunWithProgress(string title, string message, Action<Action<int>> action)
        {
            using (ProgressForm form = new ProgressForm(title, message))
            {
                Exception error = null;
                // Must come before ShowDialog, because the work starts from the dialog's Shown
                // event.
                form.StartWork(delegate(BackgroundWorker worker)
                {
                    try
                    {
                        action(delegate(int value)
                        {
                            // Clamped so stray values, such as 120 or -5, never push
                            // ProgressBar.Value out of range.
                            worker.ReportProgress(Math.Max(0, Math.Min(100, value)));
                        });
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });
                form.ShowDialog(this);
                if (error != null)
                {
                    MessageBox.Show(this, error.Message, "SoundFont", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Default size is 82×28; callers widen it for longer captions.
        /// </summary>
        private Button MakeButton(string text)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = 82;
            button.Height = 28;
            button.Margin = new Padding(4, 4, 0, 4);
            AppTheme.StyleButton(button, false);
            return button;
        }

        /// <summary>
        /// Gives a fixed-width caption for the flow panel, vertically centred to line up with the
        /// combo beside it.
        /// </summary>
        private static Label MakeLabel(string text, int width)
        {
            Label label = new Label();
            label.Text = text;
            label.Width = width;
            label.Height = 26;
            label.Margin = new Padding(0, 2, 0, 2);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.ForeColor = AppTheme.TextPrimary;
            return label;
        }

        /// <summary>
        /// Uses the current MIDI file's folder when that file exists, otherwise the user's My Music
        /// folder. GetDirectoryName returns null for a root path, which becomes "".
        /// </summary>
        private string GetInitialBatchFolder()
        {
            if (!string.IsNullOrWhiteSpace(_currentMidiPath) && File.Exists(_currentMidiPath))
                return Path.GetDirectoryName(_currentMidiPath) ?? "";
            return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        }

        private string GetBatchOutputFolder()
        {
            string inputFolder = _batchFolder.Text.Trim();
            // An empty result tells OpenBatchOutputFolder there is nothing to open.
            if (string.IsNullOrWhiteSpace(inputFolder)) return "";
            // The output folder sits beside the input folder, not inside it. For example,
            // C:\Music\Kar with MP3 gives C:\Music\Kar - MelraFen MP3, so a recursive scan never
            // walks into generated files. GetParent returns null for a drive root, and then the
            // input folder itself is used as the parent.
            string parent = Directory.GetParent(inputFolder) == null ? inputFolder : Directory.GetParent(inputFolder).FullName;
            string name = new DirectoryInfo(inputFolder).Name;
            // The format is part of the folder name, so WAV, MP3 and MP4 batches of the same input
            // go to separate folders.
            string format = (_batchFormat.SelectedItem ?? "MP3").ToString();
            return Path.Combine(parent, name + " - MelraFen " + format);
        }

        /// <summary>
        /// Matches .mid, .midi and .kar regardless of case, so SONG.KAR is accepted.
        /// </summary>
        private static bool IsMidiFile(string path)
        {
            string ext = Path.GetExtension(path);
            return string.Equals(ext, ".mid", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ext, ".midi", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ext, ".kar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the relative path with Uri. The root needs a trailing separator, or
        /// MakeRelativeUri would treat its last segment as a file and put the folder name into the
        /// result. C:\Music\Kar\ against C:\Music\Kar\Pop\a.kar gives Pop/a.kar, which is unescaped
        /// (%20 back to spaces) and turned into Pop\a.kar.
        /// </summary>
        private static string MakeRelativePath(string root, string path)
        {
            Uri rootUri = new Uri(AppendSlash(Path.GetFullPath(root)));
            Uri pathUri = new Uri(Path.GetFullPath(path));
            return Uri.UnescapeDataString(rootUri.MakeRelativeUri(pathUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        private static string AppendSlash(string path)
        {
            // Leaves a path that already ends in the separator unchanged, so it never ends with a
            // doubled separator.
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Turns an exception message into one line for the summary: line breaks become spaces,
        /// runs of spaces shrink to one, and text over 260 characters is cut with "...". Empty or
        /// blank messages become a fixed placeholder.
        /// </summary>
        private static string ShortError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "errore sconosciuto";
            string clean = message.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
            while (clean.Contains("  ")) clean = clean.Replace("  ", " ");
            if (clean.Length > 260) clean = clean.Substring(0, 260) + "...";
            return clean;
        }

        /// <summary>
        /// Returns a copy of the provider's list, or null when there is no provider, no path, an
        /// empty or null result, or an exception, so a provider failure never stops the sidecar
        /// from being saved. In batch runs it is called from the worker thread.
        /// </summary>
        private List<int> GetChordTracksFor(string midiPath)
        {
            if (ChordTracksProvider == null || string.IsNullOrWhiteSpace(midiPath)) return null;
            try
            {
                var tracks = ChordTracksProvider(midiPath);
                return tracks != null && tracks.Count > 0 ? new List<int>(tracks) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the report as UTF-8 and returns its path, or "" on any failure, so a report
        /// problem never replaces the conversion summary.
        /// </summary>
        private static string TryWriteBatchReport(string outputFolder, List<string> report)
        {
            try
            {
                // The report goes in the output folder's parent, next to that folder. For example,
                // C:\Music\Report conversione MelraFen - Kar - MelraFen MP3.txt.
                string parent = Directory.GetParent(outputFolder) == null ? outputFolder : Directory.GetParent(outputFolder).FullName;
                // Makes sure the parent folder exists before the file is written.
                Directory.CreateDirectory(parent);
                string folderName = new DirectoryInfo(outputFolder).Name;
                string reportPath = Path.Combine(parent, "Report conversione MelraFen - " + folderName + ".txt");
                File.WriteAllLines(reportPath, report.ToArray(), Encoding.UTF8);
                return reportPath;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Does nothing when no one has subscribed.
        /// </summary>
        private void RaiseSettingsChanged()
        {
            if (SettingsChanged != null) SettingsChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Modal dialog that owns one BackgroundWorker, shows its progress, and closes itself with
        /// DialogResult.OK when the work ends, whether or not the work threw. Callers must find
        /// failures on their own, as RunWithProgress does.
        /// </summary>
        private sealed class ProgressForm : Form
        {
            private readonly Label _message = new Label();
            private readonly ProgressBar _bar = new ProgressBar();
            private readonly Label _percent = new Label();
            private readonly BackgroundWorker _worker = new BackgroundWorker();

            public ProgressForm(string title, string message)
            {
                Text = title;
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                // With no control box, and Alt+F4 refused while the worker runs, the user can't
                // close the dialog, so it stays up until the worker completes.
                ControlBox = false;
                FormClosing += delegate(object sender, FormClosingEventArgs e) { if (_worker.IsBusy) e.Cancel = true; };
                ClientSize = new Size(420, 112);
                BackColor = AppTheme.AppBackground;

                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.Padding = new Padding(14);
                root.RowCount = 3;
                root.ColumnCount = 1;
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
                Controls.Add(root);

                _message.Dock = DockStyle.Fill;
                _message.Text = message;
                _message.TextAlign = ContentAlignment.MiddleLeft;
                _message.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
                _message.ForeColor = AppTheme.TextPrimary;
                root.Controls.Add(_message, 0, 0);

                _bar.Dock = DockStyle.Fill;
                _bar.Minimum = 0;
                _bar.Maximum = 100;
                root.Controls.Add(_bar, 0, 1);

                _percent.Dock = DockStyle.Fill;
                _percent.Text = "0%";
                _percent.TextAlign = ContentAlignment.MiddleRight;
                root.Controls.Add(_percent, 0, 2);

                // ProgressChanged and RunWorkerCompleted run on the thread that called
                // RunWorkerAsync, here the UI thread through Shown, so the handlers can touch
                // controls directly.
                _worker.WorkerReportsProgress = true;
                _worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
                {
                    SetProgress(e.ProgressPercentage);
                };
                // By the time this runs the worker is no longer busy, so the FormClosing check
                // lets Close go through.
                _worker.RunWorkerCompleted += delegate
                {
                    DialogResult = DialogResult.OK;
                    Close();
                };
            }

            /// <summary>
            /// The job is passed as the RunWorkerAsync argument and started only when the dialog is
            /// shown, so completion can never try to close a form that isn't displayed yet.
            /// </summary>
            public void StartWork(Action<BackgroundWorker> work)
            {
                Shown += delegate { _worker.RunWorkerAsync(work); };
                _worker.DoWork += delegate(object sender, DoWorkEventArgs e)
                {
                    Action<BackgroundWorker> job = e.Argument as Action<BackgroundWorker>;
                    // The job gets the worker itself so it can call ReportProgress.
                    if (job != null) job(_worker);
                };
            }

            /// <summary>
            /// Clamps again before setting the bar, since ProgressBar.Value throws outside Minimum
            /// to Maximum.
            /// </summary>
            private void SetProgress(int value)
            {
                value = Math.Max(0, Math.Min(100, value));
                _bar.Value = value;
                _percent.Text = value + "%";
            }
        }
    }
}
