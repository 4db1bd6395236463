/*
 * Turns a MIDI karaoke file into a 1920x1080 MP4. It reads the lyrics, renders the audio to a
 * temporary WAV with SoundFontRenderer, writes an ASS subtitle script with per-syllable karaoke
 * timing, and has FFmpeg burn that script onto a black 30 fps video muxed with the audio. Progress
 * runs 0–35 during rendering, is set to 38 once the script is written, is estimated from elapsed
 * time up to 99 while encoding, and is set to 100 when encoding ends. Info lines sit centred in a
 * middle band. Lyric lines alternate between two top rows, so the next line appears while the
 * current one is sung.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    internal static class KaraokeVideoExporter
    {
        /// <summary>
        /// PlayResX/PlayResY use these values, so every ASS coordinate and font size is in video
        /// pixels.
        /// </summary>
        const int VideoWidth = 1920;
        const int VideoHeight = 1080;
        const int KaraokeBaseFontSize = 140;
        const int InfoBaseFontSize = 70;
        /// <summary>
        /// The widths leave equal side margins that match the styles: (1920 − 1810) / 2 = 55 for
        /// Karaoke and (1920 − 1780) / 2 = 70 for Info.
        /// </summary>
        const int KaraokeMaxTextWidth = 1810;
        const int InfoMaxTextWidth = 1780;
        const int KaraokeY1 = 60;
        const int KaraokeY2 = 230;
        const int InfoY = 370;

        /// <summary>
        /// Throws InvalidOperationException when FFmpeg is missing or the song has no lyric lines.
        /// progress may be null.
        /// </summary>
        public static void ExportMidi(string midiPath, string soundFontPath, string outputMp4, Action<int> progress)
        {
            string ffmpeg=SoundFontRenderer.FindFfmpeg(); if(String.IsNullOrWhiteSpace(ffmpeg)) throw new InvalidOperationException("FFmpeg non trovato. Inserisci ffmpeg.exe nella cartella Tools\\FFmpeg del programma.");
            MidiSong song=new MidiKaraokeReader().Read(midiPath); if(song==null||song.Lines==null||song.Lines.Count==0) throw new InvalidOperationException("Il brano non contiene un testo karaoke da esportare.");
            // Renderer progress is scaled by 0.35 and capped at 35, e.g. 60 becomes 21.
            string wav=SoundFontRenderer.RenderTempWav(midiPath,soundFontPath,value=>{ if(progress!=null) progress(Math.Min(35,(int)Math.Round(value*0.35))); }), dir=Path.Combine(Path.GetTempPath(),"MelraFenVideo"); Directory.CreateDirectory(dir);
            // The GUID in the file name keeps simultaneous exports from overwriting each other's
            // script.
            string ass=Path.Combine(dir,"karaoke_"+Guid.NewGuid().ToString("N")+".ass");
            // The finally block deletes the script even when encoding throws, and swallows
            // deletion errors so they cannot replace the original exception.
            try
            {
                // UTF8Encoding(false) writes no byte order mark in front of the [Script Info]
                // header.
                File.WriteAllText(ass,BuildAss(song),new UTF8Encoding(false)); if(progress!=null) progress(38); RunFfmpeg(ffmpeg,wav,ass,outputMp4,GetDurationMs(song),progress);
            }
            finally { try{ if(File.Exists(ass)) File.Delete(ass);}catch{} }
        }

        static string BuildAss(MidiSong song)
        {
            StringBuilder b=new StringBuilder();
            b.AppendLine("[Script Info]");
            b.AppendLine("ScriptType: v4.00+");
            b.AppendLine("PlayResX: " + VideoWidth);
            b.AppendLine("PlayResY: " + VideoHeight);
            b.AppendLine("WrapStyle: 2");
            b.AppendLine("ScaledBorderAndShadow: yes");
            b.AppendLine();
            b.AppendLine("[V4+ Styles]");
            b.AppendLine("Format: Name,Fontname,Fontsize,PrimaryColour,SecondaryColour,OutlineColour,BackColour,Bold,Italic,Underline,StrikeOut,ScaleX,ScaleY,Spacing,Angle,BorderStyle,Outline,Shadow,Alignment,MarginL,MarginR,MarginV,Encoding");
            // ASS colours are &HAABBGGRR, so Karaoke text is white (secondary) before a syllable
            // is reached and red (primary) after it. Info is yellow in both slots, so it never
            // changes colour.
            b.AppendLine("Style: Karaoke,Arial," + KaraokeBaseFontSize + ",&H000000FF,&H00FFFFFF,&H00000000,&H00000000,-1,0,0,0,100,100,0,0,1,5,0,8,55,55,55,1");
            b.AppendLine("Style: Info,Arial," + InfoBaseFontSize + ",&H0000FFFF,&H0000FFFF,&H00000000,&H00000000,-1,0,0,0,100,100,0,0,1,4,0,8,70,70,65,1");
            b.AppendLine();
            b.AppendLine("[Events]");
            b.AppendLine("Format: Layer,Start,End,Style,Name,MarginL,MarginR,MarginV,Effect,Text");
            // BuildInfoTimings indexes its arrays by position in this filtered, time-sorted list,
            // so the same list must be used for both.
            List<LyricLine> lines=song.Lines.Where(l=>l!=null&&!String.IsNullOrWhiteSpace(l.Text)).OrderBy(l=>l.TimeMs).ToList();
            int[] infoStarts, infoEnds;
            BuildInfoTimings(lines,GetDurationMs(song),out infoStarts,out infoEnds);
            int karaokeRow=0;
            for(int i=0;i<lines.Count;i++)
            {
                LyricLine line=lines[i];
                int start,end;
                if(line.IsInfo){ start=infoStarts[i]; end=infoEnds[i]; }
                else
                {
                    // A lyric line appears when the previous lyric line starts, so two rows are
                    // visible at once. After an info line, or for the first line, it appears 2.5 s
                    // early instead, e.g. a line at 12000 ms after an info line shows from 9500.
                    start=(i==0)?Math.Max(0,line.TimeMs-2500):(lines[i-1].IsInfo?Math.Max(0,line.TimeMs-2500):Math.Max(0,lines[i-1].TimeMs));
                    // The line stays until the next line's time, or until the next info line's
                    // computed start. The last line lasts until max(end + 1800, time + 4500).
                    end=(i+1<lines.Count)?(lines[i+1].IsInfo?infoStarts[i+1]:lines[i+1].TimeMs):Math.Max(GetLineEnd(line)+1800,line.TimeMs+4500);
                    if(end<=start) end=start+500;
                }
                int y; string style; int fitSize; string text;
                if(line.IsInfo)
                {
                    y=InfoY; style="Info";
                    fitSize=GetFittedFontSize(line.Text,InfoBaseFontSize,InfoMaxTextWidth,34);
                    text=Escape(line.Text);
                }
                else
                {
                    // karaokeRow counts only lyric lines, so info lines in between do not break
                    // the top/second row alternation.
                    y=(karaokeRow++%2==0)?KaraokeY1:KaraokeY2; style="Karaoke";
                    fitSize=GetFittedFontSize(line.Text,KaraokeBaseFontSize,KaraokeMaxTextWidth,62);
                    text=BuildKaraokeText(line,start);
                }
                // \pos places the anchor at x 960. \an5 centres info text on that point, \an8
                // hangs lyric text below it, and \fs overrides the style size with the fitted one.
                string align=line.IsInfo?@"\an5":@"\an8";
                b.Append("Dialogue: 0,").Append(AssTime(start)).Append(",").Append(AssTime(end)).Append(",").Append(style).Append(",,0,0,0,,{").Append(align).Append(@"\pos(").Append(VideoWidth/2).Append(",").Append(y).Append(@")\fs").Append(fitSize).Append("}").Append(text).AppendLine();
            }
            return b.ToString();
        }

        /// <summary>
        /// Works in three passes. Leading info lines share the span up to 2.5 s before the first
        /// lyric evenly; for example, 3 lines with a first lyric at 14500 get 0–4000, 4000–8000 and
        /// 8000–12000. If there are no lyrics they share the song length, at least 4000 ms. Later
        /// info lines start after the previous lyric line ends and end 2.5 s before the next one. A
        /// final pass separates consecutive info lines. Entries for lyric lines stay 0.
        /// </summary>
        internal static void BuildInfoTimings(List<LyricLine> lines,int songDuration,out int[] starts,out int[] ends)
        {
            starts=new int[lines.Count];
            ends=new int[lines.Count];
            int firstKaraoke=lines.FindIndex(l=>!l.IsInfo);
            int infoBefore=(firstKaraoke<0)?lines.Count:firstKaraoke;
            int introEnd=(firstKaraoke>=0)?Math.Max(0,lines[firstKaraoke].TimeMs-2500):Math.Max(4000,songDuration);
            for(int i=0;i<infoBefore;i++)
            {
                // The long cast keeps introEnd * i from overflowing on long songs.
                starts[i]=(int)((long)introEnd*i/infoBefore);
                ends[i]=(int)((long)introEnd*(i+1)/infoBefore);
                if(ends[i]<=starts[i]) ends[i]=starts[i]+800;
            }
            for(int i=infoBefore;i<lines.Count;i++)
            {
                if(!lines[i].IsInfo) continue;
                LyricLine previousKaraoke=null;
                for(int j=i-1;j>=0;j--) if(!lines[j].IsInfo){ previousKaraoke=lines[j]; break; }
                int start=(previousKaraoke==null)?0:Math.Max(lines[i].TimeMs,GetLineEnd(previousKaraoke)+120);
                int nextKaraoke=-1;
                for(int j=i+1;j<lines.Count;j++) if(!lines[j].IsInfo){ nextKaraoke=j; break; }
                int end=(nextKaraoke>=0)?Math.Max(start+800,lines[nextKaraoke].TimeMs-2500):Math.Max(start+4000,songDuration);
                starts[i]=start; ends[i]=end;
            }
            for(int i=0;i<lines.Count;i++)
            {
                if(!lines[i].IsInfo) continue;
                int next=i+1;
                if(next<lines.Count&&lines[next].IsInfo)
                {
                    // Going in order, a pushed start can push the following info line again, so
                    // clashes cascade forward in 1800 ms steps.
                    if(starts[next]<=starts[i]) starts[next]=starts[i]+1800;
                    ends[i]=Math.Min(ends[i],starts[next]);
                }
                if(ends[i]<=starts[i]) ends[i]=starts[i]+800;
            }
        }

        /// <summary>
        /// Durations are in centiseconds. A plain \k holds the text unhighlighted from the event
        /// start to the first syllable, then each syllable sweeps with \kf until the next
        /// syllable's time. The last syllable sweeps until max(its time + 700, line end). Example:
        /// event 9500, syllables at 10000 and 10400 give {\k50} then {\kf40} for the first
        /// syllable.
        /// </summary>
        static string BuildKaraokeText(LyricLine line,int eventStart)
        {
            var syls=line.Syllables==null?new List<LyricSyllable>():line.Syllables.Where(s=>s!=null).OrderBy(s=>s.TimeMs).ToList();
            // Without syllables, the whole line switches colour at once when its own time is
            // reached.
            if(syls.Count==0) return @"{\k"+Math.Max(1,(line.TimeMs-eventStart)/10)+"}"+Escape(line.Text);
            StringBuilder b=new StringBuilder();
            int first=Math.Max(0,syls[0].TimeMs-eventStart);
            if(first>0) b.Append(@"{\k").Append(Math.Max(1,first/10)).Append("}");
            for(int i=0;i<syls.Count;i++)
            {
                int next=(i+1<syls.Count)?syls[i+1].TimeMs:Math.Max(syls[i].TimeMs+700,line.EndMs);
                int dur=Math.Max(10,next-syls[i].TimeMs);
                b.Append(@"{\kf").Append(Math.Max(1,dur/10)).Append("}").Append(Escape(syls[i].Text));
            }
            return b.ToString();
        }

        /// <summary>
        /// Calcola una dimensione font che faccia stare il testo nella larghezza massima.
        ///
        /// Arial Bold a fontsize=baseSize, misurata da WinForms con Arial/Bold.
        /// La scala del testo è applicata con un fattore di sicurezza per evitare
        /// differenze sub-pixel tra WinForms, libass e FFmpeg.
        /// </summary>
        static int GetFittedFontSize(string text,int baseSize,int maxWidth,int minSize)
        {
            if(string.IsNullOrWhiteSpace(text)) return baseSize;
            string normalized=text.Replace("\r"," ").Replace("\n"," ").Trim();
            using(Font ruler=new Font("Arial",baseSize,FontStyle.Bold,GraphicsUnit.Pixel))
            {
                // The ruler uses pixel units, the same scale as the ASS font size under PlayResY
                // 1080.
                Size measured=TextRenderer.MeasureText(normalized,ruler,new Size(Int32.MaxValue,Int32.MaxValue),TextFormatFlags.NoPadding|TextFormatFlags.SingleLine);
                if(measured.Width<=maxWidth) return baseSize;
                float scale=maxWidth/(float)Math.Max(1,measured.Width);
                // Example: text measuring 2262 px at size 140 against 1810 gives scale 0.8002, so
                // 140 × 0.8002 × 0.97 ≈ 108.7, floored to 108. At minSize the text can still be
                // wider than maxWidth.
                return Math.Max(minSize,(int)Math.Floor(baseSize*scale*0.97f));
            }
        }

        /// <summary>
        /// At least 10 s; otherwise 3 s after the latest line end or 2 s after the latest chord
        /// note end, whichever is larger. This value drives the info timings and the progress
        /// estimate.
        /// </summary>
        static int GetDurationMs(MidiSong song)
        {
            int end=10000;
            if(song.Lines.Count>0) end=Math.Max(end,song.Lines.Max(l=>GetLineEnd(l))+3000);
            if(song.ChordSourceNotes.Count>0) end=Math.Max(end,song.ChordSourceNotes.Max(n=>n.EndMs)+2000);
            return end;
        }

        internal static int GetLineEnd(LyricLine line)
        {
            int end=Math.Max(line.TimeMs,line.EndMs);
            // Syllables carry only start times, so the last one is assumed to last 900 ms.
            if(line.Syllables!=null&&line.Syllables.Count>0) end=Math.Max(end,line.Syllables.Max(s=>s.TimeMs)+900);
            return end;
        }

        static void RunFfmpeg(string ffmpeg,string wav,string ass,string output,int durationMs,Action<int> progress)
        {
            // Prepares the path for the filter option string: backslashes become forward slashes,
            // and colons and quotes are escaped. For example C:\Temp\a.ass becomes C\:/Temp/a.ass.
            string subtitles=ass.Replace("\\","/").Replace(":","\\:").Replace("'","\\'");
            var psi=new ProcessStartInfo();
            // The lavfi colour source never ends, so -shortest stops the video when the WAV ends.
            psi.FileName=ffmpeg; psi.Arguments="-y -nostdin -f lavfi -i color=c=black:s="+VideoWidth+"x"+VideoHeight+":r=30 -i "+Quote(wav)+" -vf \"ass='"+subtitles+"'\" -c:v libx264 -preset medium -crf 20 -pix_fmt yuv420p -c:a aac -b:a 192k -shortest "+Quote(output);
            psi.UseShellExecute=false; psi.CreateNoWindow=true; psi.RedirectStandardError=true; psi.RedirectStandardOutput=true;
            var error=new StringBuilder();
            using(Process p=Process.Start(psi))
            {
                if(p==null) throw new InvalidOperationException("Impossibile avviare FFmpeg.");
                // stderr is drained asynchronously so a full pipe cannot stall FFmpeg, and it is
                // kept for the error message.
                p.ErrorDataReceived+=(sender,e)=>{ if(e.Data!=null) error.AppendLine(e.Data); };
                p.BeginErrorReadLine();
                DateTime started=DateTime.Now;
                while(!p.HasExited)
                {
                    // Encoding is expected to take 35% of the song length, at least 10 s. For a
                    // 180 s song that is 63 s, so after 31.5 s progress reads 38 + 30 = 68, and it
                    // stays at or below 99 until exit.
                    double expected=Math.Max(10,durationMs/1000.0*0.35);
                    int into=38+(int)Math.Min(61,(DateTime.Now-started).TotalSeconds/expected*61);
                    if(progress!=null) progress(into);
                    System.Threading.Thread.Sleep(250);
                }
                // The parameterless WaitForExit also waits for the asynchronous stderr handlers,
                // so the error text is complete before ExitCode is checked.
                p.WaitForExit();
                if(p.ExitCode!=0) throw new InvalidOperationException("Errore creazione MP4 karaoke:\r\n"+error);
            }
            if(progress!=null) progress(100);
        }

        /// <summary>
        /// Backslashes and braces are escaped because ASS reads them as override tags, and line
        /// breaks become the ASS hard break \N.
        /// </summary>
        static string Escape(string text) { return (text??"").Replace(@"\","\\\\").Replace("{","\\{").Replace("}","\\}").Replace("\r","").Replace("\n",@"\N"); }
        /// <summary>
        /// Formats as H:MM:SS.cc, e.g. 3723456 ms becomes 1:02:03.45. Negative values are clamped
        /// to 0.
        /// </summary>
        static string AssTime(int ms) { ms=Math.Max(0,ms); int s=ms/1000; return (s/3600)+":"+((s/60)%60).ToString("00")+":"+(s%60).ToString("00")+"."+((ms%1000)/10).ToString("00"); }
        static string Quote(string value) { return "\""+(value??"").Replace("\"","\\\"")+"\""; }
    }
}
