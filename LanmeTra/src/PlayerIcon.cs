namespace LanmeTra
{
    /// <summary>
    /// Values follow declaration order from 0, so inserting a member renumbers later ones.
    /// </summary>
    internal enum PlayerIcon
    {
        Play,
        Pause,
        Stop,
        Restart,
        Back10,
        Forward10
    }
}
