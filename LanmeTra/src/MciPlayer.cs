/*
 * Plays MIDI files through Windows MCI string commands sent with winmm's mciSendString under one
 * alias per instance. Open releases any earlier device, opens the file as a sequencer and sets the
 * time format to milliseconds before it marks the player as opened. Play, Pause, Seek and Stop do
 * nothing until that flag is set. Position and Length query MCI status and return 0 on any
 * failure, and Close ignores MCI errors so cleanup cannot throw.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LanmeTra
{
    internal sealed class MciPlayer : IDisposable
    {
        private readonly string _alias;
        private bool _opened;

        public MciPlayer(string alias)
        {
            _alias = alias;
        }

        public bool IsOpened => _opened;

        public void Open(string path)
        {
            // This frees the alias before it is opened again, so one instance can switch files.
            Close();
            Send("open \"" + path + "\" type sequencer alias " + _alias);
            // Millisecond format makes the Position, Length and Seek values all milliseconds.
            Send("set " + _alias + " time format milliseconds");
            _opened = true;
        }

        public void Play()
        {
            if (_opened) Send("play " + _alias);
        }

        public void Pause()
        {
            if (_opened) Send("pause " + _alias);
        }

        public void Stop()
        {
            if (!_opened) return;
            Send("stop " + _alias);
            // The seek back to the start after stopping makes the next Play begin at the start of
            // the file.
            Send("seek " + _alias + " to start");
        }

        public void Seek(int ms)
        {
            // Negative positions are clamped, so Seek(-500) sends "to 0".
            if (_opened) Send("seek " + _alias + " to " + Math.Max(0, ms));
        }

        public int Position()
        {
            // No open check is needed here, because a failed status query makes QueryInt return 0.
            return QueryInt("status " + _alias + " position");
        }

        public int Length()
        {
            return QueryInt("status " + _alias + " length");
        }

        public void Close()
        {
            if (!_opened) return;
            // Errors are ignored so that Close never throws and _opened is still cleared.
            Send("stop " + _alias, true);
            Send("close " + _alias, true);
            _opened = false;
        }

        public void Dispose()
        {
            Close();
        }

        private int QueryInt(string command)
        {
            StringBuilder sb = new StringBuilder(128);
            int rc = mciSendString(command, sb, sb.Capacity, IntPtr.Zero);
            // An MCI error and a reply that is not a number both give 0, the same as a real value
            // of 0.
            if (rc != 0) return 0;
            int value;
            return int.TryParse(sb.ToString(), out value) ? value : 0;
        }

        private static void Send(string command, bool ignoreError)
        {
            int rc = mciSendString(command, null, 0, IntPtr.Zero);
            // The exception message includes the failing command text.
            if (rc != 0 && !ignoreError) throw new InvalidOperationException("Errore MIDI: " + command);
        }

        private static void Send(string command)
        {
            Send(command, false);
        }

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr hwndCallback);
    }
}
