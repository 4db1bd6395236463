/*
 * Runs the main form's folder browser and playlist. Folder trees are walked with explicit stacks
 * that skip folders whose listing cannot be loaded. Names, and optionally MIDI/KAR lyric text, are
 * matched against the search box. Both list boxes are owner-drawn with small vector icons. Files
 * reach the playlist through AddPlaylistPath, which filters by type, can swap a psalm-archive text
 * file for a same-named prayer document, and applies custom names. The today's-psalm feature asks
 * LiturgicalCalendar for a date description, scores every prayer file under the archive by
 * normalized name, and inserts a good enough match before the first Gospel acclamation entry;
 * NormalizeSearchText is shared by all these comparisons, so both sides of each must go through
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Fills _folderFiles with recursive search results under root. Name matches (folders and
        /// supported files) are listed first, then files that matched only by lyric text. Both
        /// lists are fully built before anything is added, so this grouping holds whatever order
        /// the walk produces. A blank filter makes every name match.
        /// </summary>
        private void AddRecursiveFolderSearchResults(string root, string filter)
        {
            List<object> exactNameMatches = new List<object>();
            List<object> karaokeTextMatches = new List<object>();
            // Read once so the option cannot change partway through a long walk.
            bool searchInsideText = _folderSearchInsideText;

            // Folders are tested on their full name; the enumerator yields root itself first, so
            // root can also appear as a match.
            foreach (string dir in SafeEnumerateDirectories(root))
            {
                string name = Path.GetFileName(dir);
                if (MatchesFilter(name, filter))
                {
                    exactNameMatches.Add(new FolderItem(MakeRelativeDisplayName(root, dir), dir));
                }
            }

            foreach (string file in SafeEnumerateFiles(root))
            {
                // Files are tested without their extension, so typing "kar" does not match every
                // .kar file by extension alone.
                string name = Path.GetFileNameWithoutExtension(file);
                if (!IsSupportedFile(file)) continue;

                if (MatchesFilter(name, filter))
                {
                    exactNameMatches.Add(new PlaylistItem(file, MakeRelativeDisplayName(root, file)));
                    // A name match skips the text search, so a file is never listed in both
                    // groups.
                    continue;
                }

                if (searchInsideText && MatchesKaraokeTextSearch(file, filter))
                {
                    // Shown relative to root, e.g. root C:\Songs and file C:\Songs\Rock\a.kar
                    // display as "Rock\a.kar  [testo]".
                    karaokeTextMatches.Add(new PlaylistItem(file, MakeRelativeDisplayName(root, file) + "  [testo]"));
                }
            }

            foreach (object item in exactNameMatches) _folderFiles.Items.Add(item);
            foreach (object item in karaokeTextMatches) _folderFiles.Items.Add(item);
        }

        // Navigazione cartelle piu prudente con Unita di rete/NAS lente o disconnesse.
        // Non usiamo Directory.EnumerateDirectories/EnumerateFiles direttamente perche,
        // se la spina della rete viene tolta durante l'enumerazione, .NET puo sollevare
        // IOException/OperationCanceledException anche fuori dai catch usuali.
        private static IEnumerable<string> SafeEnumerateDirectories(string root)
        {
            // Depth-first, pre-order walk with an explicit stack. Each folder is yielded before
            // its own listing is attempted, so an unreadable folder still appears but contributes
            // no children. The stopping rule is the loaded flag from SafeGetFileSystemEntries; its
            // contents are used only when loaded is true.
            Stack<string> stack = new Stack<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            stack.Push(root);

            while (stack.Count > 0)
            {
                string current = stack.Pop();
                // Case-insensitive set stops a folder that is reached twice from being yielded or
                // expanded again.
                if (!seen.Add(current)) continue;

                yield return current;

                bool loaded = false;
                string[] dirs = SafeGetFileSystemEntries(current, true, out loaded);
                if (!loaded) continue;

                // Pushed in reverse so the first listed child is popped first: [A, B, C] is pushed
                // C, B, A, and A comes out next.
                for (int i = dirs.Length - 1; i >= 0; i--)
                {
                    string dir = dirs[i];
                    if (!string.IsNullOrWhiteSpace(dir)) stack.Push(dir);
                }
            }
        }

        private static IEnumerable<string> SafeEnumerateFiles(string root)
        {
            // Same stack walk, but it yields files. For each folder, its subfolders are pushed
            // first and then its own files are yielded, sorted case-insensitively. As a result, a
            // folder's files come out before any file in its subfolders.
            Stack<string> stack = new Stack<string>();
            HashSet<string> seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            stack.Push(root);

            while (stack.Count > 0)
            {
                string current = stack.Pop();
                if (!seenDirs.Add(current)) continue;

                bool dirsLoaded = false;
                string[] dirs = SafeGetFileSystemEntries(current, true, out dirsLoaded);
                if (dirsLoaded)
                {
                    for (int i = dirs.Length - 1; i >= 0; i--)
                    {
                        string dir = dirs[i];
                        if (!string.IsNullOrWhiteSpace(dir)) stack.Push(dir);
                    }
                }

                bool filesLoaded = false;
                string[] files = SafeGetFileSystemEntries(current, false, out filesLoaded);
                // Subfolders were already pushed above, so a folder whose file list fails is still
                // descended into.
                if (!filesLoaded) continue;

                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string file in files)
                {
                    if (!string.IsNullOrWhiteSpace(file)) yield return file;
                }
            }
        }

        /// <summary>
        /// Builds a display path relative to root, e.g. root "C:\Music" or "C:\Music\" with path
        /// "C:\Music\Lodi\a.mid" gives "Lodi\a.mid". A path outside root falls back to its bare
        /// file name, and so does root itself.
        /// </summary>
        private static string MakeRelativeDisplayName(string root, string path)
        {
            // Trimming then adding exactly one separator makes both root spellings behave alike,
            // and keeps "C:\Music2\x" from matching root "C:\Music".
            string rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                return path.Substring(rootWithSeparator.Length);
            }
            return Path.GetFileName(path);
        }

        /// <summary>
        /// A blank or whitespace filter matches everything. Otherwise this is a case-insensitive
        /// substring test, with a null name treated as empty.
        /// </summary>
        private static bool MatchesFilter(string name, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            return (name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only .mid and .kar lyrics are searched. Every search term must occur somewhere in the
        /// normalized lyric text, in any order. For example, "Santo, santo!" reduces to the single
        /// term "SANTO".
        /// </summary>
        private bool MatchesKaraokeTextSearch(string path, string filter)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".mid" && ext != ".kar") return false;

            string[] terms = GetSearchTerms(filter);
            // A filter made only of one-letter words yields no terms, so no file can match by
            // text.
            if (terms.Length == 0) return false;

            // The haystack and the terms are both normalized, so accents, apostrophes and
            // punctuation on either side do not block a match.
            string haystack = GetSearchableKaraokeText(path);
            if (string.IsNullOrWhiteSpace(haystack)) return false;

            for (int i = 0; i < terms.Length; i++)
            {
                if (haystack.IndexOf(terms[i], StringComparison.OrdinalIgnoreCase) < 0) return false;
            }

            return true;
        }

        /// <summary>
        /// Normalizes, splits on spaces, drops one-character terms and removes case-insensitive
        /// duplicates. For example, "è la Pace" becomes "E LA PACE", which gives ["LA", "PACE"].
        /// </summary>
        private static string[] GetSearchTerms(string filter)
        {
            string normalized = NormalizeSearchText(filter);
            if (string.IsNullOrWhiteSpace(normalized)) return new string[0];

            string[] rawTerms = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return rawTerms
                .Where(t => t.Length > 1)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Returns a file's lyric lines joined and normalized. The result is cached per path
        /// together with the file's last-write time, so repeated searches re-parse a MIDI file only
        /// after it changes. The reader is the shared _reader, and the cache is the form's
        /// _karaokeTextSearchCache.
        /// </summary>
        private string GetSearchableKaraokeText(string path)
        {
            try
            {
                DateTime writeUtc = File.GetLastWriteTimeUtc(path);
                Tuple<DateTime, string> cached;
                // An entry whose timestamp differs from the file's current one is ignored and
                // rebuilt below.
                if (_karaokeTextSearchCache.TryGetValue(path, out cached) && cached.Item1 == writeUtc)
                {
                    return cached.Item2;
                }

                MidiSong song = _reader.Read(path);
                StringBuilder builder = new StringBuilder();
                if (song != null && song.Lines != null)
                {
                    foreach (LyricLine line in song.Lines)
                    {
                        if (line == null || string.IsNullOrWhiteSpace(line.Text)) continue;
                        // The leading space keeps the last word of one line from fusing with the
                        // first word of the next.
                        builder.Append(' ').Append(line.Text);
                    }
                }

                string normalized = NormalizeSearchText(builder.ToString());
                _karaokeTextSearchCache[path] = Tuple.Create(writeUtc, normalized);
                return normalized;
            }
            catch
            {
                // Any failure stores an empty entry and returns "", which the caller treats as no
                // match. The MinValue stamp will not equal the file's write time on the next
                // lookup, so the file is tried again on a later search.
                _karaokeTextSearchCache[path] = Tuple.Create(DateTime.MinValue, "");
                return "";
            }
        }

        /// <summary>
        /// Owner-draw handler for the folder list. It draws an alternating row background, a left
        /// accent bar when selected, an icon chosen by item kind, then the name with an end
        /// ellipsis. Any item that is not a FolderItem is cast to PlaylistItem.
        /// </summary>
        private void DrawFolderFileItem(object sender, DrawItemEventArgs e)
        {
            // An index of -1 arrives when there is nothing to draw.
            if (e.Index < 0) return;
            object raw = _folderFiles.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            // Even rows use the list's own background and odd rows use the theme's alternate
            // colour; selection overrides both.
            Color bg = selected ? AppTheme.ListSelection : (e.Index % 2 == 0 ? _folderFiles.BackColor : AppTheme.ListAlternate);
            Color fg = selected ? AppTheme.ListSelectionText : _folderFiles.ForeColor;

            using (SolidBrush bgBrush = new SolidBrush(bg)) e.Graphics.FillRectangle(bgBrush, e.Bounds);
            // A 3-pixel accent strip on the left marks the selected row in addition to the fill
            // colour.
            if (selected)
            {
                using (SolidBrush focus = new SolidBrush(AppTheme.AccentHot))
                    e.Graphics.FillRectangle(focus, e.Bounds.Left, e.Bounds.Top, 3, e.Bounds.Height);
            }

            Rectangle iconRect = new Rectangle(e.Bounds.Left + 5, e.Bounds.Top + 4, 18, 15);
            FolderItem folder = raw as FolderItem;
            if (folder != null)
            {
                // The up-arrow icon is chosen by display text: any folder item named exactly this,
                // ignoring case, gets it.
                if (string.Equals(folder.Name, "Cartella superiore", StringComparison.OrdinalIgnoreCase))
                {
                    DrawParentFolderIcon(e.Graphics, iconRect);
                }
                else
                {
                    DrawFolderIcon(e.Graphics, iconRect);
                }
            }
            else
            {
                PlaylistItem file = (PlaylistItem)raw;
                DrawFileIcon(e.Graphics, iconRect, file.Path);
            }

            string text = raw is FolderItem ? ((FolderItem)raw).Name : ((PlaylistItem)raw).Name;
            // Text starts 30 px in, clear of the 18-px icon placed at offset 5.
            Rectangle textRect = new Rectangle(e.Bounds.Left + 30, e.Bounds.Top, e.Bounds.Width - 32, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, text, _folderFiles.Font, textRect, fg, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Same layout as DrawFolderFileItem but for playlist entries. Entries that are not
        /// PlaylistItem are left undrawn. The icon sits one pixel lower and the text slightly
        /// further right than in the folder list.
        /// </summary>
        private void DrawPlaylistItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            PlaylistItem item = _playlist.Items[e.Index] as PlaylistItem;
            if (item == null) return;

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color bg = selected ? AppTheme.ListSelection : (e.Index % 2 == 0 ? _playlist.BackColor : AppTheme.ListAlternate);
            Color fg = selected ? AppTheme.ListSelectionText : _playlist.ForeColor;

            using (SolidBrush bgBrush = new SolidBrush(bg)) e.Graphics.FillRectangle(bgBrush, e.Bounds);
            if (selected)
            {
                using (SolidBrush focus = new SolidBrush(AppTheme.AccentHot))
                    e.Graphics.FillRectangle(focus, e.Bounds.Left, e.Bounds.Top, 3, e.Bounds.Height);
            }

            Rectangle iconRect = new Rectangle(e.Bounds.Left + 5, e.Bounds.Top + 5, 18, 15);
            DrawFileIcon(e.Graphics, iconRect, item.Path);

            Rectangle textRect = new Rectangle(e.Bounds.Left + 31, e.Bounds.Top, e.Bounds.Width - 34, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, item.Name, _playlist.Font, textRect, fg, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Picks an icon by extension, taking the first branch that matches: MIDI/KAR, then
        /// mp3/wav/wma, then video, then a prayer document or .txt, and otherwise a generic sheet.
        /// </summary>
        private static void DrawFileIcon(Graphics g, Rectangle r, string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".mid" || ext == ".kar")
            {
                DrawMusicIcon(g, r);
            }
            else if (ext == ".mp3" || ext == ".wav" || ext == ".wma")
            {
                DrawAudioIcon(g, r);
            }
            else if (IsVideoFile(path))
            {
                DrawVideoIcon(g, r);
            }
            else if (PrayerDocument.IsPrayerFile(path) || IsTextPrayerFile(path))
            {
                DrawPrayerIcon(g, r);
            }
            else
            {
                DrawGenericFileIcon(g, r);
            }
        }

        /// <summary>
        /// All coordinates are relative to r: a narrow tab across the top half-width, the body
        /// below it, and an outline from the tab's midline down.
        /// </summary>
        private static void DrawFolderIcon(Graphics g, Rectangle r)
        {
            using (SolidBrush folder = new SolidBrush(Color.FromArgb(235, 190, 70)))
            using (SolidBrush top = new SolidBrush(Color.FromArgb(255, 215, 90)))
            using (Pen outline = new Pen(Color.FromArgb(170, 125, 35)))
            {
                g.FillRectangle(folder, r.Left + 1, r.Top + 1, r.Width / 2, 5);
                g.FillRectangle(top, r.Left, r.Top + 5, r.Width, r.Height - 5);
                g.DrawRectangle(outline, r.Left, r.Top + 3, r.Width - 1, r.Height - 4);
            }
        }

        /// <summary>
        /// Draws the folder, then an upward arrow over its centre. The arrow is a shaft from 3 px
        /// above the bottom to 4 px below the top, plus two 4-px diagonals forming the head.
        /// </summary>
        private static void DrawParentFolderIcon(Graphics g, Rectangle r)
        {
            DrawFolderIcon(g, r);
            using (Pen arrow = new Pen(Color.FromArgb(25, 95, 165), 2))
            {
                arrow.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                arrow.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                int x = r.Left + r.Width / 2;
                int ytop = r.Top + 4;
                int ybottom = r.Bottom - 3;
                g.DrawLine(arrow, x, ybottom, x, ytop);
                g.DrawLine(arrow, x, ytop, x - 4, ytop + 4);
                g.DrawLine(arrow, x, ytop, x + 4, ytop + 4);
            }
        }

        /// <summary>
        /// Eighth note: a stem at 11 px, a flag running to the top-right, and a filled oval head at
        /// the lower left.
        /// </summary>
        private static void DrawMusicIcon(Graphics g, Rectangle r)
        {
            using (Pen p = new Pen(Color.FromArgb(30, 70, 170), 2))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(30, 70, 170)))
            {
                g.DrawLine(p, r.Left + 11, r.Top + 1, r.Left + 11, r.Bottom - 4);
                g.DrawLine(p, r.Left + 11, r.Top + 1, r.Right - 2, r.Top + 4);
                g.FillEllipse(b, r.Left + 2, r.Bottom - 7, 9, 6);
            }
        }

        /// <summary>
        /// A six-point speaker shape plus two concentric arcs from -45° to 45°, so the waves open
        /// to the right.
        /// </summary>
        private static void DrawAudioIcon(Graphics g, Rectangle r)
        {
            using (SolidBrush speaker = new SolidBrush(Color.FromArgb(35, 135, 205)))
            using (Pen p = new Pen(Color.FromArgb(35, 135, 205), 2))
            {
                Point[] pts = new Point[] {
                    new Point(r.Left + 2, r.Top + 6), new Point(r.Left + 6, r.Top + 6), new Point(r.Left + 11, r.Top + 2),
                    new Point(r.Left + 11, r.Bottom - 2), new Point(r.Left + 6, r.Bottom - 6), new Point(r.Left + 2, r.Bottom - 6)
                };
                g.FillPolygon(speaker, pts);
                g.DrawArc(p, r.Left + 9, r.Top + 4, 7, 8, -45, 90);
                g.DrawArc(p, r.Left + 11, r.Top + 1, 9, 14, -45, 90);
            }
        }

        /// <summary>
        /// Dark frame with 2-px perforations every 5 px down both edges and a light play triangle.
        /// With the 15-px height both lists use, the loop places holes at offsets 3 and 8.
        /// </summary>
        private static void DrawVideoIcon(Graphics g, Rectangle r)
        {
            using (SolidBrush film = new SolidBrush(Color.FromArgb(70, 70, 85)))
            using (SolidBrush hole = new SolidBrush(Color.FromArgb(230, 230, 235)))
            using (SolidBrush play = new SolidBrush(Color.FromArgb(245, 245, 245)))
            using (Pen border = new Pen(Color.FromArgb(45, 45, 55)))
            {
                g.FillRectangle(film, r.Left + 1, r.Top + 1, r.Width - 2, r.Height - 2);
                g.DrawRectangle(border, r.Left + 1, r.Top + 1, r.Width - 3, r.Height - 3);
                for (int y = r.Top + 3; y < r.Bottom - 2; y += 5)
                {
                    g.FillRectangle(hole, r.Left + 3, y, 2, 2);
                    g.FillRectangle(hole, r.Right - 5, y, 2, 2);
                }
                Point[] tri = new Point[] { new Point(r.Left + 8, r.Top + 4), new Point(r.Left + 8, r.Bottom - 4), new Point(r.Right - 5, r.Top + r.Height / 2) };
                g.FillPolygon(play, tri);
            }
        }

        /// <summary>
        /// White sheet inset 3 px each side, with a shaded folded corner at the top-right and two
        /// short text strokes.
        /// </summary>
        private static void DrawPrayerIcon(Graphics g, Rectangle r)
        {
            using (SolidBrush paper = new SolidBrush(Color.White))
            using (SolidBrush corner = new SolidBrush(Color.FromArgb(215, 225, 245)))
            using (Pen border = new Pen(Color.FromArgb(80, 105, 150)))
            using (Pen lines = new Pen(Color.FromArgb(80, 105, 150), 1))
            {
                Rectangle sheet = new Rectangle(r.Left + 3, r.Top + 1, r.Width - 6, r.Height - 2);
                g.FillRectangle(paper, sheet);
                g.DrawRectangle(border, sheet);
                Point[] fold = new Point[] { new Point(sheet.Right - 5, sheet.Top), new Point(sheet.Right, sheet.Top + 5), new Point(sheet.Right - 5, sheet.Top + 5) };
                g.FillPolygon(corner, fold);
                g.DrawLine(lines, sheet.Left + 3, sheet.Top + 6, sheet.Right - 3, sheet.Top + 6);
                g.DrawLine(lines, sheet.Left + 3, sheet.Top + 10, sheet.Right - 5, sheet.Top + 10);
            }
        }

        /// <summary>
        /// Plain grey sheet; used for any extension that DrawFileIcon does not recognise.
        /// </summary>
        private static void DrawGenericFileIcon(Graphics g, Rectangle r)
        {
            using (SolidBrush paper = new SolidBrush(Color.FromArgb(245, 245, 245)))
            using (Pen border = new Pen(Color.FromArgb(120, 120, 120)))
            {
                Rectangle sheet = new Rectangle(r.Left + 4, r.Top + 1, r.Width - 7, r.Height - 2);
                g.FillRectangle(paper, sheet);
                g.DrawRectangle(border, sheet);
            }
        }

        /// <summary>
        /// Moves up one level. At a drive root GetParent returns null and nothing changes, so the
        /// saved state stays consistent with the listing.
        /// </summary>
        private void GoParentFolder()
        {
            DirectoryInfo parent = Directory.GetParent(_currentFolder);
            if (parent == null) return;
            _currentFolder = parent.FullName;
            RefreshFolderFiles();
            SaveState();
        }

        /// <summary>
        /// The action depends on the selection. A folder is opened and replaces _currentFolder; a
        /// file is appended to the playlist. Both cases persist state, and an empty selection does
        /// nothing.
        /// </summary>
        private void AddSelectedFolderFile()
        {
            FolderItem folder = _folderFiles.SelectedItem as FolderItem;
            if (folder != null)
            {
                _currentFolder = folder.Path;
                RefreshFolderFiles();
                SaveState();
                return;
            }

            PlaylistItem item = _folderFiles.SelectedItem as PlaylistItem;
            if (item == null) return;
            AddPlaylistPath(item.Path);
            SaveState();
        }

        /// <summary>
        /// With an active search, this adds every file result currently listed, including
        /// lyric-text matches, and skips folder entries. Without a search, it adds only the current
        /// folder's own supported files, not those in subfolders. The counters count attempts,
        /// since AddPlaylistPath can still reject a path.
        /// </summary>
        private void AddAllCurrentFolderFiles()
        {
            if (!Directory.Exists(_currentFolder)) return;

            string filter = (_folderSearch.Text ?? "").Trim();
            if (filter.Length > 0)
            {
                // Se la ricerca e attiva, "Aggiungi tutti" aggiunge i risultati filtrati,
                // anche quelli trovati dentro il testo dei MIDI.
                int addedFiltered = 0;
                foreach (object raw in _folderFiles.Items)
                {
                    PlaylistItem item = raw as PlaylistItem;
                    if (item == null) continue;
                    AddPlaylistPath(item.Path);
                    addedFiltered++;
                }
                if (addedFiltered > 0) SaveState();
                return;
            }

            // Top level only, unlike the recursive search results, and sorted with the default
            // comparer.
            string[] files = Directory.GetFiles(_currentFolder, "*.*");
            Array.Sort(files);
            int added = 0;
            foreach (string file in files)
            {
                if (!IsSupportedFile(file)) continue;
                AddPlaylistPath(file);
                added++;
            }
            if (added > 0) SaveState();
        }

        /// <summary>
        /// The single path by which files enter the playlist. It rejects missing or unsupported
        /// files, applies PreferPsalmMilevanPrayer, and then names the item: a non-blank stored
        /// custom name wins, otherwise GetDisplayNameForPath is used (which can return null). The
        /// new item is selected only if nothing was selected before.
        /// </summary>
        private void AddPlaylistPath(string path)
        {
            if (!File.Exists(path) || !IsSupportedFile(path)) return;
            path = PreferPsalmMilevanPrayer(path);
            string customName;
            // The custom-name lookup uses the path after substitution.
            if (_customNames.TryGetValue(path, out customName) && !string.IsNullOrWhiteSpace(customName))
            {
                _playlist.Items.Add(new PlaylistItem(path, customName, true));
            }
            else
            {
                _playlist.Items.Add(new PlaylistItem(path, GetDisplayNameForPath(path)));
            }
            if (_playlist.SelectedIndex < 0) _playlist.SelectedIndex = _playlist.Items.Count - 1;
        }

        /// <summary>
        /// For a .txt file inside the psalm archive, returns the same folder and base name with the
        /// prayer-document extension, but only if that file exists. Every other path, and a .txt
        /// with no counterpart, is returned unchanged.
        /// </summary>
        private string PreferPsalmMilevanPrayer(string path)
        {
            if (!IsTextPrayerFile(path)) return path;
            if (!IsInsidePsalmArchive(path)) return path;

            string milevanPath = Path.ChangeExtension(path, ".dommipray");
            return File.Exists(milevanPath) ? milevanPath : path;
        }

        /// <summary>
        /// Compares the full path against the configured PsalmArchiveFolder plus a trailing
        /// separator, so a sibling folder sharing the prefix does not count. Any path error gives
        /// false.
        /// </summary>
        private bool IsInsidePsalmArchive(string path)
        {
            try
            {
                string archive = Path.GetFullPath(PsalmArchiveFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(archive, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false only when no psalm is found. The cases are checked in order: the exact
        /// path is already listed (nothing changes), a same-named .txt entry exists (replaced in
        /// place), or otherwise the psalm is inserted before the Gospel acclamation or appended.
        /// notify only controls the message boxes; saving happens either way.
        /// </summary>
        private bool InsertTodayPsalmIntoPlaylist(bool notify)
        {
            string psalmPath = FindTodayPsalmPath();
            if (string.IsNullOrWhiteSpace(psalmPath))
            {
                if (notify) MessageBox.Show(this, "Non ho trovato un salmo corrispondente alla data liturgica di oggi.", "Salmi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // Path comparison ignores case, matching the Windows-style paths used throughout.
            foreach (object raw in _playlist.Items)
            {
                PlaylistItem item = raw as PlaylistItem;
                if (item != null && string.Equals(item.Path, psalmPath, StringComparison.OrdinalIgnoreCase))
                {
                    if (notify) MessageBox.Show(this, "Il salmo di oggi e gia presente nella playlist.", "Salmi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
            }

            int oldTextIndex = FindExistingPsalmTextIndex(psalmPath);
            if (oldTextIndex >= 0)
            {
                // Replacing in place keeps the old entry's slot, so the rest of the playlist order
                // is untouched.
                _playlist.Items[oldTextIndex] = new PlaylistItem(psalmPath, "Salmo - " + GetDisplayNameForPath(psalmPath));
                _playlist.SelectedIndex = oldTextIndex;
                if (notify) MessageBox.Show(this, "Ho sostituito il vecchio salmo TXT con la versione MilevanPrayer.", "Salmi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                SaveState();
                return true;
            }

            int insertAt = FindGospelAcclamationIndex();
            PlaylistItem psalmItem = new PlaylistItem(psalmPath, "Salmo - " + GetDisplayNameForPath(psalmPath));
            if (insertAt >= 0)
                _playlist.Items.Insert(insertAt, psalmItem);
            else
                _playlist.Items.Add(psalmItem);

            if (_playlist.SelectedIndex < 0) _playlist.SelectedIndex = 0;
            if (notify)
            {
                string where = insertAt >= 0 ? "prima dell'acclamazione al Vangelo" : "in fondo alla playlist";
                MessageBox.Show(this, "Ho inserito il salmo di oggi " + where + ".", "Salmi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            SaveState();
            return true;
        }

        /// <summary>
        /// Finds a .txt playlist entry in the same folder, with the same base name as psalmPath,
        /// ignoring case. Returns -1 if there is none, or if psalmPath has no folder or base name.
        /// </summary>
        private int FindExistingPsalmTextIndex(string psalmPath)
        {
            string dir = Path.GetDirectoryName(psalmPath);
            string baseName = Path.GetFileNameWithoutExtension(psalmPath);
            if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(baseName)) return -1;

            for (int i = 0; i < _playlist.Items.Count; i++)
            {
                PlaylistItem item = _playlist.Items[i] as PlaylistItem;
                if (item == null) continue;
                if (!IsTextPrayerFile(item.Path)) continue;
                if (!string.Equals(Path.GetDirectoryName(item.Path), dir, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(Path.GetFileNameWithoutExtension(item.Path), baseName, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the index of the first entry whose display name plus file base name reads like a
        /// Gospel acclamation, or -1, in which case the psalm is appended. Checking both texts lets
        /// either a custom title or the file name identify the entry. A null Name concatenates as
        /// empty.
        /// </summary>
        private int FindGospelAcclamationIndex()
        {
            for (int i = 0; i < _playlist.Items.Count; i++)
            {
                PlaylistItem item = _playlist.Items[i] as PlaylistItem;
                if (item == null) continue;
                string name = NormalizeSearchText(item.Name + " " + Path.GetFileNameWithoutExtension(item.Path));
                if (name.Contains("ALLELUIA") || name.Contains("ALLELUJA") || name.Contains("ACCLAMAZIONE VANGELO") || name.Contains("AL VANGELO")) return i;
                // Molti MIDI Maranatha di acclamazione al Vangelo non si chiamano "Allelluia".
                // Sono brevi e hanno titoli come "Gloria a te Cristo", "Gloria e lode a Te Cristo"...
                if (name.Contains("GLORIA A TE") && name.Contains("CRISTO")) return i;
                if (name.Contains("GLORIA E LODE") && name.Contains("CRISTO")) return i;
                if (name.Contains("LODE A TE") && name.Contains("CRISTO")) return i;
            }
            return -1;
        }

        private string FindTodayPsalmPath()
        {
            if (!Directory.Exists(PsalmArchiveFolder)) return null;

            // The description is expected to carry an "Anno X" part; when it does not, the year
            // falls back to the Sunday cycle of the effective liturgical date.
            DateTime liturgicalDate = LiturgicalCalendar.GetEffectiveDate(DateTime.Now);
            string liturgicalDescription = LiturgicalCalendar.GetTodayDescription(DateTime.Now);
            string year = ExtractLiturgicalYear(liturgicalDescription);
            if (string.IsNullOrWhiteSpace(year)) year = LiturgicalCalendar.GetSundayCycleForDate(liturgicalDate);

            // The year folder is searched first when it exists, then the whole archive
            // recursively. The year folder's files are therefore scored twice, but ties keep the
            // first file found because the comparison is strictly greater.
            List<string> folders = new List<string>();
            string yearFolder = Path.Combine(PsalmArchiveFolder, "Anno " + year);
            if (Directory.Exists(yearFolder)) folders.Add(yearFolder);
            folders.Add(PsalmArchiveFolder);

            string cleanDescription = CleanLiturgicalDescription(liturgicalDescription);
            string normalizedLiturgical = NormalizeSearchText(cleanDescription);
            string compactLiturgical = CompactSearchText(normalizedLiturgical);

            string bestPath = null;
            int bestScore = -1;

            foreach (string folder in folders)
            {
                foreach (string file in SafeEnumerateFiles(folder))
                {
                    if (!PrayerDocument.IsPrayerFile(file)) continue;
                    string shortName = NormalizeSearchText(Path.GetFileNameWithoutExtension(file));
                    string compactShort = CompactSearchText(shortName);
                    int score = GetPsalmMatchScore(normalizedLiturgical, compactLiturgical, shortName, compactShort);
                    // Every file reaching this line already passed the prayer-file filter, so each
                    // gets the same 5 points. In effect, a raw score of 65 is enough to pass the
                    // 70 cutoff.
                    if (PrayerDocument.IsPrayerFile(file)) score += 5;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestPath = file;
                    }
                }
            }

            // Below 70 no psalm is returned, so a weak word overlap never gets inserted.
            return bestScore >= 70 ? bestPath : null;
        }

        /// <summary>
        /// Scoring tiers, best first: spaceless names equal gives 100; the name contains the target
        /// gives 95; the target contains a name longer than 8 characters gives 88. Otherwise it
        /// counts target words of 3+ letters found in the name and returns hits × 80 ÷ total word
        /// count, where short words still count in the total. If the target is empty, every name
        /// contains it and scores 95.
        /// </summary>
        private static int GetPsalmMatchScore(string target, string compactTarget, string name, string compactName)
        {
            if (compactName == compactTarget) return 100;
            if (compactName.Contains(compactTarget)) return 95;
            if (compactTarget.Contains(compactName) && compactName.Length > 8) return 88;

            string[] targetWords = target.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int hits = 0;
            foreach (string word in targetWords)
            {
                if (word.Length <= 2) continue;
                if (name.Contains(word)) hits++;
            }
            if (hits == 0) return 0;
            // Example: target "DOMENICA DI PASQUA" against name "SALMO PASQUA". Only PASQUA hits
            // ("DI" is skipped but still counted), giving 1 × 80 ÷ 3 = 26. Four hits out of four
            // words would give 80.
            return (hits * 80) / Math.Max(1, targetWords.Length);
        }

        /// <summary>
        /// Tests "ANNO A", then B, then C in the normalized description. It returns "" when none is
        /// present, which sends the caller to the calendar's Sunday cycle.
        /// </summary>
        private static string ExtractLiturgicalYear(string description)
        {
            string normalized = NormalizeSearchText(description);
            if (normalized.Contains("ANNO A")) return "A";
            if (normalized.Contains("ANNO B")) return "B";
            if (normalized.Contains("ANNO C")) return "C";
            return "";
        }

        /// <summary>
        /// Cuts everything from " - Anno " onward, and collapses three feasts to a fixed title so
        /// extra wording after them does not dilute the word score. For example, "Domenica di
        /// Pasqua nella Risurrezione - Anno B" becomes "Domenica di Pasqua".
        /// </summary>
        private static string CleanLiturgicalDescription(string description)
        {
            string value = description ?? "";
            int minus = value.IndexOf(" - Anno ", StringComparison.OrdinalIgnoreCase);
            if (minus >= 0) value = value.Substring(0, minus);
            if (value.StartsWith("Domenica di Pentecoste", StringComparison.OrdinalIgnoreCase)) return "Domenica di Pentecoste";
            if (value.StartsWith("Domenica di Pasqua", StringComparison.OrdinalIgnoreCase)) return "Domenica di Pasqua";
            if (value.StartsWith("Domenica delle Palme", StringComparison.OrdinalIgnoreCase)) return "Domenica delle Palme";
            return value.Trim();
        }

        /// <summary>
        /// Spaceless form, so "SALMO 23" and "SALMO23" compare equal in the score's first three
        /// tiers.
        /// </summary>
        private static string CompactSearchText(string text)
        {
            return NormalizeSearchText(text).Replace(" ", "");
        }

        /// <summary>
        /// Uppercases, folds the listed accented vowels and apostrophe variants, then keeps only
        /// letters and digits, with each run of anything else becoming one space. For example,
        /// "Gloria a Te, o Cristo!" becomes "GLORIA A TE O CRISTO" and "Dell’Agnello" becomes "DELL
        /// AGNELLO". Null or blank input gives "".
        /// </summary>
        private static string NormalizeSearchText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            // Uppercasing first means lowercase accented letters reach the replacements below as
            // their uppercase forms.
            string value = text.ToUpperInvariant();
            value = value.Replace("À", "A").Replace("Á", "A").Replace("È", "E").Replace("É", "E")
                         .Replace("Ì", "I").Replace("Í", "I").Replace("Ò", "O").Replace("Ó", "O")
                         .Replace("Ù", "U").Replace("Ú", "U");
            value = value.Replace("’", "'").Replace("`", "'").Replace("´", "'");

            StringBuilder sb = new StringBuilder();
            // Starting as true drops leading separators; the final Trim removes a trailing space.
            bool lastWasSpace = true;
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                    lastWasSpace = false;
                }
                else if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// A prayer document is fully loaded just to read its title, falling back to the file name
        /// if loading fails. A .txt file uses its file name, and any other type gets null.
        /// </summary>
        private string GetDisplayNameForPath(string path)
        {
            if (PrayerDocument.IsPrayerFile(path))
            {
                try { return PrayerDocument.Load(path).Title; }
                catch { return Path.GetFileNameWithoutExtension(path); }
            }
            if (IsTextPrayerFile(path)) return Path.GetFileNameWithoutExtension(path);
            return null;
        }

        private void PlaylistSelectedIndexChanged(object sender, EventArgs e)
        {
            // The live window is refreshed even while loading or playing; only the preparation and
            // the save below are skipped.
            if (_liveWindow.Visible) RefreshLiveWindow();
            if (_loadingPlaylistItems || _playing) return; // durante caricamento/riproduzione non sporcare il pannello live
            PrepareSelectedSongScreen();
            SaveState();
        }

        private bool IsSupportedFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // This exclusion is checked before lite mode, so it applies in both modes.
            if (ext == ".txt" && IsInsidePsalmArchive(path)) return false; // nella nuova personalizzazione uso .dommipray
            // Lite mode accepts only MIDI and KAR.
            if (AppInfo.LiteMode) return ext == ".mid" || ext == ".kar";
            return ext == ".mid" || ext == ".kar" || ext == ".mp3" || ext == ".wav" || PrayerDocument.IsPrayerFile(path) || IsTextPrayerFile(path) || IsVideoFile(path);
        }

        /// <summary>
        /// Decided purely by extension; the file's content is not inspected.
        /// </summary>
        private static bool IsTextPrayerFile(string path)
        {
            return string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads a prayer document, or wraps a plain text file as one. The psalm overrides change
        /// only the returned object: they fix the page, set the speed and clear the audio for any
        /// document under a "Salmi Responsoriali" folder.
        /// </summary>
        private static PrayerDocument LoadPrayerOrTextDocument(string path)
        {
            if (PrayerDocument.IsPrayerFile(path))
            {
                PrayerDocument prayerDoc = PrayerDocument.Load(path);
                if (IsPsalmArchivePath(path))
                {
                    prayerDoc.Movement = "Fermo"; // niente scorrimento automatico in Salmi Responsoriali
                    prayerDoc.ScrollSpeed = 3;
                    prayerDoc.AudioPath = ""; // niente audio automatico in Salmi Responsoriali
                }
                return prayerDoc;
            }

            // A text file is read as UTF-8; if it is missing, the body is empty instead of
            // throwing. White-on-black, 38-pt Arial, static by default.
            return new PrayerDocument
            {
                Title = Path.GetFileNameWithoutExtension(path),
                Body = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "",
                FontName = "Arial",
                FontSize = 38,
                TextColorArgb = Color.White.ToArgb(),
                BackgroundColorArgb = Color.Black.ToArgb(),
                Movement = "Fermo"
            };
        }

        /// <summary>
        /// Matches any path containing a "Salmi Responsoriali" directory segment anywhere. Unlike
        /// IsInsidePsalmArchive, it does not depend on the configured PsalmArchiveFolder. Path
        /// errors give false.
        /// </summary>
        private static bool IsPsalmArchivePath(string path)
        {
            try
            {
                string marker = Path.DirectorySeparatorChar + "Salmi Responsoriali" + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when a lyrics window exists, is in prayer mode and has at least one page.
        /// </summary>
        private static bool IsPrayerTextCurrentlyVisible(LyricsForm lyrics)
        {
            return lyrics != null && lyrics.IsPrayerMode && lyrics.PrayerPageCount > 0;
        }

        /// <summary>
        /// Only mp3 and wav count here; .wma does not.
        /// </summary>
        private static bool IsAudioFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".mp3" || ext == ".wav";
        }
    }
}
