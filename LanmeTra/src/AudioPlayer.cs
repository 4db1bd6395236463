using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LanmeTra
{
    /// <summary>
    /// Plays one audio file (MP3, WAV, rendered SoundFont audio) through the MCI mpegvideo
    /// device, in milliseconds. The volume (0..100) is kept across files.
    /// </summary>
    internal sealed class AudioPlayer : IDisposable
    {
        /// <summary>
        /// Every instance uses this one alias, so two players open at the same time would share one
        /// MCI device name.
        /// </summary>
        private const string Alias = "melrafen_audio";
        private bool _opened;
        private bool _playRequested;
        private int _volume = 100;

        public bool IsOpened => _opened;

        public void Open(string path)
        {
            // The alias must be free before it can be opened again.
            Close();
            Send("open \"" + path + "\" type mpegvideo alias " + Alias);
            // Set before the next command so the Close in the catch really closes the device;
            // Close does nothing while _opened is false.
            _opened = true;
            try
            {
                Send("set " + Alias + " time format milliseconds");
            }
            catch
            {
                Close();
                throw;
            }
            // MCI volume belongs to the opened device, so the kept volume is applied again to each
            // new file.
            ApplyVolume();
        }

        public void Play()
        {
            if (!_opened) return;
            Send("play " + Alias);
            _playRequested = true;
        }

        public void Pause()
        {
            if (!_opened) return;
            Send("pause " + Alias);
            _playRequested = false;
        }

        public void Stop()
        {
            if (!_opened) return;
            _playRequested = false;
            Send("stop " + Alias);
            Send("seek " + Alias + " to start");
        }

        public void Seek(int ms)
        {
            if (!_opened) return;
            _playRequested = false;
            // If the length query fails, Length is 0 and every seek goes to the start.
            Send("seek " + Alias + " to " + Math.Max(0, Math.Min(Length(), ms)));
        }

        public int Position()
        {
            return _opened ? QueryInt("status " + Alias + " position") : 0;
        }

        public int Length()
        {
            return _opened ? QueryInt("status " + Alias + " length") : 0;
        }

        /// <summary>
        /// 0 nothing open, 1 stopped, 2 paused, 3 playing, 8 stopped by itself at the end after a
        /// Play that no Stop, Pause or Seek followed.
        /// </summary>
        public int PlayState()
        {
            if (!_opened) return 0;
            string mode = Query("status " + Alias + " mode");
            if (mode == "playing") return 3;
            if (mode == "paused") return 2;
            // Any mode other than playing or paused counts as stopped.
            return _playRequested ? 8 : 1;
        }

        public void SetVolume(int volume)
        {
            _volume = Math.Max(0, Math.Min(100, volume));
            if (_opened) ApplyVolume();
        }

        public void Close()
        {
            if (!_opened) return;
            // Flags are cleared before the MCI calls, so a failing close still leaves the player
            // closed.
            _opened = false;
            _playRequested = false;
            try
            {
                // Raw calls rather than Send, so errors here are ignored.
                mciSendString("stop " + Alias, null, 0, IntPtr.Zero);
                mciSendString("close " + Alias, null, 0, IntPtr.Zero);
            }
            catch { }
        }

        public void Dispose()
        {
            try { Close(); }
            catch { }
        }

        private void ApplyVolume()
        {
            // The mpegvideo volume runs 0..1000, so 55 becomes 550. A failure is ignored and the
            // file still plays.
            try { Send("setaudio " + Alias + " volume to " + (_volume * 10)); }
            catch { }
        }

        private int QueryInt(string command)
        {
            int value;
            return int.TryParse(Query(command), out value) ? value : 0;
        }

        private static string Query(string command)
        {
            StringBuilder sb = new StringBuilder(128);
            try
            {
                // The reply is read into a 128-character buffer; any MCI error gives an empty
                // string, which QueryInt turns into 0.
                return mciSendString(command, sb, sb.Capacity, IntPtr.Zero) == 0 ? sb.ToString().Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        private static void Send(string command)
        {
            int rc = mciSendString(command, null, 0, IntPtr.Zero);
            if (rc != 0) throw new InvalidOperationException("Errore audio (MCI " + rc + "): " + command);
        }

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr hwndCallback);
    }
}
