using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LanmeTra.Tests
{
    /// <summary>
    /// Writes small Standard MIDI Files for the tests, byte by byte, independently of the
    /// program's own writer.
    /// </summary>
    internal sealed class MidiBuilder
    {
        /// <summary>
        /// Each inner list is one track of (absolute tick, raw event bytes) pairs; ticks are turned
        /// into delta times only in Save.
        /// </summary>
        private readonly List<List<KeyValuePair<int, byte[]>>> _tracks = new List<List<KeyValuePair<int, byte[]>>>();
        private readonly int _format;
        private readonly int _division;

        public MidiBuilder(int format = 1, int division = 480)
        {
            _format = format;
            _division = division;
        }

        public MidiBuilder Track()
        {
            _tracks.Add(new List<KeyValuePair<int, byte[]>>());
            return this;
        }

        public MidiBuilder Event(int tick, params byte[] bytes)
        {
            // Appends to the most recent track, so Track() must be called before any event.
            _tracks[_tracks.Count - 1].Add(new KeyValuePair<int, byte[]>(tick, bytes));
            return this;
        }

        public MidiBuilder Meta(int tick, int type, string text)
        {
            byte[] data = Encoding.GetEncoding(1252).GetBytes(text);
            return Event(tick, new byte[] { 0xFF, (byte)type }.Concat(VarLen(data.Length)).Concat(data).ToArray());
        }

        public MidiBuilder Tempo(int tick, int us)
        {
            // Tempo is a 24-bit big-endian value: 500000 is 0x07A120, written as 07 A1 20.
            return Event(tick, 0xFF, 0x51, 0x03, (byte)(us >> 16), (byte)(us >> 8), (byte)us);
        }

        public MidiBuilder Note(int tick, int length, int channel, int key, int velocity = 100)
        {
            Event(tick, (byte)(0x90 | channel), (byte)key, (byte)velocity);
            // The note-off uses the 0x80 status with velocity 0, at tick + length.
            return Event(tick + length, (byte)(0x80 | channel), (byte)key, 0);
        }

        public string Save(string fileName)
        {
            string path = TestData.NewPath(fileName);
            MemoryStream s = new MemoryStream();
            s.Write(Encoding.ASCII.GetBytes("MThd"), 0, 4);
            // Format and track count are written as one low byte each, so both must stay within
            // 0..255. Division is big-endian: 480 gives 01 E0.
            s.Write(new byte[] { 0, 0, 0, 6, 0, (byte)_format, 0, (byte)_tracks.Count, (byte)(_division >> 8), (byte)_division }, 0, 10);
            foreach (List<KeyValuePair<int, byte[]>> track in _tracks)
            {
                List<byte> body = new List<byte>();
                int last = 0;
                // OrderBy is a stable sort, so events on the same tick keep the order they were
                // added in.
                foreach (KeyValuePair<int, byte[]> ev in track.OrderBy(e => e.Key))
                {
                    body.AddRange(VarLen(ev.Key - last));
                    body.AddRange(ev.Value);
                    last = ev.Key;
                }
                // Every track gets an end-of-track meta with delta 0.
                body.AddRange(new byte[] { 0, 0xFF, 0x2F, 0 });
                s.Write(Encoding.ASCII.GetBytes("MTrk"), 0, 4);
                s.Write(new[] { (byte)(body.Count >> 24), (byte)(body.Count >> 16), (byte)(body.Count >> 8), (byte)body.Count }, 0, 4);
                s.Write(body.ToArray(), 0, body.Count);
            }
            File.WriteAllBytes(path, s.ToArray());
            return path;
        }

        private static IEnumerable<byte> VarLen(int value)
        {
            // Seven bits per byte, most significant group first, with the high bit set on all but
            // the last byte: 480 gives 83 60, and 0 gives the single byte 00.
            List<byte> bytes = new List<byte> { (byte)(value & 0x7F) };
            while ((value >>= 7) > 0) bytes.Insert(0, (byte)((value & 0x7F) | 0x80));
            return bytes;
        }
    }
}
