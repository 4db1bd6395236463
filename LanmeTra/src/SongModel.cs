/*
 * Plain data classes for a parsed MIDI song with its timed lyric lines and syllables, text and
 * track-name events, chord events, chord-track descriptions, notes and tempo changes; MidiSong
 * holds them all in lists.
 */
using System.Collections.Generic;
namespace LanmeTra {
internal sealed class LyricSyllable { public int TimeMs; public string Text; }
/// <summary>
/// A line spans TimeMs to EndMs, and Syllables starts as an empty list, so code can add to it
/// without a null check.
/// </summary>
internal sealed class LyricLine { public int TimeMs; public int EndMs; public string Text; public bool IsInfo; public List<LyricSyllable> Syllables=new List<LyricSyllable>(); }
/// <summary>
/// Every list field starts empty, so a new song holds no events until they are added.
/// </summary>
internal sealed class MidiSong { public string Path; public string Title; public int Division; public List<MidiInfoEvent> InfoEvents=new List<MidiInfoEvent>(); public List<MidiTrackInfoEvent> TrackInfoEvents=new List<MidiTrackInfoEvent>(); public List<LyricLine> Lines=new List<LyricLine>(); public List<ChordEvent> Chords=new List<ChordEvent>(); public List<int> ChordTracks=new List<int>(); public List<ChordTrackInfo> ChordTrackInfos=new List<ChordTrackInfo>(); public List<MidiNote> ChordSourceNotes=new List<MidiNote>(); public List<MidiTempo> ChordTempoEvents=new List<MidiTempo>(); }
internal sealed class MidiInfoEvent { public int Id; public int Track; public int Tick; public int Type; public string TypeName; public string Text; public bool UsedForKaraoke; }
/// <summary>
/// Both Id fields default to -1 rather than 0.
/// </summary>
internal sealed class MidiTrackInfoEvent { public int Track; public int TrackNameId=-1; public int InstrumentNameId=-1; public string TrackName; public string InstrumentName; }
internal sealed class ChordEvent { public int TimeMs; public string Name; public string ItalianName; public int Bar; public int Track; }
/// <summary>
/// ToString returns Name, so formatting this object as text shows its Name.
/// </summary>
internal sealed class ChordTrackInfo { public int Track; public int PhysicalTrack; public int Channel; public string Name; public string InstrumentName; public bool IsBass; public bool IsStrings; public bool Enabled; public int NoteCount; public override string ToString(){ return Name; } }
/// <summary>
/// Each note keeps its position both in ticks and in milliseconds.
/// </summary>
internal sealed class MidiNote { public int StartTick; public int EndTick; public int StartMs; public int EndMs; public int Note; public int Track; public int SourceId; public int Channel; public int Velocity; }
/// <summary>
/// A value of 500000 microseconds per quarter gives 60000000 / 500000 = 120 quarters per minute.
/// </summary>
internal sealed class MidiTempo { public int Tick; public int MicrosecondsPerQuarter; }
}
