namespace LanmeTra
{
    /// <summary>
    /// Edition facts read across the program. LiteMode is a get-only property, not a constant, so
    /// the Lite branches stay ordinary code.
    /// </summary>
    internal static class AppInfo
    {
        public const string ProductName = "MelraFen 2026 Free";

        public static bool LiteMode { get { return false; } }

        public static bool IncludeLiturgy { get { return true; } }
    }
}
