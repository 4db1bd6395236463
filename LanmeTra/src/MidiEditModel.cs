/*
 * Plain data holders with no behavior: text to add per track, per-track channel, volume and
 * program values, mixer mute, solo and volume state, and a result message.
 */
using System.Collections.Generic;

namespace LanmeTra
{
    internal sealed class MidiTextAddition
    {
        public int Track;
        public int Type;
        public string Text;
    }

    internal sealed class MidiTrackChannelSettings
    {
        /// <summary>
        /// All three values start at -1 and are set independently.
        /// </summary>
        public int Channel = -1;
        public int Volume = -1;
        public int Program = -1;
    }


    internal sealed class MidiTrackPatch
    {
        public int Track;
        public int Channel;
        public int Volume = -1;
        public int Program = -1;
    }

    internal sealed class MidiTrackMixerState
    {
        /// <summary>
        /// Duplicate adds leave each set unchanged; readonly fixes only the references, not their
        /// contents.
        /// </summary>
        public readonly HashSet<int> MutedTracks = new HashSet<int>();
        public readonly HashSet<int> SoloTracks = new HashSet<int>();
        public readonly Dictionary<int, int> TrackVolumes = new Dictionary<int, int>();
    }

    internal sealed class MidiUtilityResult
    {
        public string Message;
    }
}
