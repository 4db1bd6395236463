namespace LanmeTra
{
    /// <summary>
    /// One MIDI output choice: -1 is the MIDI Mapper, 0..N-1 the winmm devices. The combos show
    /// it by its Name.
    /// </summary>
    internal sealed class MidiOutDevice
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }
}
