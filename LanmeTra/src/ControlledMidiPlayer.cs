using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace LanmeTra
{
    /// <summary>
    /// Plays a MIDI file on a winmm output device from its own sequencer thread, timed by a
    /// Stopwatch, with live transposition, expression, velocity gain and a per-track mix. Times
    /// come from the shared tick-to-ms timing, so lyrics and player agree. One lock guards the
    /// state and every winmm call; nothing touches winmm before the first Play.
    /// </summary>
    internal sealed class ControlledMidiPlayer : IDisposable
    {
        /// <summary>
        /// -1 is the winmm id of the MIDI mapper.
        /// </summary>
        private const int MidiMapper = -1;
        /// <summary>
        /// Zero-based channel 9 is the General MIDI drum channel; its notes are never transposed.
        /// </summary>
        private const int DrumChannel = 9;

        private sealed class PlayEvent
        {
            public int Ms;
            public int Track;
            public int Status;
            public int Data1;
            public int Data2;
        }

        private readonly object _lock = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private List<PlayEvent> _events = new List<PlayEvent>();
        private Dictionary<int, HashSet<int>> _trackChannels = new Dictionary<int, HashSet<int>>();
        private int _length;
        private bool _opened;
        private bool _playing;
        private bool _disposed;
        private int _next;
        private int _anchorPosition;
        private long _anchorClock;
        private Thread _thread;

        private int _deviceId = MidiMapper;
        private IntPtr _handle = IntPtr.Zero;
        private int _transpose;
        private int _expression = 127;
        private double _velocityGain = 1.0;
        private HashSet<int> _silencedTracks = new HashSet<int>();
        private Dictionary<int, int> _trackVolumes = new Dictionary<int, int>();
        /// <summary>
        /// The song's last CC7 and CC11 per channel, reset to 100 and 127 by Open. They are
        /// restored when an override ends and scaled by the expression volume.
        /// </summary>
        private readonly int[] _songVolume = new int[16];
        private readonly int[] _songExpression = new int[16];
        /// <summary>
        /// Key is track &lt;&lt; 16 | channel &lt;&lt; 8 | note, and the value is the pitch
        /// actually sent. Track 2, channel 1, note 60 gives 131388. Note-offs use the stored pitch,
        /// so they match even after the transposition changes.
        /// </summary>
        private readonly Dictionary<int, int> _sounding = new Dictionary<int, int>();

        public bool IsOpened { get { lock (_lock) return _opened; } }

        public static List<MidiOutDevice> GetOutputDevices()
        {
            List<MidiOutDevice> devices = new List<MidiOutDevice> { new MidiOutDevice { Id = MidiMapper, Name = "MIDI Mapper" } };
            int count = midiOutGetNumDevs();
            for (int i = 0; i < count; i++)
            {
                MidiOutCaps caps = new MidiOutCaps();
                // A failed query or a blank name gives "MIDI Out n", counted from 1.
                string name = midiOutGetDevCaps(new IntPtr(i), ref caps, Marshal.SizeOf(typeof(MidiOutCaps))) == 0 ? caps.szPname : null;
                devices.Add(new MidiOutDevice { Id = i, Name = string.IsNullOrWhiteSpace(name) ? "MIDI Out " + (i + 1) : name });
            }
            return devices;
        }

        public void SetDevice(int id)
        {
            lock (_lock)
            {
                if (id == _deviceId) return;
                // The old device is silenced and reset. When playing, the new one is opened and
                // chased so programs and controllers are right at once; otherwise Play opens it.
                CloseDevice();
                _deviceId = id;
                if (_playing)
                {
                    EnsureDevice();
                    Chase(Position());
                }
            }
        }

        public void SetTransposeSemitones(int semitones)
        {
            lock (_lock)
            {
                if (semitones == _transpose) return;
                // Non-drum notes are released at their old pitch and not struck again; drum notes
                // keep sounding.
                ReleaseSounding(key => (key >> 8 & 0x0F) != DrumChannel);
                _transpose = semitones;
            }
        }

        public void SetExpressionVolume(int volume)
        {
            lock (_lock)
            {
                _expression = Math.Max(0, Math.Min(127, volume));
                SendExpression();
            }
        }

        public void SetVelocityGain(double gain)
        {
            // Clamped to 0.05..4.
            lock (_lock) _velocityGain = Math.Max(0.05, Math.Min(4.0, gain));
        }

        /// <summary>
        /// Silenced tracks send no notes, and their sounding notes are released; a track volume
        /// (0..127) replaces the track's own CC7 on its channels. Kept across songs.
        /// </summary>
        public void SetTrackMix(ICollection<int> silencedTracks, IDictionary<int, int> trackVolumes)
        {
            lock (_lock)
            {
                HashSet<int> silenced = new HashSet<int>(silencedTracks ?? new int[0]);
                // Only tracks that are newly silenced have notes released.
                ReleaseSounding(key => silenced.Contains(key >> 16) && !_silencedTracks.Contains(key >> 16));
                _silencedTracks = silenced;
                Dictionary<int, int> old = _trackVolumes;
                _trackVolumes = trackVolumes == null ? new Dictionary<int, int>() : new Dictionary<int, int>(trackVolumes);
                // Tracks that lost their override get the song's own CC7 back on their channels.
                foreach (int track in old.Keys.Where(t => !_trackVolumes.ContainsKey(t)))
                {
                    foreach (int channel in ChannelsOf(track)) Send(0xB0 | channel, 7, _songVolume[channel]);
                }
                SendMixVolumes();
            }
        }

        public void Open(string path)
        {
            SmfFile file = SmfFile.Load(path);
            List<MidiTempo> tempos = file.Tempos();
            List<PlayEvent> events = new List<PlayEvent>();
            Dictionary<int, HashSet<int>> channels = new Dictionary<int, HashSet<int>>();
            // _events must be in ascending time because Run and FirstEventAt walk it in order.
            // TickToMs is called once per run of events on the same tick.
            int lastTick = -1, lastMs = 0, maxTick = 0;
            foreach (SmfEvent ev in file.AllEvents())
            {
                // Counts meta events too, so the length covers the whole file.
                maxTick = Math.Max(maxTick, ev.Tick);
                if (!ev.IsChannel) continue;
                if (ev.Tick != lastTick)
                {
                    lastTick = ev.Tick;
                    lastMs = MidiTiming.TickToMs(ev.Tick, tempos, file.Division);
                }
                // One-data-byte messages such as program change get Data2 = 0.
                events.Add(new PlayEvent { Ms = lastMs, Track = ev.Track, Status = ev.Status, Data1 = ev.Data[0], Data2 = ev.Data.Length > 1 ? ev.Data[1] : 0 });
                HashSet<int> set;
                if (!channels.TryGetValue(ev.Track, out set)) channels[ev.Track] = set = new HashSet<int>();
                set.Add(ev.Channel);
            }
            // The file is parsed outside the lock, so playback goes on meanwhile and a load that
            // throws leaves the current song untouched.
            lock (_lock)
            {
                Halt(0);
                _events = events;
                _trackChannels = channels;
                _length = MidiTiming.TickToMs(maxTick, tempos, file.Division);
                for (int c = 0; c < 16; c++) { _songVolume[c] = 100; _songExpression[c] = 127; }
                _opened = true;
            }
        }

        public void Play()
        {
            lock (_lock)
            {
                if (!_opened || _playing || _disposed) return;
                // A freshly opened device has no programs or controllers, so a resume past 0
                // chases first. Chase covers events before the position, and Run plays the rest.
                if (EnsureDevice() && _anchorPosition > 0) Chase(_anchorPosition);
                SendExpression();
                SendMixVolumes();
                // Re-anchoring keeps paused time out of Position.
                _anchorClock = _clock.ElapsedMilliseconds;
                _playing = true;
                // The thread is created once and lives until Dispose; PulseAll wakes it.
                if (_thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "MelraFen MIDI" };
                    _thread.Start();
                }
                Monitor.PulseAll(_lock);
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (!_playing) return;
                // Read before _playing is cleared, since Position depends on it.
                _anchorPosition = Position();
                _playing = false;
                Silence();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                Halt(0);
                // The reset also ends notes on the device that _sounding does not track.
                if (_handle != IntPtr.Zero) midiOutReset(_handle);
            }
        }

        public void Seek(int ms)
        {
            Seek(ms, true);
        }

        /// <summary>
        /// Moves to ms and sends the programs, controllers and pitch bends in force there. Playback
        /// goes on from there if it was running and resume is true.
        /// </summary>
        public void Seek(int ms, bool resume)
        {
            lock (_lock)
            {
                if (!_opened) return;
                bool keepPlaying = _playing && resume;
                // Notes are released before _next moves so none is left hanging from the old spot.
                ReleaseSounding(key => true);
                int target = Math.Max(0, Math.Min(_length, ms));
                _next = FirstEventAt(target);
                // Chase sends state strictly before target; events exactly at target are played by
                // Run from _next.
                Chase(target);
                _anchorPosition = target;
                _anchorClock = _clock.ElapsedMilliseconds;
                _playing = keepPlaying;
                Monitor.PulseAll(_lock);
            }
        }

        public int Position()
        {
            lock (_lock)
            {
                if (!_opened) return 0;
                if (!_playing) return _anchorPosition;
                // Anchor plus elapsed time, capped at the length: anchor 5000 with 1200 ms elapsed
                // gives 6200.
                return (int)Math.Min(_length, _anchorPosition + (_clock.ElapsedMilliseconds - _anchorClock));
            }
        }

        public int Length()
        {
            lock (_lock) return _opened ? _length : 0;
        }

        public void Close()
        {
            lock (_lock)
            {
                Halt(0);
                _opened = false;
                _events = new List<PlayEvent>();
                _length = 0;
            }
        }

        public void Dispose()
        {
            try
            {
                lock (_lock)
                {
                    Close();
                    // Set under the lock and pulsed so Run leaves its loop; Play refuses to start
                    // afterwards.
                    _disposed = true;
                    CloseDevice();
                    Monitor.PulseAll(_lock);
                }
            }
            catch { }
        }

        private void Run()
        {
            lock (_lock)
            {
                // The lock is held throughout except inside Monitor.Wait, which releases it.
                while (!_disposed)
                {
                    if (!_playing)
                    {
                        Monitor.Wait(_lock);
                        continue;
                    }
                    int position = Position();
                    while (_next < _events.Count && _events[_next].Ms <= position) Dispatch(_events[_next++]);
                    if (_next >= _events.Count && position >= _length)
                    {
                        // The natural end: the position stays at Length until a Stop or Seek.
                        _anchorPosition = _length;
                        _playing = false;
                        Silence();
                        continue;
                    }
                    int due = _next < _events.Count ? _events[_next].Ms : _length;
                    // Waits 1..20 ms so the position is polled; a pulse from Play, Seek or Dispose
                    // wakes it early.
                    Monitor.Wait(_lock, Math.Max(1, Math.Min(20, due - position)));
                }
            }
        }

        private void Dispatch(PlayEvent ev)
        {
            int command = ev.Status & 0xF0;
            int channel = ev.Status & 0x0F;
            int key = ev.Track << 16 | channel << 8 | ev.Data1;
            int sent;
            switch (command)
            {
                // This guarded label must stay before the plain 0x90 label, because a note-on with
                // velocity 0 is a note-off.
                case 0x90 when ev.Data2 > 0:
                    if (_silencedTracks.Contains(ev.Track)) return;
                    sent = channel == DrumChannel ? ev.Data1 : ev.Data1 + _transpose;
                    // A note moved out of 0..127 is dropped, and its note-off then finds no entry.
                    if (sent < 0 || sent > 127) return;
                    _sounding[key] = sent;
                    // Rounded and clamped to 1..127 so a note never turns into a note-off: 100 ×
                    // 1.5 gives 127, 3 × 0.1 gives 1.
                    Send(ev.Status, sent, (int)Math.Max(1, Math.Min(127, Math.Round(ev.Data2 * _velocityGain))));
                    return;
                case 0x80:
                case 0x90:
                    // Only notes this player started are ended, at the pitch they were sent.
                    if (!_sounding.TryGetValue(key, out sent)) return;
                    _sounding.Remove(key);
                    Send(0x80 | channel, sent, ev.Data2);
                    return;
                case 0xA0:
                    if (_sounding.TryGetValue(key, out sent)) Send(ev.Status, sent, ev.Data2);
                    return;
                case 0xB0:
                    if (ev.Data1 == 7)
                    {
                        _songVolume[channel] = ev.Data2;
                        int volume;
                        // The song value is kept for later restores; a track override takes
                        // precedence.
                        Send(ev.Status, 7, _trackVolumes.TryGetValue(ev.Track, out volume) ? volume : ev.Data2);
                        return;
                    }
                    if (ev.Data1 == 11)
                    {
                        _songExpression[channel] = ev.Data2;
                        // Integer scaling: song 100 with expression 64 gives 6400 / 127 = 50.
                        Send(ev.Status, 11, ev.Data2 * _expression / 127);
                        return;
                    }
                    Send(ev.Status, ev.Data1, ev.Data2);
                    return;
                default:
                    Send(ev.Status, ev.Data1, ev.Data2);
                    return;
            }
        }

        /// <summary>
        /// Sends the last bank, program, controllers and pitch bend before ms, channel by channel,
        /// through the mix.
        /// </summary>
        private void Chase(int ms)
        {
            Dictionary<int, PlayEvent> state = new Dictionary<int, PlayEvent>();
            for (int i = 0; i < _events.Count && _events[i].Ms < ms; i++)
            {
                PlayEvent ev = _events[i];
                int command = ev.Status & 0xF0;
                // Key is channel << 8 | controller. Program (0x80) and pitch bend (0x81) sit above
                // any controller kept; 120 and up are channel mode messages and are not replayed.
                if (command == 0xB0 && ev.Data1 < 120) state[(ev.Status & 0x0F) << 8 | ev.Data1] = ev;
                else if (command == 0xC0) state[(ev.Status & 0x0F) << 8 | 0x80] = ev;
                else if (command == 0xE0) state[(ev.Status & 0x0F) << 8 | 0x81] = ev;
            }
            // Per channel, bank selects (CC0, CC32) go first, then the program, then the rest, so
            // the program picks from the chosen bank.
            foreach (KeyValuePair<int, PlayEvent> entry in state.OrderBy(e => e.Key >> 8).ThenBy(e => (e.Key & 0xFF) == 0 || (e.Key & 0xFF) == 32 ? 0 : ((e.Key & 0xFF) == 0x80 ? 1 : 2)))
            {
                Dispatch(entry.Value);
            }
            // Sent to all 16 channels, including those the song never set.
            SendExpression();
            SendMixVolumes();
        }

        private void Halt(int position)
        {
            Silence();
            _playing = false;
            _anchorPosition = position;
            _next = FirstEventAt(position);
        }

        private int FirstEventAt(int ms)
        {
            int index = 0;
            while (index < _events.Count && _events[index].Ms < ms) index++;
            return index;
        }

        private void Silence()
        {
            ReleaseSounding(key => true);
            for (int c = 0; c < 16; c++)
            {
                // Sustain off (CC64) and all notes off (CC123) on every channel.
                Send(0xB0 | c, 64, 0);
                Send(0xB0 | c, 123, 0);
            }
        }

        private void ReleaseSounding(Func<int, bool> which)
        {
            foreach (KeyValuePair<int, int> note in _sounding.Where(n => which(n.Key)).ToList())
            {
                Send(0x80 | (note.Key >> 8 & 0x0F), note.Value, 0);
                _sounding.Remove(note.Key);
            }
        }

        private void SendExpression()
        {
            for (int c = 0; c < 16; c++) Send(0xB0 | c, 11, _songExpression[c] * _expression / 127);
        }

        private void SendMixVolumes()
        {
            foreach (KeyValuePair<int, int> volume in _trackVolumes)
            {
                foreach (int channel in ChannelsOf(volume.Key)) Send(0xB0 | channel, 7, Math.Max(0, Math.Min(127, volume.Value)));
            }
        }

        private IEnumerable<int> ChannelsOf(int track)
        {
            HashSet<int> set;
            return _trackChannels.TryGetValue(track, out set) ? (IEnumerable<int>)set : new int[0];
        }

        private void Send(int status, int data1, int data2)
        {
            // Until Play opens the device, and after CloseDevice, messages are dropped while the
            // state is still updated.
            if (_handle == IntPtr.Zero) return;
            // Status in the low byte, then data1, then data2: a note-on on channel 0, note 60,
            // velocity 100 is 0x643C90.
            midiOutShortMsg(_handle, status | (data1 & 0x7F) << 8 | (data2 & 0x7F) << 16);
        }

        private bool EnsureDevice()
        {
            // Returns true only when a handle was opened now, which is when Play chases.
            if (_handle != IntPtr.Zero) return false;
            IntPtr handle;
            int rc = midiOutOpen(out handle, _deviceId, IntPtr.Zero, IntPtr.Zero, 0);
            if (rc != 0) throw new InvalidOperationException("Impossibile aprire l'uscita MIDI scelta (errore " + rc + ").");
            _handle = handle;
            return true;
        }

        private void CloseDevice()
        {
            if (_handle == IntPtr.Zero) return;
            try
            {
                Silence();
                midiOutReset(_handle);
                midiOutClose(_handle);
            }
            finally
            {
                // Cleared even if the reset or close throws, so EnsureDevice opens a new handle.
                _handle = IntPtr.Zero;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MidiOutCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public ushort wTechnology;
            public ushort wVoices;
            public ushort wNotes;
            public ushort wChannelMask;
            public uint dwSupport;
        }

        [DllImport("winmm.dll")]
        private static extern int midiOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Ansi)]
        private static extern int midiOutGetDevCaps(IntPtr deviceId, ref MidiOutCaps caps, int size);

        [DllImport("winmm.dll")]
        private static extern int midiOutOpen(out IntPtr handle, int deviceId, IntPtr callback, IntPtr instance, int flags);

        [DllImport("winmm.dll")]
        private static extern int midiOutShortMsg(IntPtr handle, int message);

        [DllImport("winmm.dll")]
        private static extern int midiOutReset(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern int midiOutClose(IntPtr handle);
    }
}
