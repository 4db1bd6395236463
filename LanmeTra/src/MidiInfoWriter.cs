using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeTra
{
    /// <summary>
    /// The MIDI tools: each operation reads the whole source and writes a copy, so the source is
    /// left as it was unless the caller names it as the target too.
    /// </summary>
    internal static class MidiInfoWriter
    {
        private const int DrumChannel = 9;

        public static void TransposeCopy(string src, string dst, int semitones)
        {
            SmfFile file = SmfFile.Load(src);
            foreach (List<SmfEvent> track in file.Tracks)
            {
                // A key pushed outside 0-127 has no note to play, so its on and off both go.
                track.RemoveAll(ev =>
                {
                    if (!ev.IsChannel || ev.Channel == DrumChannel || (ev.Command != 0x80 && ev.Command != 0x90 && ev.Command != 0xA0)) return false;
                    int key = ev.Data[0] + semitones;
                    if (key < 0 || key > 127) return true;
                    ev.Data = new[] { (byte)key, ev.Data[1] };
                    return false;
                });
            }
            file.Save(dst);
        }

        public static void ChangeTempoCopy(string src, string dst, double factor)
        {
            SmfFile file = SmfFile.Load(src);
            if (factor <= 0) factor = 1;
            List<SmfEvent> tempos = file.Tracks.SelectMany(t => t).Where(e => e.IsMeta && e.MetaType == 0x51 && e.Data.Length >= 3).ToList();
            if (tempos.Count == 0)
            {
                SmfEvent tempo = new SmfEvent { Track = 0, Tick = 0, Status = 0xFF, MetaType = 0x51, Data = new byte[] { 0x07, 0xA1, 0x20 } };
                file.Insert(tempo, true);
                tempos.Add(tempo);
            }
            foreach (SmfEvent ev in tempos)
            {
                int us = (ev.Data[0] << 16) | (ev.Data[1] << 8) | ev.Data[2];
                int scaled = (int)Math.Max(1, Math.Min(0xFFFFFF, Math.Round(us / factor)));
                ev.Data = new[] { (byte)(scaled >> 16), (byte)(scaled >> 8), (byte)scaled };
            }
            file.Save(dst);
        }

        /// <summary>
        /// Keeps leadMs before the first note and tailMs after the last note or lyric. What stood
        /// in the cut lead (tempo, programs, controllers, names) moves to tick 0 in its order, so
        /// the song starts in the same state; notes there have none to carry.
        /// </summary>
        public static void TrimSilenceCopy(string src, string dst, int leadMs, int tailMs)
        {
            SmfFile file = SmfFile.Load(src);
            List<SmfEvent> all = file.AllEvents();
            List<SmfEvent> notes = all.Where(e => e.IsNoteOn).ToList();
            if (notes.Count == 0)
            {
                file.Save(dst);
                return;
            }
            List<MidiTempo> tempos = file.Tempos();
            int firstMs = MidiTiming.TickToMs(notes[0].Tick, tempos, file.Division);
            int cut = MidiTiming.MsToTick(Math.Max(0, firstMs - Math.Max(0, leadMs)), tempos, file.Division);
            cut = Math.Min(cut, notes[0].Tick);
            int lastTick = all.Where(e => e.IsNoteOff || e.IsNoteOn || (e.IsText && (e.MetaType == 0x05 || e.MetaType == 0x01))).Max(e => e.Tick);
            int endTick = MidiTiming.MsToTick(MidiTiming.TickToMs(lastTick, tempos, file.Division) + Math.Max(0, tailMs), tempos, file.Division);

            foreach (List<SmfEvent> track in file.Tracks)
            {
                track.RemoveAll(e => (e.Tick > endTick && !e.IsEndOfTrack) || (e.Tick < cut && (e.IsNoteOn || e.IsNoteOff)));
                foreach (SmfEvent ev in track)
                {
                    if (ev.IsEndOfTrack) ev.Tick = endTick;
                    ev.Tick = Math.Max(0, ev.Tick - cut);
                }
            }
            file.Save(dst);
        }

        public static int ReadMidiFormat(string path)
        {
            return SmfFile.ReadFormat(path);
        }

        /// <summary>
        /// Format 0 becomes Format 1 with 16 tracks, track n holding channel n and track 0 also the
        /// meta and SysEx events. removeProgram drops Bank Select (CC0, CC32) and Program Change.
        /// </summary>
        public static MidiUtilityResult SaveUtilityCopy(string src, string dst, bool useFormat1, bool removeProgram)
        {
            SmfFile file = SmfFile.Load(src);
            List<string> done = new List<string>();
            if (useFormat1 && file.Format == 0)
            {
                List<SmfEvent> events = file.AllEvents();
                file.Tracks.Clear();
                for (int c = 0; c < 16; c++) file.Track(c);
                foreach (SmfEvent ev in events)
                {
                    if (ev.IsEndOfTrack) continue;
                    ev.Track = ev.IsChannel ? ev.Channel : 0;
                    file.Tracks[ev.Track].Add(ev);
                }
                file.Format = 1;
                done.Add("convertito da Format 0 a Format 1 con 16 tracce (una per canale)");
            }
            else if (useFormat1)
            {
                done.Add("il file non era Format 0: tracce invariate");
            }
            if (removeProgram)
            {
                int removed = 0;
                foreach (List<SmfEvent> track in file.Tracks)
                {
                    removed += track.RemoveAll(e => e.IsChannel && (e.Command == 0xC0 || (e.Command == 0xB0 && (e.Data[0] == 0 || e.Data[0] == 32))));
                }
                done.Add("eliminati " + removed + " eventi Bank Select / Program Change");
            }
            file.Save(dst);
            return new MidiUtilityResult { Message = "Copia MIDI creata" + (done.Count > 0 ? ": " + string.Join("; ", done) + "." : ".") };
        }

        /// <summary>
        /// Text events are found by the Id the reader gave them. Additions go to tick 0 of their
        /// track, before its other events. Channel settings and patches apply per track; -1 leaves
        /// a value unchanged.
        /// </summary>
        public static void SaveCopy(string src, string dst, Dictionary<int, string> textEdits, List<MidiTextAddition> additions, ICollection<int> removedIds, Dictionary<int, MidiTrackChannelSettings> trackSettings = null, List<MidiTrackPatch> patches = null)
        {
            SmfFile file = SmfFile.Load(src);
            List<SmfEvent> texts = file.TextEvents();
            if (textEdits != null)
            {
                foreach (KeyValuePair<int, string> edit in textEdits)
                {
                    if (edit.Key >= 0 && edit.Key < texts.Count) texts[edit.Key].Text = edit.Value ?? "";
                }
            }
            if (removedIds != null)
            {
                HashSet<SmfEvent> removed = new HashSet<SmfEvent>(removedIds.Where(id => id >= 0 && id < texts.Count).Select(id => texts[id]));
                foreach (List<SmfEvent> track in file.Tracks) track.RemoveAll(removed.Contains);
            }
            if (additions != null)
            {
                for (int i = additions.Count - 1; i >= 0; i--)
                {
                    MidiTextAddition add = additions[i];
                    if (add != null && add.Track >= 0) file.Insert(SmfEvent.Meta(add.Track, 0, add.Type, add.Text), true);
                }
            }
            if (trackSettings != null)
            {
                foreach (KeyValuePair<int, MidiTrackChannelSettings> setting in trackSettings)
                {
                    if (setting.Key < 0 || setting.Key >= file.Tracks.Count || setting.Value == null) continue;
                    if (setting.Value.Channel >= 0 && setting.Value.Channel <= 15)
                    {
                        foreach (SmfEvent ev in file.Tracks[setting.Key].Where(e => e.IsChannel)) ev.Status = ev.Command | setting.Value.Channel;
                    }
                    ApplyPatch(file, setting.Key, Math.Max(0, setting.Value.Channel), setting.Value.Volume, setting.Value.Program);
                }
            }
            if (patches != null)
            {
                foreach (MidiTrackPatch patch in patches)
                {
                    if (patch != null && patch.Track >= 0 && patch.Track < file.Tracks.Count) ApplyPatch(file, patch.Track, patch.Channel, patch.Volume, patch.Program);
                }
            }
            file.Save(dst);
        }

        /// <summary>
        /// Replaces the track's volume (CC7) and program with one event at tick 0 on each channel
        /// the track uses, or on fallbackChannel when it has no channel events.
        /// </summary>
        private static void ApplyPatch(SmfFile file, int track, int fallbackChannel, int volume, int program)
        {
            if (volume < 0 && program < 0) return;
            List<SmfEvent> events = file.Tracks[track];
            List<int> channels = events.Where(e => e.IsChannel).Select(e => e.Channel).Distinct().OrderBy(c => c).ToList();
            if (channels.Count == 0) channels.Add(Math.Max(0, Math.Min(15, fallbackChannel)));
            if (program >= 0)
            {
                events.RemoveAll(e => e.IsChannel && e.Command == 0xC0);
                foreach (int c in channels) file.Insert(SmfEvent.ChannelMessage(track, 0, 0xC0 | c, (byte)Math.Min(127, program)), false);
            }
            if (volume >= 0)
            {
                events.RemoveAll(e => e.IsChannel && e.Command == 0xB0 && e.Data[0] == 7);
                foreach (int c in channels) file.Insert(SmfEvent.ChannelMessage(track, 0, 0xB0 | c, 7, (byte)Math.Min(127, volume)), false);
            }
        }
    }
}
