/*
 * Runs a Windows Forms launcher that rebinds controls, fetches and parses the game's patch file,
 * and reports crashes in a dialog. Main reads the saved language from GameState settings into T
 * before building MainForm. KeyCaptureForm turns one key press, mouse click or wheel turn into a
 * binding string in Result. Pnach builds the serial-and-crc file name, downloads the file into the
 * work folder's patches directory, and lists its sections with author, description and patch
 * count.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Net;

namespace SpyroLauncher
{
    /// <summary>Captures the next key or mouse button pressed, for rebinding an action.</summary>
    internal class KeyCaptureForm : Form
    {
        /// <summary>
        /// Starts as the current binding, so Cancel hands it back unchanged; None sets "none" and
        /// Default sets the fallback passed in.
        /// </summary>
        public string Result;
        private readonly string current;
        private readonly Label shown;
        private readonly Label warning;
        private readonly CheckBox add;

        public KeyCaptureForm(string what, string current, string fallback)
        {
            this.current = current;
            Result = current;
            Text = what;
            ClientSize = new Size(470, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = MainForm.Back;
            ForeColor = MainForm.TextMain;
            Font = new Font("Segoe UI", 9.5f);
            KeyPreview = true;

            Label press = new Label();
            press.Text = T.Format("capture.press", what);
            press.TextAlign = ContentAlignment.MiddleCenter;
            press.Bounds = new Rectangle(16, 16, 438, 84);
            press.BackColor = MainForm.Panel2;
            press.Font = new Font("Segoe UI Semibold", 11f);
            press.Cursor = Cursors.Hand;
            press.MouseDown += delegate(object s, MouseEventArgs e)
            {
                string m = KeysFile.MouseName(e.Button);
                if (m != null) Take(m);
            };
            // Wheel turns are caught on the form itself; a positive Delta maps to "Wheel Up" and
            // any other value, zero included, to "Wheel Down".
            MouseWheel += delegate(object s, MouseEventArgs e) { Take(e.Delta > 0 ? "Wheel Up" : "Wheel Down"); };
            Controls.Add(press);

            shown = new Label();
            shown.Text = T.Format("capture.now", current);
            shown.ForeColor = MainForm.TextDim;
            shown.Bounds = new Rectangle(16, 108, 438, 22);
            shown.AutoEllipsis = true;
            Controls.Add(shown);

            add = new CheckBox();
            add.Text = T.Get("capture.add");
            add.AutoSize = true;
            add.Location = new Point(16, 134);
            add.FlatStyle = FlatStyle.Flat;
            Controls.Add(add);

            warning = new Label();
            warning.ForeColor = MainForm.Gold;
            warning.Bounds = new Rectangle(16, 160, 438, 36);
            Controls.Add(warning);

            Button none = MainForm.MakeButton(T.Get("capture.none"), false, new Rectangle(16, 202, 130, 32));
            none.Click += delegate { Result = "none"; DialogResult = DialogResult.OK; };
            Button dflt = MainForm.MakeButton(T.Get("capture.default"), false, new Rectangle(156, 202, 130, 32));
            dflt.Click += delegate { Result = fallback; DialogResult = DialogResult.OK; };
            Button cancel = MainForm.MakeButton(T.Get("cancel"), false, new Rectangle(324, 202, 130, 32));
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            foreach (Button b in new Button[] { none, dflt, cancel }) { b.TabStop = false; Controls.Add(b); }
            add.TabStop = false;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Masking with KeyCode drops modifiers, so Ctrl+A is captured as plain A.
            Keys k = keyData & Keys.KeyCode;
            // A reserved key only shows a warning and the dialog stays open for another try.
            if (Array.IndexOf(KeysFile.Reserved, k) >= 0)
            {
                warning.Text = T.Format("capture.reserved", k);
                return true;
            }
            string name = KeysFile.KeyName(k);
            if (name == null) { warning.Text = T.Get("capture.unknown"); return true; }
            Take(name);
            // Returning true for every key swallows it here, so no key press reaches the buttons
            // or the checkbox.
            return true;
        }

        /// <summary>
        /// Replaces the binding, or appends to it when the add box is checked and a real binding
        /// exists; either path closes the dialog with OK.
        /// </summary>
        private void Take(string name)
        {
            // Example: current "W, Up" plus "Space" gives "W, Up, Space", while "up" matches an
            // entry after trimming and ignoring case, leaving "W, Up".
            if (add.Checked && current != "none" && current.Length > 0)
            {
                foreach (string k in current.Split(','))
                    if (string.Equals(k.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    { Result = current; DialogResult = DialogResult.OK; return; }
                Result = current + ", " + name;
            }
            else Result = name;
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>One [section] of a pnach file and how many `patch=` lines it carries.</summary>
    internal class PnachSection
    {
        public string Name = "";
        public string Author = "";
        public string Description = "";
        /// <summary>
        /// Counts only lines whose key is "patch".
        /// </summary>
        public int Lines;
    }

    /// <summary>The per-game patch file `&lt;serial&gt;_&lt;crc&gt;.pnach`, kept in the work folder's patches directory.</summary>
    internal static class Pnach
    {
        // The collection the PCSX2 emulator itself pulls from, and the one that carries this game.
        public const string Collection = "https://raw.githubusercontent.com/PCSX2/pcsx2_patches/main/patches/";

        /// <summary>
        /// Joins serial and crc with an underscore, and the same name is used both for the remote
        /// address and for the local copy.
        /// </summary>
        public static string FileName(GameState state) { return state.Info.Serial + "_" + state.Info.Crc + ".pnach"; }
        public static string LocalPath(GameState state)
        {
            return Path.Combine(state.Work, Path.Combine("patches", FileName(state)));
        }

        /// <summary>Downloads the game's pnach. False when the collection has none for this exact crc.</summary>
        public static bool Download(GameState state)
        {
            // Adds TLS 1.2 to the enabled protocols with an OR, keeping any that are already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.UserAgent] = "spyro-eternal-night-pc launcher";
                string content;
                try { content = wc.DownloadString(state.Settings.Get("patch_collection", Collection) + FileName(state)); }
                catch (WebException e)
                {
                    HttpWebResponse r = e.Response as HttpWebResponse;
                    // Only an HTTP 404 means the collection has no file for this crc; every other
                    // failure is rethrown to the caller.
                    if (r != null && r.StatusCode == HttpStatusCode.NotFound) return false;
                    throw;
                }
                string path = LocalPath(state);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Creates the patches folder if needed and overwrites any earlier copy, written as
                // UTF-8 without a byte order mark.
                File.WriteAllText(path, content, new UTF8Encoding(false));
                return true;
            }
        }

        /// <summary>Parses a pnach: every [section] with its author, description and patch count.</summary>
        public static List<PnachSection> Sections(string path)
        {
            List<PnachSection> result = new List<PnachSection>();
            // A missing file yields an empty list rather than an error.
            if (!File.Exists(path)) return result;
            PnachSection cur = null;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                // A trimmed line wrapped in brackets starts a new section; "[ Widescreen ]"
                // becomes "Widescreen".
                if (line.StartsWith("[") && line.EndsWith("]"))
                    result.Add(cur = new PnachSection { Name = line.Substring(1, line.Length - 2).Trim() });
                else if (cur != null)
                {
                    // Lines before the first section, and lines with no '=', are skipped.
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    // Keys are compared in lower case, so "Author=" and "author=" both match.
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string val = line.Substring(eq + 1).Trim();
                    // Description and comment values pile up in one string, joined by spaces:
                    // "description=A" then "comment=B" gives "A B".
                    if (key == "author") cur.Author = val;
                    else if (key == "description" || key == "comment") cur.Description = cur.Description.Length > 0 ? cur.Description + " " + val : val;
                    else if (key == "patch") cur.Lines++;
                }
            }
            return result;
        }

        /// <summary>Splits lines joined by `|`, dropping empty ones.</summary>
        public static string[] Split(string joined)
        {
            List<string> lines = new List<string>();
            // A null input counts as empty, and each piece is trimmed: "a| |b " gives "a" and "b".
            foreach (string l in (joined ?? "").Split('|'))
                if (l.Trim().Length > 0) lines.Add(l.Trim());
            return lines.ToArray();
        }
    }

    static class Program
    {
        /// <summary>
        /// The static field keeps the named mutex reachable, and GC.KeepAlive after Run keeps it
        /// alive until the main window closes.
        /// </summary>
        static Mutex running;

        [STAThread]
        static void Main()
        {
            running = new Mutex(false, "SpyroEternalNightPCLauncher");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // ThreadException covers exceptions on the UI thread, and UnhandledException covers
            // the others; both go to the same dialog.
            Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e) { Report(e.Exception); };
            // ExceptionObject need not be an Exception, in which case the cast yields null and
            // Report shows "unknown error".
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e) { Report(e.ExceptionObject as Exception); };
            // Trailing slashes are trimmed from the base directory before the game root is
            // searched from it.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            GameState state = new GameState(GameState.FindRoot(baseDir));
            string language = state.Settings.Get("language", "");
            // Only "pt" and "en" change the language; any other saved value, including the empty
            // default, leaves T as it is.
            if (language == "pt") T.Portuguese = true;
            else if (language == "en") T.Portuguese = false;
            Application.Run(new MainForm(state));
            GC.KeepAlive(running);
        }

        static void Report(Exception e)
        {
            MessageBox.Show(e != null ? e.ToString() : "unknown error", "The Eternal Night launcher",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
