/*
 * Turns the player's PS2 disc image into a playable port and prepares everything needed to start
 * it. GameState finds the checkout folder and gathers its paths, the facts from game.json and the
 * choices in launcher.ini. DiscImage checks an image by reading the boot file named in its
 * SYSTEM.CNF. BuildRunner starts build-game.ps1 through PowerShell, copies each output line into a
 * timestamped log, raises Line for it and reports the exit code through Finished;
 * ProgressParser.Feed reads such lines into a percentage, a status and a detail text. GameState
 * also builds the command line and environment for ps2run.exe, and KeysFile edits the game's
 * keys.ini while keeping the user's other lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SpyroLauncher
{
    // Translates what build-game.ps1 says into one bar that never goes backwards.
    class ProgressParser
    {
        /// <summary>
        /// Stays 0 until the first recognised line; after that it is a fixed stage position, a
        /// download share or a step or round position.
        /// </summary>
        public int Percent;
        public string Status = T.Get("stage.start");
        public string Detail = "";
        public bool Faster;
        string stage = "";

        static readonly Regex Download = new Regex(@"^@app download (\d+) (\d+)");
        /// <summary>
        /// The stage number is a single digit, so "== [3/6]" matches and "== [10/6]" does not.
        /// </summary>
        static readonly Regex Step = new Regex(@"^== \[(\d)/6\]");
        /// <summary>
        /// For example "[port] testing round 3 of at most 10".
        /// </summary>
        static readonly Regex Round = new Regex(@"^\[port\] testing round (\d+) of at most (\d+)");

        // One line of the build's output. true when it carried information.
        public bool Feed(string line)
        {
            // The download match is taken first but is only used below, once the line is known not
            // to be a stage line.
            var m = Download.Match(line);
            if (line.StartsWith("@stage "))
            {
                // The name is trimmed, so a trailing carriage return or blank does not stop the
                // switch from matching.
                stage = line.Substring(7).Trim();
                // A stage line clears the previous stage's detail text.
                Detail = "";
                // An unknown stage name keeps Percent and Status, but the line still counts as
                // information.
                switch (stage)
                {
                    case "tools": Set(2, "stage.tools"); break;
                    case "setup": Set(18, "stage.setup"); break;
                    case "port": Set(26, Faster ? "stage.faster" : "stage.port"); break;
                    case "play": Set(98, "stage.play"); break;
                }
                return true;
            }
            if (m.Success && stage == "tools")
            {
                // The total is clamped to at least 1 so a zero total cannot divide by zero, and
                // Math.Min below caps a received count that runs past the total.
                double got = double.Parse(m.Groups[1].Value), all = Math.Max(1, double.Parse(m.Groups[2].Value));
                // Worked: 7340032 of 14680064 bytes is 0.5, 14 * 0.5 = 7, so the bar shows 9.
                // Downloads fill 2 to 16, just below the setup stage's 18.
                Percent = 2 + (int)(14 * Math.Min(1.0, got / all));
                // Dividing by 1048576 turns bytes into whole MiB, here 7 and 14.
                Detail = T.Format("download", (int)(got / 1048576), (int)(all / 1048576));
                return true;
            }
            m = Step.Match(line);
            if (m.Success && stage == "port")
            {
                // The digits 0, 7, 8 and 9 fall through the switch and leave the bar unchanged,
                // but the line still returns true.
                switch (m.Groups[1].Value)
                {
                    case "1":
                        Percent = 27; Detail = T.Get("step.disc"); break;
                    case "2":
                        Percent = 29; Detail = T.Get("step.executable"); break;
                    case "3":
                        Percent = 31; Detail = T.Get("step.translate"); break;
                    case "4":
                        Percent = 36; Detail = T.Get("step.exploreStart"); break;
                    case "5":
                        Percent = 86; Detail = T.Get("step.vector"); break;
                    case "6":
                        Percent = 89; Detail = T.Get("step.compile"); break;
                }
                return true;
            }
            m = Round.Match(line);
            if (m.Success && stage == "port")
            {
                // The round count is clamped to 1 so "of at most 0" cannot divide by zero.
                int r = int.Parse(m.Groups[1].Value), n = Math.Max(1, int.Parse(m.Groups[2].Value));
                // Integer arithmetic: round 3 of 10 gives 36 + 96 / 10 = 45, and round 10 of 10
                // gives 36 + 432 / 10 = 79.
                Percent = 36 + 48 * (r - 1) / n;       // 36..84 across the exploration
                Detail = T.Format("step.explore", r, n);
                return true;
            }
            // A line that matches nothing, or that matches outside its stage, leaves every field
            // untouched.
            return false;
        }

        // In the build's own words, with the bar at where that step usually is.
        void Set(int percent, string key)
        {
            // Only stage lines come here. The percent is a fixed position and is not taken from
            // the line.
            Percent = percent;
            Status = T.Get(key);
        }
    }

    // Runs the build command and streams every line of its output into a log file and to the caller.
    class BuildRunner
    {
        public event Action<string> Line;                  // live, lines land on a worker thread
        public event Action<int, string> Finished;         // exit code, path of the log file
        /// <summary>
        /// Set by Start before anything is written; the same path is later passed to Finished.
        /// </summary>
        public string LogPath;
        Process process;
        readonly object gate = new object();   // one log line at a time, even when exit runs together with a read
        /// <summary>
        /// Created in Start and disposed and cleared in the Exited handler, as is process. Write
        /// checks it under gate.
        /// </summary>
        StreamWriter log;
        /// <summary>
        /// Set by Cancel before taskkill runs, so the exit line in the log ends with "(cancelled)".
        /// </summary>
        public bool Cancelled;

        // PowerShell is addressed through System32, not through PATH.
        public void Start(GameState state, string iso, bool faster)
        {
            string dir = Path.Combine(state.Work, "logs");
            Directory.CreateDirectory(dir);
            // One log per build, named from the local time to the second. The writer below opens
            // it with append off.
            LogPath = Path.Combine(dir, "build-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            // Shared read: the launcher's own log viewer can open the running build's log.
            log = new StreamWriter(LogPath, false, new UTF8Encoding(false)) { AutoFlush = true };

            string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            // -NoProfile keeps the user's profile scripts out of the build, and Bypass lets the
            // script run whatever the machine's policy is. Paths are quoted so spaces survive.
            string args = "-NoProfile -ExecutionPolicy Bypass -File \"" + state.Script + "\" -Iso \"" + iso + "\"";
            if (faster) args += " -Faster";
            // Patch sections are passed only when some are chosen and the local pnach file exists;
            // they are joined with "|" into one quoted argument.
            string[] picks = Pnach.Split(state.ChosenPatches);
            if (picks.Length > 0 && File.Exists(Pnach.LocalPath(state)))
                args += " -Pnach \"" + Pnach.LocalPath(state) + "\" -Sections \"" + string.Join("|", picks) + "\"";
            // The full command line becomes the first line of the log.
            Write("launcher: " + shell + " " + args);

            var startInfo = new ProcessStartInfo(shell, args)
            {
                WorkingDirectory = state.Root, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            // EnableRaisingEvents is required for Exited to fire.
            process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            // Null data marks the end of a stream and is dropped. Both streams feed the same log
            // and Line in arrival order, with no marker of which stream a line came from.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) Write(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Write(e.Data); };
            process.Exited += (s, e) =>
            {
                process.WaitForExit();                       // make sure the last output arrived
                int code = process.ExitCode;
                Write("launcher: build-game.ps1 ended with exit code " + code + (Cancelled ? " (cancelled)" : ""));
                // Disposing under gate means a Write that races with exit sees either a live
                // writer or null, and Cancel either a live process or null.
                lock (gate) { log.Dispose(); log = null; process.Dispose(); process = null; }
                // Raised on the thread that runs Exited, not on the UI thread.
                if (Finished != null) Finished(code, LogPath);
            };
            // The handlers are attached before Start, and the asynchronous reads can only begin
            // after Start because they need the redirects set above.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        void Write(string text)
        {
            lock (gate)
                if (log != null) log.WriteLine(text);        // Exited can land after Dispose otherwise
            // Line is raised outside the lock, so a slow subscriber does not hold the log writer.
            if (Line != null) Line(text);
        }

        // taskkill walks the child tree, so the build's child processes do not outlive it.
        public void Cancel()
        {
            // Nothing to do before Start or after the process has ended.
            lock (gate) if (process == null || process.HasExited) return;
            Cancelled = true;
            try
            {
                // /T takes the whole tree under the PowerShell process and /F forces it.
                var kill = new ProcessStartInfo("taskkill", "/T /F /PID " + process.Id) { CreateNoWindow = true, UseShellExecute = false };
                // Waits up to 10 seconds for taskkill, and a failure to run it is swallowed.
                // Exited still reports the code once the build ends.
                Process.Start(kill).WaitForExit(10000);
            }
            catch (Exception) { }
        }
    }

    // Reads the basename of a disc image's boot file and nothing more: every PS2 disc ships a SYSTEM.CNF in
    // its root folder with a BOOT2 line, and the executable is named there.
    static class DiscImage
    {
        /// <summary>
        /// ISO 9660 logical sector size; every offset below is a sector number times this.
        /// </summary>
        const int Sector = 2048;

        // Throws InvalidDataException when the file is not a disc image this can read.
        public static string BootProgram(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] descriptor = ReadAt(stream, 16L * Sector, Sector);           // sector 16: the volume descriptor set
                // Type byte 1 followed by "CD001" marks a primary volume descriptor.
                if (descriptor[0] != 1 || Encoding.ASCII.GetString(descriptor, 1, 5) != "CD001")
                    throw new InvalidDataException("no ISO 9660 file system (sector 16 is not a primary volume descriptor)");
                // The root directory record starts at byte 156 of the descriptor. These are the
                // little-endian halves of ISO 9660's both-byte-order fields.
                uint rootSector = BitConverter.ToUInt32(descriptor, 158);           // root directory record: +2 extent, +10 size
                uint rootSize = BitConverter.ToUInt32(descriptor, 166);
                // The 1 MiB cap keeps a damaged size from allocating a huge buffer.
                if (rootSize == 0 || rootSize > 1048576) throw new InvalidDataException("the root directory is not readable");
                byte[] root = ReadAt(stream, rootSector * Sector, (int)rootSize);

                for (int pos = 0; pos < root.Length; )                              // records never cross a sector
                {
                    // Byte 0 of each record holds that record's length.
                    int length = root[pos];
                    // A zero length means padding up to the end of the sector; for example pos
                    // 2100 jumps to (2100 / 2048 + 1) * 2048 = 4096.
                    if (length == 0) { pos = (pos / Sector + 1) * Sector; continue; }
                    // 33 bytes is the fixed part of a record. Without this check, reading the name
                    // length at byte 32 and the name after it could run past the buffer.
                    if (pos + 33 > root.Length) break;
                    // The name length is clamped to what is left of the buffer. The match ignores
                    // case but needs the ";1" version suffix.
                    if (Encoding.ASCII.GetString(root, pos + 33, Math.Min(root[pos + 32], root.Length - pos - 33))
                            .Equals("SYSTEM.CNF;1", StringComparison.OrdinalIgnoreCase))
                    {
                        // Extent and size sit at bytes 2 and 10 of the record, as in the root
                        // record above.
                        uint extent = BitConverter.ToUInt32(root, pos + 2), size = BitConverter.ToUInt32(root, pos + 10);
                        // Only the first 4096 bytes of SYSTEM.CNF are read.
                        string cnf = Encoding.ASCII.GetString(ReadAt(stream, extent * Sector, (int)Math.Min(size, 4096)));
                        // "BOOT2 = cdrom0:\ABCD_123.45;1" yields ABCD_123.45. The backslash is
                        // optional, and the name stops at ";" or whitespace.
                        Match boot = Regex.Match(cnf, @"BOOT2\s*=\s*cdrom0:\\?([^;\s]+)", RegexOptions.IgnoreCase);
                        if (!boot.Success) throw new InvalidDataException("SYSTEM.CNF has no BOOT2 line (not a PS2 game disc)");
                        return boot.Groups[1].Value.ToUpperInvariant();
                    }
                    pos += length;
                }
                // Reached when the records run out or the loop breaks on a truncated record.
                throw new InvalidDataException("no SYSTEM.CNF in the root folder (not a PS2 game disc)");
            }
        }

        static byte[] ReadAt(FileStream file, long offset, int count)
        {
            // Checked up front, so a short file fails with this message instead of a partial read.
            if (offset + count > file.Length)
                throw new InvalidDataException("the file ends early (is it a whole disc image?)");
            var bytes = new byte[count];
            file.Seek(offset, SeekOrigin.Begin);
            for (int done = 0; done < count; )
            {
                // FileStream.Read can return fewer bytes than asked for, so it loops until count
                // bytes are filled.
                int read = file.Read(bytes, done, count - done);
                if (read <= 0) throw new InvalidDataException("the file ends early");
                done += read;
            }
            return bytes;
        }
    }

    // The game being ported, read from game/game.json; missing fields keep these defaults.
    class GameInfo
    {
        /// <summary>
        /// Used when game.json is absent or lacks a field.
        /// </summary>
        public string Name = "SpyroEternalNight";
        public string Title = "The Legend of Spyro: The Eternal Night";
        public string Serial = "SLUS-21607";
        public string Elf = "SLUS_216.07";
        public string Crc = "B80CE8EC";

        public static GameInfo Load(string path)
        {
            var info = new GameInfo();
            if (!File.Exists(path)) return info;
            string text = File.ReadAllText(path);
            info.Name = Field(text, "name", info.Name);
            info.Title = Field(text, "title", info.Title);
            info.Serial = Field(text, "serial", info.Serial);
            info.Elf = Field(text, "elf", info.Elf);
            info.Crc = Field(text, "crc", info.Crc);
            return info;
        }

        // A "key": "value" string field, or the fallback.
        static string Field(string json, string key, string fallback)
        {
            // A regex, not a JSON parser. It finds the first "key": "value" pair anywhere in the
            // text, ignores nesting and takes the value up to the next quote without unescaping.
            // Numbers and other non-string values do not match and give the fallback.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : fallback;
        }
    }

    // work/launcher.ini: the launcher's choices as key=value lines.
    class Settings
    {
        readonly string path;
        /// <summary>
        /// Keys compare without regard to case.
        /// </summary>
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Settings(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                int i = raw.IndexOf('=');
                // A key needs at least one character before '=', and lines starting with '#' are
                // skipped. Keys and values are trimmed, and a later line with the same key wins.
                if (i > 0 && !raw.TrimStart().StartsWith("#"))
                    values[raw.Substring(0, i).Trim()] = raw.Substring(i + 1).Trim();
            }
        }

        public string Get(string key, string fallback)
        {
            string value;
            bool has = values.TryGetValue(key, out value);
            // An empty value counts as unset and gives the fallback.
            return has && value.Length > 0 ? value : fallback;
        }

        public void Set(string key, string value)
        {
            // Null is stored as empty, which Get then treats as unset.
            values[key] = value ?? "";
            // Each Set rewrites the whole file as a fixed header plus every key, so comments read
            // from the file are not kept.
            var lines = new List<string> { "# The Eternal Night launcher settings" };
            foreach (var pair in values) lines.Add(pair.Key + "=" + pair.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }
    }

    // Everything the launcher needs to know about the current folder.
    class GameState
    {
        public readonly string Root;            // folder holding scripts/ and game/
        public readonly string Work;            // work
        public readonly string Recomp;          // work/recomp
        public readonly string Script;          // scripts/build-game.ps1
        public readonly string GameDir;         // work/recomp/games/<name>
        public readonly GameInfo Info;
        public readonly Settings Settings;

        public GameState(string root)
        {
            Root = root;
            Work = Path.Combine(root, "work");
            Recomp = Path.Combine(Work, "recomp");
            Script = Path.Combine(root, Path.Combine("scripts", "build-game.ps1"));
            Info = GameInfo.Load(Path.Combine(root, Path.Combine("game", "game.json")));
            // GameDir depends on Info.Name, so Info has to be loaded first.
            GameDir = Path.Combine(Recomp, Path.Combine("games", Info.Name));
            Settings = new Settings(Path.Combine(Work, "launcher.ini"));
        }

        // Walks up from the launcher executable until it reaches the checkout.
        public static string FindRoot(string start)
        {
            // Walks through the parent folders. The drive-root check below and the null from
            // GetDirectoryName both end the walk.
            for (string dir = start; dir != null; dir = Path.GetDirectoryName(dir))
            {
                if (File.Exists(Path.Combine(dir, Path.Combine("scripts", "build-game.ps1")))) return dir;
                if (Path.GetPathRoot(dir) == dir) break;
            }
            // If no folder holds the script, start itself is returned, and Prepared then reads
            // false.
            return start;
        }

        // True once build-game.ps1 has left its marker and the script is still there.
        public bool Prepared { get { return File.Exists(Path.Combine(Recomp, ".spyro-prepared")) && File.Exists(Script); } }

        // The runner built for this game.
        public string Exe { get { return Path.Combine(Recomp, Path.Combine("build", Path.Combine("native-" + Info.Name, "ps2run.exe"))); } }
        public string PatchedElf { get { return Path.Combine(GameDir, Path.Combine("patched", Info.Elf)); } }
        public string DiscCopy { get { return Path.Combine(GameDir, "disc.iso"); } }
        /// <summary>
        /// All three files must exist: the runner, the patched executable and the disc copy.
        /// </summary>
        public bool Installed { get { return File.Exists(Exe) && File.Exists(PatchedElf) && File.Exists(DiscCopy); } }

        // Where the next rebuild gets its disc image. An external one from the ISO box wins.
        public string ImageForRebuild()
        {
            // A saved path to a missing file is skipped. The result is null when neither image
            // exists.
            string chosen = Settings.Get("iso", "");
            if (chosen.Length > 0 && File.Exists(chosen)) return chosen;
            return File.Exists(DiscCopy) ? DiscCopy : null;
        }

        // Programs in the vu1 folder that are newer than the executable. 0 = nothing pending (or no game).
        public int RecordedPrograms()
        {
            string dir = Path.Combine(GameDir, "vu1");
            // Counts only files written after the runner, comparing UTC write times.
            if (!Directory.Exists(dir) || !File.Exists(Exe)) return 0;
            DateTime built = File.GetLastWriteTimeUtc(Exe);
            int pending = 0;
            foreach (string file in Directory.GetFiles(dir, "*.bin"))
                if (File.GetLastWriteTimeUtc(file) > built) pending++;
            return pending;
        }

        // The game's own keys.ini.
        public string KeysPath { get { return Path.Combine(GameDir, "keys.ini"); } }

        /// <summary>
        /// The raw "patches" string that BuildRunner.Start splits with Pnach.Split.
        /// </summary>
        public string ChosenPatches { get { return Settings.Get("patches", ""); } }

        // The chosen patches differ from the ones the installed build was made with.
        public bool PatchesPending { get { return Installed && ChosenPatches != Settings.Get("built_patches", ""); } }

        // Arguments for ps2run.exe from the choices made here.
        public string PlayArguments()
        {
            // Every path is relative, under games\ and the game's name.
            string rel = "games\\" + Info.Name;
            var sb = new StringBuilder();
            // With the defaults this starts "games\SpyroEternalNight\patched\SLUS_216.07" --disc
            // "games\SpyroEternalNight\disc.iso", each path in quotes.
            sb.AppendFormat("\"{0}\\patched\\{1}\" --disc \"{0}\\disc.iso\" ", rel, Info.Elf);
            // Only "1" turns fullscreen on; anything else gives --window.
            sb.Append(Settings.Get("fullscreen", "0") == "1" ? "--fullscreen" : "--window");
            sb.AppendFormat(" --game-dir \"{0}\" --memcard \"{0}\\{1}.ps2\"", rel, Info.Name);
            if (Settings.Get("widescreen", "0") == "1") sb.Append(" --widescreen");
            if (File.Exists(Path.Combine(GameDir, "patches.txt"))) sb.AppendFormat(" --patches \"{0}\\patches.txt\"", rel);
            return sb.ToString();
        }

        // Environment for the game process: only knobs that differ from their default.
        public Dictionary<string, string> PlayEnvironment()
        {
            var env = new Dictionary<string, string>();
            string speed = Settings.Get("ee_speed", "100");
            // For example ee_speed=150 gives PS2_EE_SPEED=150. An empty or missing value reads as
            // "100" and adds nothing.
            if (speed != "100") env["PS2_EE_SPEED"] = speed;
            return env;
        }
    }

    // The game's own keys.ini, one line per entry: "cross = Space". Comments and everything else the user
    // wrote are left alone; a change replaces only the entry's line, or appends one.
    class KeysFile
    {
        readonly string path;
        /// <summary>
        /// The file as read, edited in memory. Nothing reaches the disk until Save.
        /// </summary>
        List<string> lines = new List<string>();

        [DllImport("user32.dll")]
        static extern short GetKeyState(int key);

        public KeysFile(string path)
        {
            this.path = path;
            // A missing file starts empty; Set then adds a header.
            if (File.Exists(path)) lines = new List<string>(File.ReadAllLines(path, Encoding.UTF8));
        }

        public bool Exists { get { return File.Exists(path); } }
        /// <summary>
        /// Both "#" and ";" start a comment.
        /// </summary>
        static bool Comment(string line) { string t = line.TrimStart(); return t.StartsWith("#") || t.StartsWith(";"); }
        // "D-Pad Up" and "d pad up" are spellings of one name; the file is typed but not exact
        static string Squash(string text) { return Regex.Replace(text.ToLowerInvariant(), @"[^a-z0-9]", ""); }

        // The entry's last active line, or -1.
        int Active(string name)
        {
            int hit = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (Comment(lines[i])) continue;
                int eq = lines[i].IndexOf('=');
                // Later matches overwrite hit, so the last one wins: after "cross = Space" and
                // then "Cross = E", the second line is returned.
                if (eq > 0 && Squash(lines[i].Substring(0, eq)) == Squash(name)) hit = i;
            }
            return hit;
        }

        public string Get(string name, string fallback)
        {
            int i = Active(name);
            if (i < 0) return fallback;
            // The value is everything after the first '='; an empty value gives the fallback.
            string value = lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
            return value.Length > 0 ? value : fallback;
        }

        // Replaces the entry's line or appends one; the value is written as given.
        public void Set(string name, string value)
        {
            // The name is written as given, not squashed.
            string line = name + " = " + value;
            int active = Active(name);
            // Only the last active line is replaced. Earlier duplicates stay in the file, but
            // Active and Get skip them.
            if (active >= 0) { lines[active] = line; return; }
            // A commented entry of the same name is taken over where it stands instead of growing a
            // second line further down.
            for (int i = 0; i < lines.Count; i++)
            {
                if (!Comment(lines[i])) continue;
                // Leading comment signs and blanks are stripped, so "# cross = Space" and
                // ";cross=Space" both read as cross.
                string body = lines[i].TrimStart(new[] { '#', ';', ' ', '\t' });
                int eq = body.IndexOf('=');
                // The key part must be a single word, so a commented "D Pad Up = Up" is not taken
                // over even though it squashes to the name.
                if (eq > 0 && Squash(body.Substring(0, eq)) == Squash(name) && body.Substring(0, eq).Trim().IndexOf(' ') < 0)
                { lines.Insert(i + 1, line); return; }
            }
            // The header line goes only into an empty file.
            if (lines.Count == 0) lines.Add("# keys.ini, written by the launcher: every line missing here keeps the game's default. Delete the file to get the full one with explanations.");
            lines.Add(line);
        }

        // Comments the entry's lines out for good (an input left without a button).
        public void Unset(string name)
        {
            // Each pass comments out the last active line. Active skips comments, so the loop ends
            // when no active line is left.
            int i;
            while ((i = Active(name)) >= 0) lines[i] = "# " + lines[i].TrimStart();
        }

        public void Save()
        {
            // Creates the game folder if needed and writes UTF-8 without a byte order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }

        // The button's shipped binding in the launcher's words ("Space, Enter, Keypad Enter"), or "none"
        // for buttons this table has never heard of.
        public static string Default(string button)
        {
            // A linear search by exact, case-sensitive name.
            foreach (string[] entry in Buttons) if (entry[0] == button) return entry[1];
            return "none";
        }

        /// <summary>
        /// GetKeyState sets the high bit, 0x8000, while the key is down.
        /// </summary>
        static bool Down(int vk) { return (GetKeyState(vk) & 0x8000) != 0; }

        // A key in the file's words, or null for keys the game does not read.
        public static string KeyName(Keys key)
        {
            // Letters keep their enum name; D3 gives "3", NumPad7 gives "Keypad 7", and F10 gives
            // "F" + (1 + 9) = "F10".
            if (key >= Keys.A && key <= Keys.Z) return key.ToString();
            if (key >= Keys.D0 && key <= Keys.D9) return (key - Keys.D0).ToString();
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return "Keypad " + (key - Keys.NumPad0);
            if (key >= Keys.F1 && key <= Keys.F12) return "F" + (1 + (key - Keys.F1));
            switch (key)
            {
                case Keys.ShiftKey:
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                    // A generic ShiftKey carries no side, so the side is read from the live key
                    // state: Right only when the right key is down and the left one is not,
                    // otherwise Left.
                    return Down((int)Keys.RShiftKey) && !Down((int)Keys.LShiftKey) ? "Right Shift" : "Left Shift";
                case Keys.ControlKey:
                case Keys.LControlKey:
                case Keys.RControlKey:
                    return Down((int)Keys.RControlKey) && !Down((int)Keys.LControlKey) ? "Right Ctrl" : "Left Ctrl";
                // Menu is the Alt key; the same rule picks the side.
                case Keys.Menu:
                case Keys.LMenu:
                case Keys.RMenu:
                    return Down((int)Keys.RMenu) && !Down((int)Keys.LMenu) ? "Right Alt" : "Left Alt";
                case Keys.Space: return "Space";
                case Keys.Enter: return "Enter";
                case Keys.Escape: return "Esc";
                case Keys.Tab: return "Tab";
                case Keys.Back: return "Backspace";
                case Keys.Up: return "Up";
                case Keys.Down: return "Down";
                case Keys.Left: return "Left";
                case Keys.Right: return "Right";
                case Keys.Insert: return "Insert";
                case Keys.Delete: return "Delete";
                case Keys.Home: return "Home";
                case Keys.End: return "End";
                case Keys.PageUp: return "PageUp";
                case Keys.PageDown: return "PageDown";
                case Keys.CapsLock: return "CapsLock";
                // Any other key, such as F13 or a punctuation key, gives null.
                default: return null;
            }
        }

        // A mouse button in the file's words, or null.
        public static string MouseName(MouseButtons button)
        {
            switch (button)
            {
                case MouseButtons.Left: return "Left Mouse";
                case MouseButtons.Right: return "Right Mouse";
                case MouseButtons.Middle: return "Middle Mouse";
                case MouseButtons.XButton1: return "Mouse X1";
                case MouseButtons.XButton2: return "Mouse X2";
                default: return null;
            }
        }

        // Each pad button with its shipped binding.
        public static readonly string[][] Buttons =
        {
            new[] { "dpad_up",    "Up" },            new[] { "dpad_down",  "Down" },
            new[] { "dpad_left",  "Left" },          new[] { "dpad_right", "Right" },
            new[] { "left_up",    "W" },             new[] { "left_down",  "S" },
            new[] { "left_left",  "A" },             new[] { "left_right", "D" },
            new[] { "right_up",   "I" },             new[] { "right_down", "K" },
            new[] { "right_left", "J" },             new[] { "right_right","L" },
            new[] { "cross",  "Space, Enter, Keypad Enter" }, new[] { "circle", "E, Middle Mouse" },   new[] { "square", "Left Mouse" },
            new[] { "triangle","Right Mouse" },      new[] { "l1", "Left Shift, Mouse X2" },
            new[] { "r1", "F" },                     new[] { "l2", "Q" },
            new[] { "r2", "R" },                     new[] { "l3", "X" },
            new[] { "r3", "C" },                     new[] { "start", "Esc" },
            new[] { "select", "Tab, Backspace" },
        };
        public static readonly string[] Looks = { "sharp_edges", "sharp", "crisp", "crisp_edges", "soft", "soft_edges" };
        public static readonly string[] Sharp2d = { "soft", "sharp", "sharpest" };

        // Keys the game takes for itself: a button assigned to one of these stops working while the game runs.
        public static readonly Keys[] Reserved = { Keys.F1, Keys.F2, Keys.F5, Keys.F8, Keys.F9, Keys.F11 };
    }
}
