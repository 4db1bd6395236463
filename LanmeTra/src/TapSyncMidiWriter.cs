using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeTra
{
    /// <summary>
    /// Writes tapped lyrics into a copy of a MIDI file: the old karaoke events go, the
    /// @WELNEVIA_TAPSYNC marker goes to tick 0, and each token becomes one lyric event at its
    /// time, a line's first token marked "\" (first line or after a gap) or "/".
    /// </summary>
    internal static class TapSyncMidiWriter
    {
        public static void SaveCopy(string src, string dst, List<TapSyncToken> tokens, List<MidiTempo> tempos, int division, List<int> replaceInfoIds, List<int> replaceTracks, bool replaceDetectedKaraoke = false)
        {
            SmfFile file = SmfFile.Load(src);
            // Null lists count as empty.
            HashSet<int> ids = new HashSet<int>(replaceInfoIds ?? new List<int>());
            List<int> tracks = new List<int>(replaceTracks ?? new List<int>());
            if (replaceDetectedKaraoke)
            {
                // Also removes any earlier marker, so a rewritten copy carries only one marker and
                // one set of lyrics.
                foreach (MidiInfoEvent ev in new MidiKaraokeReader().Read(src).InfoEvents.Where(e => e.UsedForKaraoke || e.Text == MidiKaraokeReader.TapSyncMarker))
                {
                    ids.Add(ev.Id);
                    if (!tracks.Contains(ev.Track)) tracks.Add(ev.Track);
                }
            }

            List<SmfEvent> texts = file.TextEvents();
            // Ids are indexes into file.TextEvents(). Ids outside that range are ignored.
            List<SmfEvent> replaced = ids.Where(id => id >= 0 && id < texts.Count).Select(id => texts[id]).ToList();
            SmfEvent lyric = replaced.FirstOrDefault(e => e.Text != MidiKaraokeReader.TapSyncMarker);
            // New lyrics reuse the meta type of the first replaced non-marker event, otherwise
            // 0x05 (Lyric).
            int type = lyric != null ? lyric.MetaType : 0x05;
            HashSet<SmfEvent> gone = new HashSet<SmfEvent>(replaced);
            foreach (List<SmfEvent> events in file.Tracks) events.RemoveAll(gone.Contains);

            // The marker and every token go to the first listed track, or track 0 when none is
            // listed.
            int target = tracks.Count > 0 ? tracks[0] : 0;
            file.Insert(SmfEvent.Meta(target, 0, 0x01, MidiKaraokeReader.TapSyncMarker), true);
            int tick = 0;
            int lastLine = int.MinValue;
            foreach (TapSyncToken token in tokens ?? new List<TapSyncToken>())
            {
                if (token == null) continue;
                // Ticks never go backwards: an earlier token time is clamped up to the previous
                // tick, and negative times count as 0.
                tick = Math.Max(tick, MidiTiming.MsToTick(Math.Max(0, token.TimeMs), tempos, division));
                string text = token.Text ?? "";
                // Compared to the previous token's LineIndex. Previous 2 and this 4 gives "\";
                // previous 2 and this 3 gives "/".
                if (token.LineStart) text = (lastLine == int.MinValue || token.LineIndex > lastLine + 1 ? "\\" : "/") + text;
                lastLine = token.LineIndex;
                file.Insert(SmfEvent.Meta(target, tick, type, text), false);
            }
            file.Save(dst);
        }
    }
}
