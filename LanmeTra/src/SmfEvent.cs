namespace LanmeTra
{
    /// <summary>
    /// One event of a Standard MIDI File: a channel message with its status made explicit (no
    /// running status), a SysEx (F0/F7) or a meta event (FF) with its payload. Track is the
    /// physical MTrk index, Tick the absolute tick.
    /// </summary>
    internal sealed class SmfEvent
    {
        public int Track;
        public int Tick;
        public int Status;
        public int MetaType;
        public byte[] Data;

        public bool IsMeta { get { return Status == 0xFF; } }
        public bool IsChannel { get { return Status >= 0x80 && Status < 0xF0; } }
        public int Command { get { return Status & 0xF0; } }
        public int Channel { get { return Status & 0x0F; } }
        public bool IsText { get { return IsMeta && MetaType >= 0x01 && MetaType <= 0x0F; } }
        public bool IsNoteOn { get { return Command == 0x90 && IsChannel && Data[1] > 0; } }
        public bool IsNoteOff { get { return IsChannel && (Command == 0x80 || (Command == 0x90 && Data[1] == 0)); } }
        public bool IsEndOfTrack { get { return IsMeta && MetaType == 0x2F; } }

        public string Text
        {
            get { return SmfFile.DecodeText(Data); }
            set { Data = SmfFile.EncodeText(value); }
        }

        public static SmfEvent Meta(int track, int tick, int type, string text)
        {
            return new SmfEvent { Track = track, Tick = tick, Status = 0xFF, MetaType = type, Data = SmfFile.EncodeText(text) };
        }

        public static SmfEvent ChannelMessage(int track, int tick, int status, params byte[] data)
        {
            return new SmfEvent { Track = track, Tick = tick, Status = status, Data = data };
        }
    }
}
