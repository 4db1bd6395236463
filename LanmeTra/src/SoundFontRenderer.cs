/*
 * Renders MIDI files to WAV through an external FluidSynth process and converts WAV to MP3 through
 * FFmpeg, looking for each tool under the application folder first and then on PATH. Rendered WAVs
 * are cached in a temp folder, under a name hashed from both input files' paths, sizes and write
 * times plus gain and transpose, so a changed input gets a new file. RenderTempWav checks that
 * cache and otherwise works under a lock: it may write a transposed MIDI copy, renders into a .tmp
 * file, then moves it into place. RunProcess polls the child process, pumping UI messages and
 * reporting progress until it exits or its timeout passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LanmeTra
{
    internal static class SoundFontRenderer
    {
        /// <summary>
        /// Passed to FluidSynth as -g and also written into the cache key, so changing it gives new
        /// cache names instead of reusing WAVs rendered at the old gain.
        /// </summary>
        private const double FluidSynthGain = 1d;
        /// <summary>
        /// One lock for every cached render, so a second thread waits here and then finds the
        /// finished WAV by the recheck inside the lock.
        /// </summary>
        private static readonly object CacheSync = new object();
        /// <summary>
        /// The temp WAV and transposed MIDI of the renders under way. The lock lets its own thread
        /// in again, and a render on the UI thread pumps messages, so a handler there may start a
        /// render that would rewrite these files; it is refused instead.
        /// </summary>
        private static readonly HashSet<string> FilesInUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Thrown by both RenderTempWav overloads when a re-entrant call would reuse a file listed
        /// in FilesInUse.
        /// </summary>
        private const string RenderInUseMessage = "Conversione SoundFont dello stesso brano gia in corso.";

        public static string SoundFontFolder
        {
            // Resolved from Application.StartupPath, not the current directory.
            get { return Path.Combine(Application.StartupPath, "SoundFonts"); }
        }

        /// <summary>
        /// Returns the first .sf2 file in sorted path order; a missing folder, an empty folder or
        /// any error gives an empty string, never null.
        /// </summary>
        public static string FindDefaultSoundFont()
        {
            try
            {
                if (!Directory.Exists(SoundFontFolder)) return "";
                return Directory.GetFiles(SoundFontFolder, "*.sf2").OrderBy(p => p).FirstOrDefault() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Checks the bundled Tools\FluidSynth\bin, then Tools\FluidSynth, then the startup folder,
        /// and only then PATH; the first existing file wins and an empty string means none was
        /// found.
        /// </summary>
        public static string FindFluidSynth()
        {
            string[] candidates = {
                Path.Combine(Application.StartupPath, "Tools", "FluidSynth", "bin", "fluidsynth.exe"),
                Path.Combine(Application.StartupPath, "Tools", "FluidSynth", "fluidsynth.exe"),
                Path.Combine(Application.StartupPath, "fluidsynth.exe")
            };
            foreach (string p in candidates) if (File.Exists(p)) return p;
            return FindOnPath("fluidsynth.exe");
        }

        /// <summary>
        /// Same search order as FindFluidSynth, with the Tools\FFmpeg folder.
        /// </summary>
        public static string FindFfmpeg()
        {
            string[] candidates = {
                Path.Combine(Application.StartupPath, "Tools", "FFmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(Application.StartupPath, "Tools", "FFmpeg", "ffmpeg.exe"),
                Path.Combine(Application.StartupPath, "ffmpeg.exe")
            };
            foreach (string p in candidates) if (File.Exists(p)) return p;
            return FindOnPath("ffmpeg.exe");
        }

        public static string RenderTempWav(string midiPath, string soundFontPath)
        {
            return RenderTempWav(midiPath, soundFontPath, 0);
        }

        public static string RenderTempWav(string midiPath, string soundFontPath, int transpose)
        {
            // GetCachedWavPath reads both files' sizes, so it throws if either is missing; the
            // first existence check runs without the lock as a fast path.
            string wav = GetCachedWavPath(midiPath, soundFontPath, transpose);
            if (File.Exists(wav)) return wav;

            lock (CacheSync)
            {
                // Rechecked under the lock because another thread may have finished this same
                // render while this one waited.
                if (File.Exists(wav)) return wav;

                string tmp = wav + ".tmp";
                // The lock lets the same thread back in through DoEvents, so a second render of
                // the same key is detected here by its .tmp name.
                if (FilesInUse.Contains(tmp)) throw new InvalidOperationException(RenderInUseMessage);
                // Clears a .tmp left by an earlier failed or timed-out render; delete errors are
                // ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                string source = midiPath;
                string transposedMidi = null;
                if (transpose != 0)
                {
                    // The copy's name depends only on the MIDI file name and the transpose, for
                    // example song.mid with -2 gives t_song_-2.mid. Two MIDIs with the same name
                    // in different folders share it, which is why it is checked against
                    // FilesInUse.
                    transposedMidi = Path.Combine(Path.GetTempPath(), "MelraFenSoundFont",
                        "t_" + Path.GetFileNameWithoutExtension(midiPath) + "_" + transpose + ".mid");
                    Directory.CreateDirectory(Path.GetDirectoryName(transposedMidi));
                    if (FilesInUse.Contains(transposedMidi)) throw new InvalidOperationException(RenderInUseMessage);
                    MidiInfoWriter.TransposeCopy(midiPath, transposedMidi, transpose);
                    source = transposedMidi;
                }
                try
                {
                    FilesInUse.Add(tmp); FilesInUse.Add(transposedMidi);
                    RenderWav(source, soundFontPath, tmp);
                }
                finally
                {
                    // Runs whether or not the render threw, so the marks are always cleared and
                    // the transposed copy removed. A failed .tmp is kept and is deleted by the
                    // next attempt.
                    FilesInUse.Remove(tmp); FilesInUse.Remove(transposedMidi);
                    try { if (transposedMidi != null && File.Exists(transposedMidi)) File.Delete(transposedMidi); } catch { }
                }
                // File.Move fails when the target exists, so any WAV that appeared meanwhile is
                // deleted first.
                if (File.Exists(wav)) File.Delete(wav);
                File.Move(tmp, wav);
            }
            return wav;
        }

        public static string RenderTempWav(string midiPath, string soundFontPath, Action<int> progress)
        {
            return RenderTempWav(midiPath, soundFontPath, 0, progress);
        }

        /// <summary>
        /// The same steps as the overload without progress, except that 100 is reported on a cache
        /// hit and again after a new render.
        /// </summary>
        public static string RenderTempWav(string midiPath, string soundFontPath, int transpose, Action<int> progress)
        {
            string wav = GetCachedWavPath(midiPath, soundFontPath, transpose);
            if (File.Exists(wav))
            {
                if (progress != null) progress(100);
                return wav;
            }

            lock (CacheSync)
            {
                if (File.Exists(wav))
                {
                    if (progress != null) progress(100);
                    return wav;
                }

                string tmp = wav + ".tmp";
                if (FilesInUse.Contains(tmp)) throw new InvalidOperationException(RenderInUseMessage);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                string source = midiPath;
                string transposedMidi = null;
                if (transpose != 0)
                {
                    transposedMidi = Path.Combine(Path.GetTempPath(), "MelraFenSoundFont",
                        "t_" + Path.GetFileNameWithoutExtension(midiPath) + "_" + transpose + ".mid");
                    Directory.CreateDirectory(Path.GetDirectoryName(transposedMidi));
                    if (FilesInUse.Contains(transposedMidi)) throw new InvalidOperationException(RenderInUseMessage);
                    MidiInfoWriter.TransposeCopy(midiPath, transposedMidi, transpose);
                    source = transposedMidi;
                }
                try
                {
                    FilesInUse.Add(tmp); FilesInUse.Add(transposedMidi);
                    RenderWav(source, soundFontPath, tmp, progress);
                }
                finally
                {
                    FilesInUse.Remove(tmp); FilesInUse.Remove(transposedMidi);
                    try { if (transposedMidi != null && File.Exists(transposedMidi)) File.Delete(transposedMidi); } catch { }
                }
                if (File.Exists(wav)) File.Delete(wav);
                File.Move(tmp, wav);
            }
            if (progress != null) progress(100);
            return wav;
        }

        public static bool HasCachedTempWav(string midiPath, string soundFontPath)
        {
            return HasCachedTempWav(midiPath, soundFontPath, 0);
        }

        /// <summary>
        /// Returns false instead of throwing for blank or missing paths or any other error, since
        /// GetCachedWavPath needs both files to exist.
        /// </summary>
        public static bool HasCachedTempWav(string midiPath, string soundFontPath, int transpose)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(midiPath) || !File.Exists(midiPath)) return false;
                if (string.IsNullOrWhiteSpace(soundFontPath) || !File.Exists(soundFontPath)) return false;
                return File.Exists(GetCachedWavPath(midiPath, soundFontPath, transpose));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the key from the lowercased full paths, byte lengths and UTC write ticks of both
        /// files, plus gain and transpose. Saving either file changes its ticks and so its name.
        /// The name is the MIDI base name, an underscore and eight hex digits, with invalid
        /// characters replaced.
        /// </summary>
        private static string GetCachedWavPath(string midiPath, string soundFontPath, int transpose)
        {
            string baseDir = Path.Combine(Path.GetTempPath(), "MelraFenSoundFont");
            // Creates the cache folder as a side effect, even when the caller only checks for a
            // cached file.
            Directory.CreateDirectory(baseDir);
            FileInfo mi = new FileInfo(midiPath);
            FileInfo sf = new FileInfo(soundFontPath);
            string key = mi.FullName.ToLowerInvariant() + "|" + mi.Length + "|" + mi.LastWriteTimeUtc.Ticks + "|" +
                         sf.FullName.ToLowerInvariant() + "|" + sf.Length + "|" + sf.LastWriteTimeUtc.Ticks +
                         "|gain=" + FluidSynthGain.ToString(CultureInfo.InvariantCulture) +
                         "|tr=" + transpose;
            string hash = StableHash(key);
            string file = Path.GetFileNameWithoutExtension(midiPath) + "_" + hash + ".wav";
            return Path.Combine(baseDir, SafeFileName(file));
        }

        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 chars: start from the offset basis, then XOR each
        /// char and multiply by the FNV prime. Unlike string.GetHashCode, it gives the same value
        /// in every run, so cached names stay valid across restarts. Null hashes like the empty
        /// string.
        /// </summary>
        private static string StableHash(string text)
        {
            // unchecked makes the multiply wrap modulo 2^32 instead of throwing in a checked
            // build.
            unchecked
            {
                uint h = 2166136261;
                foreach (char ch in text ?? "")
                {
                    h ^= ch;
                    h *= 16777619;
                }
                return h.ToString("x8");
            }
        }

        public static void RenderWav(string midiPath, string soundFontPath, string outputWav)
        {
            RenderWav(midiPath, soundFontPath, outputWav, null);
        }

        /// <summary>
        /// Checks the tool, the SoundFont and then the MIDI file, throwing
        /// InvalidOperationException for the first one missing.
        /// </summary>
        public static void RenderWav(string midiPath, string soundFontPath, string outputWav, Action<int> progress)
        {
            string fluidsynth = FindFluidSynth();
            if (string.IsNullOrWhiteSpace(fluidsynth))
                throw new InvalidOperationException("FluidSynth non trovato. Inserisci fluidsynth.exe nella cartella Tools\\FluidSynth del programma.");
            if (string.IsNullOrWhiteSpace(soundFontPath) || !File.Exists(soundFontPath))
                throw new InvalidOperationException("SoundFont non trovato. Scegli un file .sf2 valido.");
            if (string.IsNullOrWhiteSpace(midiPath) || !File.Exists(midiPath))
                throw new InvalidOperationException("File MIDI/KAR non trovato.");

            string dir = Path.GetDirectoryName(outputWav);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            long expectedBytes = EstimateWavBytes(midiPath);
            // -n and -i turn off MIDI input and the interactive shell, and -F writes to a file.
            // The output is signed 16-bit WAV at 44100 Hz, which gives the 4 bytes per stereo
            // frame that EstimateWavBytes assumes.
            string args = "-ni -g " + FluidSynthGain.ToString(CultureInfo.InvariantCulture) +
                          " -F " + Quote(outputWav) + " -T wav -O s16 -r 44100 " +
                          Quote(soundFontPath) + " " + Quote(midiPath);
            // 180000 ms gives FluidSynth three minutes before it is killed.
            RunProcess(fluidsynth, args, 180000,
                progress,
                delegate()
                {
                    // -1 means no estimate or no file yet, and RunProcess then skips the update.
                    // For a song whose last event is at 58 s, the estimate is 44 + 60 × 44100 × 4
                    // = 10,584,044 bytes, so a 5,292,022-byte file reports 50. The result is
                    // capped at 99 so that 100 comes only after the process exits.
                    if (expectedBytes <= 0 || !File.Exists(outputWav)) return -1;
                    long len = 0;
                    try { len = new FileInfo(outputWav).Length; } catch { }
                    if (len <= 0) return 0;
                    return (int)Math.Max(0, Math.Min(99, (len * 100L) / expectedBytes));
                });
            if (progress != null) progress(100);
        }

        public static void ConvertWavToMp3(string wavPath, string outputMp3)
        {
            ConvertWavToMp3(wavPath, outputMp3, null);
        }

        /// <summary>
        /// -y overwrites an existing output and -nostdin stops FFmpeg reading the console. Encoding
        /// is 192 kbit/s LAME with a Xing header.
        /// </summary>
        public static void ConvertWavToMp3(string wavPath, string outputMp3, Action<int> progress)
        {
            string ffmpeg = FindFfmpeg();
            if (string.IsNullOrWhiteSpace(ffmpeg))
                throw new InvalidOperationException("FFmpeg non trovato. Inserisci ffmpeg.exe nella cartella Tools\\FFmpeg del programma.");

            string dir = Path.GetDirectoryName(outputMp3);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            DateTime started = DateTime.Now;
            RunProcess(ffmpeg,
                "-y -nostdin -i " + Quote(wavPath) + " -codec:a libmp3lame -b:a 192k -write_xing 1 " + Quote(outputMp3),
                180000,
                progress,
                delegate()
                {
                    // No real progress is measured: it adds 8 per elapsed second and reaches 99
                    // after about 12.4 s.
                    double elapsed = Math.Max(0, (DateTime.Now - started).TotalSeconds);
                    return Math.Min(99, (int)Math.Round(elapsed * 8.0));
                });
            if (progress != null) progress(100);
        }

        private static void RunProcess(string exe, string arguments, int timeoutMs)
        {
            RunProcess(exe, arguments, timeoutMs, null, null);
        }

        private static void RunProcess(string exe, string arguments, int timeoutMs, Action<int> progress, Func<int> progressProvider)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            psi.Arguments = arguments;
            // If the directory can't be derived, the working directory is left at its default.
            try { psi.WorkingDirectory = Path.GetDirectoryName(exe); } catch { }
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // Both streams are read asynchronously into builders, so the child can't stall on a
            // full pipe and its error text is kept for the message.
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();

            using (Process p = Process.Start(psi))
            {
                if (p == null) throw new InvalidOperationException("Impossibile avviare il motore audio.");
                p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) output.AppendLine(e.Data); };
                p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) error.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
                int lastProgress = -1;
                // The process is polled every 60 ms, with the timeout, progress and message
                // pumping checked on each pass.
                while (!p.HasExited)
                {
                    if (DateTime.Now > deadline)
                    {
                        try { p.Kill(); } catch { }
                        throw new TimeoutException("La conversione SoundFont ha impiegato troppo tempo.");
                    }
                    if (progress != null && progressProvider != null)
                    {
                        int value = progressProvider();
                        // Only non-negative values that differ from the last reported one reach
                        // the callback.
                        if (value >= 0 && value != lastProgress)
                        {
                            lastProgress = value;
                            progress(value);
                        }
                    }
                    // Pumps UI messages so a window stays responsive when this runs on the UI
                    // thread. This is also how a handler can start a re-entrant render.
                    try { Application.DoEvents(); } catch { }
                    System.Threading.Thread.Sleep(60);
                }
                // The parameterless WaitForExit also waits for the async readers to drain, so both
                // builders are complete before ExitCode is read.
                p.WaitForExit();
                try { p.CancelOutputRead(); } catch { }
                try { p.CancelErrorRead(); } catch { }
                if (p.ExitCode != 0)
                {
                    string outText = output.ToString();
                    string err = error.ToString();
                    // Uses stderr, or stdout if stderr is blank.
                    string msg = string.IsNullOrWhiteSpace(err) ? outText : err;
                    throw new InvalidOperationException("Errore conversione SoundFont:\r\n" + msg);
                }
            }
        }

        /// <summary>
        /// Takes the latest time among lyric lines, chord source notes and chords, adds a 2 s tail,
        /// and sizes a 44-byte header plus 44100 frames of 4 bytes per second. No events or any
        /// read error give 0, which turns off file-size progress.
        /// </summary>
        private static long EstimateWavBytes(string midiPath)
        {
            try
            {
                MidiKaraokeReader reader = new MidiKaraokeReader();
                MidiSong song = reader.Read(midiPath);
                int endMs = 0;
                if (song.Lines.Count > 0) endMs = Math.Max(endMs, song.Lines.Max(l => Math.Max(l.TimeMs, l.EndMs)));
                if (song.ChordSourceNotes.Count > 0) endMs = Math.Max(endMs, song.ChordSourceNotes.Max(n => Math.Max(n.StartMs, n.EndMs)));
                if (song.Chords.Count > 0) endMs = Math.Max(endMs, song.Chords.Max(c => c.TimeMs));
                if (endMs <= 0) return 0;
                endMs += 2000;
                return 44L + (long)Math.Ceiling((endMs / 1000.0) * 44100.0 * 4.0);
            }
            catch
            {
                return 0;
            }
        }

        private static string FindOnPath(string exe)
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Blank entries are skipped and entries are trimmed; an entry that makes Path.Combine
            // throw is ignored.
            foreach (string part in path.Split(Path.PathSeparator))
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(part)) continue;
                    string candidate = Path.Combine(part.Trim(), exe);
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
            return "";
        }

        private static string Quote(string value)
        {
            // Wraps the value in double quotes and escapes inner quotes with a backslash; null
            // becomes an empty quoted argument.
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        private static string SafeFileName(string text)
        {
            // Replaces each character invalid in a file name with an underscore.
            foreach (char c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
            return text;
        }
    }
}
