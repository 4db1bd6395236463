using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// Every public call except OpenVideo does nothing, or returns 0, until a video is opened.
    /// </summary>
    internal sealed class VideoForm : Form
    {
        private readonly WmpHost _player;
        private bool _opened;

        public VideoForm()
        {
            _player = new WmpHost();
            Text = "Video - MelraFen 2026";
            StartPosition = FormStartPosition.Manual;
            Size = new Size(720, 420);
            MinimumSize = new Size(360, 240);
            BackColor = Color.Black;

            ((System.ComponentModel.ISupportInitialize)_player).BeginInit();
            _player.Dock = DockStyle.Fill;
            Controls.Add(_player);
            ((System.ComponentModel.ISupportInitialize)_player).EndInit();

            FormClosing += delegate { CloseVideo(); };
        }

        public bool IsOpened { get { return _opened; } }

        public void OpenVideo(string path)
        {
            // Any open video is stopped and its URL cleared before the new one is set.
            CloseVideo();
            // Both controls are created before PlayerObject, which throws
            // InvalidOperationException when the host has no OCX object.
            CreateControl();
            _player.CreateControl();

            object ocx = PlayerObject();
            SetMember(ocx, "uiMode", "none");
            SetMember(ocx, "stretchToFit", true);
            // Keeps the video from starting on load, so playback begins only through PlayVideo.
            SetMember(Member(ocx, "settings"), "autoStart", false);
            SetMember(ocx, "URL", path);
            _opened = true;
        }

        public void PlayVideo()
        {
            if (!_opened) return;
            Invoke(Member(PlayerObject(), "controls"), "play");
        }

        public void PauseVideo()
        {
            if (!_opened) return;
            Invoke(Member(PlayerObject(), "controls"), "pause");
        }

        public void StopVideo()
        {
            if (!_opened) return;
            Invoke(Member(PlayerObject(), "controls"), "stop");
            // After stopping, the position is set back to 0.
            SeekVideo(0);
        }

        public void SeekVideo(int ms)
        {
            if (!_opened) return;
            // Negative positions clamp to 0; e.g. 2500 ms becomes 2.5 seconds.
            double seconds = Math.Max(0, ms) / 1000.0;
            SetMember(Member(PlayerObject(), "controls"), "currentPosition", seconds);
        }

        public int PositionVideo()
        {
            if (!_opened) return 0;
            object value = Member(Member(PlayerObject(), "controls"), "currentPosition");
            return SecondsToMilliseconds(value);
        }

        public int LengthVideo()
        {
            if (!_opened) return 0;
            object media = Member(PlayerObject(), "currentMedia");
            // With no media loaded the length is 0.
            if (media == null) return 0;
            object value = Member(media, "duration");
            return SecondsToMilliseconds(value);
        }

        public void CloseVideo()
        {
            if (!_opened) return;
            try
            {
                Invoke(Member(PlayerObject(), "controls"), "stop");
                SetMember(PlayerObject(), "URL", "");
            }
            catch { }
            // Cleared even when the stop or URL reset fails, so the form never stays marked as
            // opened.
            _opened = false;
        }

        private object PlayerObject()
        {
            object ocx = _player.OcxObject;
            if (ocx == null) throw new InvalidOperationException("Video Windows Media Player non disponibile.");
            return ocx;
        }

        /// <summary>
        /// Properties are reached by name at run time, so names must match the player object
        /// exactly. A null target returns null without a call.
        /// </summary>
        private static object Member(object target, string name)
        {
            if (target == null) return null;
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null);
        }

        private static void SetMember(object target, string name, object value)
        {
            if (target == null) return;
            target.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, target, new[] { value });
        }

        private static object Invoke(object target, string name)
        {
            if (target == null) return null;
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, null);
        }

        private static int SecondsToMilliseconds(object value)
        {
            if (value == null) return 0;
            try
            {
                double seconds = Convert.ToDouble(value);
                // NaN or infinite values become 0; e.g. 2.3456 seconds rounds to 2346 ms.
                if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return 0;
                return (int)Math.Max(0, Math.Round(seconds * 1000.0));
            }
            catch { return 0; }
        }

        private sealed class WmpHost : AxHost
        {
            public WmpHost() : base("6BF52A52-394A-11d3-B153-00C04F79FAA6") { }
            public object OcxObject { get { return GetOcx(); } }
        }
    }
}
