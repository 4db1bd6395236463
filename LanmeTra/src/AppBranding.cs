using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LanmeTra
{
    /// <summary>
    /// The program's icon and wide logo, read once from files beside the executable. Without them
    /// the icon is the executable's own and the logo is null, which callers show as text.
    /// </summary>
    internal static class AppBranding
    {
        private static Icon _icon;
        private static Image _logo;
        private static bool _iconLoaded;
        private static bool _logoLoaded;

        public static Icon LoadIcon()
        {
            if (_iconLoaded) return _icon;
            _iconLoaded = true;
            try
            {
                string path = Path.Combine(Application.StartupPath, "MelraFen.ico");
                _icon = File.Exists(path) ? new Icon(path) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { _icon = null; }
            return _icon;
        }

        public static Image LoadHorizontalLogo()
        {
            if (_logoLoaded) return _logo;
            _logoLoaded = true;
            try
            {
                string path = Path.Combine(Application.StartupPath, "MelraFen-logo.png");
                if (File.Exists(path)) _logo = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            }
            catch { _logo = null; }
            return _logo;
        }
    }
}
