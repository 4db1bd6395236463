/*
 * Handles the main form's lifecycle and resize events and defines small data holders for playlist
 * entries, folders and per-song settings. Closing saves state, and showing displays the player and
 * lyrics before it rebalances the splitter and restarts the layout timers. When a resize ends in
 * the Normal window state, the form either scales the designer playlist bounds or runs the
 * responsive scaler and restarts the splitter timer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanmeTra
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        private void ShiftTransposeByStep(int delta)
        {
            ChangeTranspose(delta);
        }

        private void OnMainFormClosing(object? sender, EventArgs e)
        {
            SaveState();
        }

        private void OnMainFormShown(object? sender, EventArgs e)
        {
            ShowPlayer();
            ShowLyrics();
            BalanceSplitterDistanceSoon();
            RestartSplitterLayoutTimer();
            RestartDesignerPlaylistLayoutTimer();
        }

        private void OnMainFormResizeEnd(object? sender, EventArgs e)
        {
            // Resizes that end while the window is minimized or maximized are skipped, so the
            // layout is recomputed only for a normal window.
            if (WindowState == FormWindowState.Normal)
            {
                // The designer playlist layout and the responsive scaler are alternatives here,
                // and only the scaler branch restarts the splitter timer.
                if (_designerPlaylistLayoutActive)
                    ApplyDesignerPlaylistScaledBounds();
                else
                {
                    _responsiveScaler.Apply();
                    RestartSplitterLayoutTimer();
                }
            }
        }

        private sealed class PlaylistItem
        {
            public readonly string Path;
            private readonly string _displayName;
            public readonly bool HasCustomName;
            public PlaylistItem(string path) : this(path, null, false) { }
            public PlaylistItem(string path, string? displayName) : this(path, displayName, false) { }
            public PlaylistItem(string path, string? displayName, bool customName)
            {
                Path = path;
                _displayName = displayName;
                // A name counts as custom only if it was flagged and is not blank, so ("a.mid", "
                // ", true) gives false.
                HasCustomName = customName && !string.IsNullOrWhiteSpace(displayName);
            }
            /// <summary>
            /// Null or empty display names fall back to the file name without its extension, so
            /// "C:\m\song.mid" gives "song".
            /// </summary>
            public string Name => string.IsNullOrEmpty(_displayName) ? System.IO.Path.GetFileNameWithoutExtension(Path) : _displayName;
        }

        private sealed class FolderItem
        {
            private readonly string _name;
            public readonly string Path;
            public FolderItem(string name, string path) { _name = name; Path = path; }
            public string Name => _name;
        }

        private sealed class SongSettings
        {
            public int Transpose = 0;
            public List<int> ChordTracks = new List<int>();
            /// <summary>
            /// This starts at -1 rather than 0, so a new settings object does not point at track 0.
            /// </summary>
            public int VocalTrack = -1;
        }
    }

}
