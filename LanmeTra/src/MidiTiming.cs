using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeTra
{
    /// <summary>
    /// Tick and millisecond conversion over a tempo map, shared by the reader, the writers and the
    /// player. Each tempo segment adds span x microseconds per quarter / division (at least 1) in
    /// whole microseconds; 500000 applies before the first tempo; the sum is floored to ms.
    /// </summary>
    internal static class MidiTiming
    {
        private const int DefaultTempo = 500000;

        public static int TickToMs(int tick, List<MidiTempo> tempos, int division)
        {
            int div = Math.Max(1, division);
            int tempo = DefaultTempo;
            int lastTick = 0;
            long us = 0;
            foreach (MidiTempo t in Sorted(tempos))
            {
                if (t.Tick > tick) break;
                us += (long)(t.Tick - lastTick) * tempo / div;
                lastTick = t.Tick;
                if (t.MicrosecondsPerQuarter > 0) tempo = t.MicrosecondsPerQuarter;
            }
            us += (long)(tick - lastTick) * tempo / div;
            return (int)(us / 1000L);
        }

        /// <summary>
        /// The first tick whose TickToMs is at least ms, so TickToMs(MsToTick(ms)) gives back ms
        /// within one tick.
        /// </summary>
        public static int MsToTick(int ms, List<MidiTempo> tempos, int division)
        {
            int div = Math.Max(1, division);
            long target = Math.Max(0, ms) * 1000L;
            int tempo = DefaultTempo;
            int lastTick = 0;
            long us = 0;
            foreach (MidiTempo t in Sorted(tempos))
            {
                if (t.Tick > lastTick)
                {
                    long span = (long)(t.Tick - lastTick) * tempo / div;
                    if (us + span >= target) break;
                    us += span;
                    lastTick = t.Tick;
                }
                if (t.MicrosecondsPerQuarter > 0) tempo = t.MicrosecondsPerQuarter;
            }
            long rest = target - us;
            int tick = lastTick + (int)((rest * div + tempo - 1) / tempo);
            while (tick > 0 && TickToMs(tick - 1, tempos, division) >= ms) tick--;
            while (TickToMs(tick, tempos, division) < ms) tick++;
            return tick;
        }

        private static IEnumerable<MidiTempo> Sorted(List<MidiTempo> tempos)
        {
            if (tempos == null) return Enumerable.Empty<MidiTempo>();
            for (int i = 0; i < tempos.Count; i++)
            {
                if (tempos[i] == null || (i > 0 && tempos[i].Tick < tempos[i - 1].Tick)) return tempos.Where(t => t != null).OrderBy(t => t.Tick);
            }
            return tempos;
        }
    }
}
