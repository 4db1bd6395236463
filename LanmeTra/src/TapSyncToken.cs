namespace LanmeTra
{
    /// <summary>
    /// The writer marks a line start with "\" when LineIndex jumps by more than one.
    /// </summary>
    internal sealed class TapSyncToken
    {
        public string Text;
        public int TimeMs;
        public bool LineStart;
        public int LineIndex;
        public bool IsInfo;
    }
}
