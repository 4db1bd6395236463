/*
 * Holds a path and a name pair that cannot change once the constructor sets them.
 */
namespace LanmeTra
{
    internal sealed class LivePlaylistItem
    {
        public readonly string Path;
        private readonly string _name;
        public LivePlaylistItem(string path, string name) { Path = path; _name = name; }
        public string Name { get { return _name; } }
    }
}
