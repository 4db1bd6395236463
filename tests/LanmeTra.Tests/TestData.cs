using System;
using System.IO;

namespace LanmeTra.Tests
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME under Mono) at a fresh folder, so tests never
    /// read or write the user's licence, counters or playlists, and gives temp paths inside it.
    /// </summary>
    internal static class TestData
    {
        private static readonly object Gate = new object();
        private static string _root;

        public static string Root
        {
            get
            {
                lock (Gate)
                {
                    if (_root == null)
                    {
                        _root = Path.Combine(Path.GetTempPath(), "melrafen-tests-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(_root);
                        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
                        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        if (!local.StartsWith(_root, StringComparison.Ordinal)) throw new InvalidOperationException("LocalApplicationData not isolated: " + local);
                    }
                    return _root;
                }
            }
        }

        public static string NewPath(string fileName)
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }
    }
}
