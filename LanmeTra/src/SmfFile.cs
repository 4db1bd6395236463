using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LanmeTra
{
    /// <summary>
    /// Reads and writes Standard MIDI Files for the reader, the writers and the player. Tracks
    /// keep their physical MTrk order, and each track's events keep their file order. Save
    /// re-encodes deltas from the absolute ticks and writes exactly one End of Track per track.
    /// </summary>
    internal sealed class SmfFile
    {
        private const string NotMidi = "Il file non e un file MIDI valido.";

        public int Format;
        public int Division;
        public readonly List<List<SmfEvent>> Tracks = new List<List<SmfEvent>>();

        public static SmfFile Load(string path)
        {
            return Parse(File.ReadAllBytes(path));
        }

        public static int ReadFormat(string path)
        {
            byte[] header = new byte[14];
            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.Read(header, 0, 14) < 14 || Encoding.ASCII.GetString(header, 0, 4) != "MThd") throw new InvalidDataException(NotMidi);
            }
            return (header[8] << 8) | header[9];
        }

        public static SmfFile Parse(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 14 || Encoding.ASCII.GetString(bytes, 0, 4) != "MThd") throw new InvalidDataException(NotMidi);
            int headerLength = ReadInt32(bytes, 4);
            SmfFile file = new SmfFile();
            file.Format = (bytes[8] << 8) | bytes[9];
            int declaredTracks = (bytes[10] << 8) | bytes[11];
            file.Division = (bytes[12] << 8) | bytes[13];
            if ((file.Division & 0x8000) != 0) throw new InvalidDataException("Il file MIDI usa una divisione SMPTE, non supportata.");
            if (file.Division == 0) throw new InvalidDataException(NotMidi);

            int pos = 8 + Math.Max(6, headerLength);
            while (pos + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, pos, 4);
                long length = (uint)ReadInt32(bytes, pos + 4);
                int start = pos + 8;
                // A truncated last chunk is read as far as the file goes.
                int end = (int)Math.Min(bytes.Length, start + length);
                if (id == "MTrk") file.Tracks.Add(ParseTrack(bytes, start, end, file.Tracks.Count));
                pos = end;
            }
            if (file.Tracks.Count == 0 && declaredTracks > 0) throw new InvalidDataException(NotMidi);
            return file;
        }

        private static List<SmfEvent> ParseTrack(byte[] b, int pos, int end, int track)
        {
            List<SmfEvent> events = new List<SmfEvent>();
            int tick = 0;
            int running = 0;
            try
            {
                while (pos < end)
                {
                    tick += ReadVarLen(b, ref pos, end);
                    if (pos >= end) break;
                    int status = b[pos];
                    if (status < 0x80)
                    {
                        if (running == 0) break;
                        status = running;
                    }
                    else pos++;

                    SmfEvent ev = new SmfEvent { Track = track, Tick = tick, Status = status };
                    if (status == 0xFF)
                    {
                        ev.MetaType = b[pos++];
                        int length = ReadVarLen(b, ref pos, end);
                        ev.Data = Slice(b, pos, length, end);
                        pos += length;
                    }
                    else if (status == 0xF0 || status == 0xF7)
                    {
                        int length = ReadVarLen(b, ref pos, end);
                        ev.Data = Slice(b, pos, length, end);
                        pos += length;
                    }
                    else
                    {
                        int count = DataLength(status);
                        if (status < 0xF0) running = status;
                        ev.Data = Slice(b, pos, count, end);
                        pos += count;
                    }
                    events.Add(ev);
                    if (ev.IsEndOfTrack) break;
                }
            }
            catch (IndexOutOfRangeException)
            {
                // A track cut short keeps the events read before the cut.
            }
            return events;
        }

        private static int DataLength(int status)
        {
            int command = status & 0xF0;
            if (command == 0xC0 || command == 0xD0) return 1;
            if (command < 0xF0) return 2;
            if (status == 0xF2) return 2;
            if (status == 0xF1 || status == 0xF3) return 1;
            return 0;
        }

        private static byte[] Slice(byte[] b, int pos, int length, int end)
        {
            if (length < 0 || pos + length > end) throw new IndexOutOfRangeException();
            byte[] data = new byte[length];
            Buffer.BlockCopy(b, pos, data, 0, length);
            return data;
        }

        private static int ReadVarLen(byte[] b, ref int pos, int end)
        {
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                if (pos >= end) throw new IndexOutOfRangeException();
                int c = b[pos++];
                value = (value << 7) | (c & 0x7F);
                if ((c & 0x80) == 0) break;
            }
            return value;
        }

        private static int ReadInt32(byte[] b, int pos)
        {
            return (b[pos] << 24) | (b[pos + 1] << 16) | (b[pos + 2] << 8) | b[pos + 3];
        }

        /// <summary>
        /// The whole file is built in memory before it is written, so the target may be the file
        /// this instance was loaded from.
        /// </summary>
        public void Save(string path)
        {
            MemoryStream output = new MemoryStream();
            WriteAscii(output, "MThd");
            WriteInt32(output, 6);
            WriteInt16(output, Format);
            WriteInt16(output, Tracks.Count);
            WriteInt16(output, Division);
            foreach (List<SmfEvent> track in Tracks)
            {
                MemoryStream body = new MemoryStream();
                int last = 0;
                int endTick = 0;
                foreach (SmfEvent ev in track.OrderBy(e => e.Tick))
                {
                    int tick = Math.Max(0, ev.Tick);
                    endTick = Math.Max(endTick, tick);
                    if (ev.IsEndOfTrack) continue;
                    WriteVarLen(body, tick - last);
                    last = tick;
                    body.WriteByte((byte)ev.Status);
                    byte[] data = ev.Data ?? new byte[0];
                    if (ev.IsMeta)
                    {
                        body.WriteByte((byte)ev.MetaType);
                        WriteVarLen(body, data.Length);
                    }
                    else if (ev.Status == 0xF0 || ev.Status == 0xF7)
                    {
                        WriteVarLen(body, data.Length);
                    }
                    body.Write(data, 0, data.Length);
                }
                WriteVarLen(body, endTick - last);
                body.Write(new byte[] { 0xFF, 0x2F, 0x00 }, 0, 3);
                WriteAscii(output, "MTrk");
                WriteInt32(output, (int)body.Length);
                body.WriteTo(output);
            }
            File.WriteAllBytes(path, output.ToArray());
        }

        private static void WriteAscii(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        private static void WriteInt32(Stream s, int v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void WriteInt16(Stream s, int v)
        {
            s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void WriteVarLen(Stream s, int value)
        {
            value = Math.Max(0, value);
            int buffer = value & 0x7F;
            while ((value >>= 7) > 0)
            {
                buffer <<= 8;
                buffer |= (value & 0x7F) | 0x80;
            }
            while (true)
            {
                s.WriteByte((byte)buffer);
                if ((buffer & 0x80) == 0) break;
                buffer >>= 8;
            }
        }

        /// <summary>
        /// Every event of every track, ordered by tick; events on the same tick keep track order,
        /// then file order.
        /// </summary>
        public List<SmfEvent> AllEvents()
        {
            return Tracks.SelectMany(t => t).OrderBy(e => e.Tick).ToList();
        }

        /// <summary>
        /// The text-family meta events (0x01-0x0F) in file order, track by track. The index in
        /// this list is the event's Id, the same for the reader and the writers.
        /// </summary>
        public List<SmfEvent> TextEvents()
        {
            return Tracks.SelectMany(t => t).Where(e => e.IsText).ToList();
        }

        public List<MidiTempo> Tempos()
        {
            return Tracks.SelectMany(t => t)
                .Where(e => e.IsMeta && e.MetaType == 0x51 && e.Data.Length >= 3)
                .OrderBy(e => e.Tick)
                .Select(e => new MidiTempo { Tick = e.Tick, MicrosecondsPerQuarter = (e.Data[0] << 16) | (e.Data[1] << 8) | e.Data[2] })
                .ToList();
        }

        /// <summary>
        /// Tracks grow to hold index track, so an addition may name a track the file lacks.
        /// </summary>
        public List<SmfEvent> Track(int track)
        {
            while (Tracks.Count <= track) Tracks.Add(new List<SmfEvent>());
            return Tracks[track];
        }

        /// <summary>
        /// Puts an event at its tick in the track: after the events already on that tick, or before
        /// them when first is true.
        /// </summary>
        public void Insert(SmfEvent ev, bool first)
        {
            List<SmfEvent> track = Track(ev.Track);
            int index = first ? track.FindIndex(e => e.Tick >= ev.Tick) : track.FindIndex(e => e.Tick > ev.Tick);
            if (index < 0) index = track.Count;
            if (!first && index > 0 && index == track.Count && track[index - 1].IsEndOfTrack) index--;
            track.Insert(index, ev);
        }

        /// <summary>
        /// UTF-8 when the bytes are valid multi-byte UTF-8, otherwise Windows-1252, the usual code
        /// page of Italian karaoke files.
        /// </summary>
        public static string DecodeText(byte[] data)
        {
            if (data == null || data.Length == 0) return "";
            if (data.Any(b => b >= 0x80))
            {
                try { return new UTF8Encoding(false, true).GetString(data); }
                catch (ArgumentException) { }
            }
            return Encoding.GetEncoding(1252).GetString(data);
        }

        public static byte[] EncodeText(string text)
        {
            text = text ?? "";
            try { return Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback).GetBytes(text); }
            catch (EncoderFallbackException) { return new UTF8Encoding(false).GetBytes(text); }
        }
    }
}
