using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace SpyroLauncher.Tests
{
    // A fresh stand-in port checkout from stubs/layout, with this process set up as stubs/start sets
    // up the launcher: run from the launcher folder, the stand-ins on PATH.
    static class Port
    {
        /// <summary>
        /// The test binaries sit four folders below the checkout root; this is resolved once, when
        /// the class is first used.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../.."));

        public static GameState Fresh()
        {
            // Each call gets its own folder from a new GUID, and nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "spyro-" + Guid.NewGuid().ToString("N"));
            // The target folder is stubs/layout's only argument; Run asserts exit code 0, so a
            // failing layout fails the test here.
            Run(Path.Combine(Repo, "stubs/layout"), dir);
            string launcher = Path.Combine(dir, "launcher");
            string here = TestContext.CurrentContext.TestDirectory;
            // This is copied only once per test directory, so later checkouts reuse the first
            // copy.
            if (!File.Exists(Path.Combine(here, "libuser32.so")))
                File.Copy(Path.Combine(launcher, "libuser32.so"), Path.Combine(here, "libuser32.so"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // The prefix check stops PATH from growing on every call; stubs and then run/tools are
            // searched before the inherited PATH. After Recorder has prepended its folder the
            // check fails, so both are prepended again.
            if (!path.StartsWith(Path.Combine(Repo, "stubs")))
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Path.Combine(Repo, "run/tools") + ":" + path);
            // This is process-wide, so later relative paths, including Launch's SpyroLauncher.exe,
            // resolve inside this checkout's launcher folder.
            Environment.CurrentDirectory = launcher;
            return new GameState(GameState.FindRoot(launcher));
        }

        // The game as a build leaves it, without running one.
        public static GameState Installed()
        {
            GameState state = Fresh();
            // The folders come first because File.Copy and File.WriteAllText do not create them.
            Directory.CreateDirectory(Path.GetDirectoryName(state.Exe));
            Directory.CreateDirectory(Path.GetDirectoryName(state.PatchedElf));
            // File.Copy throws if the target exists, so this expects a state that has not been
            // installed before.
            File.Copy(Path.Combine(state.Root, "scripts/ps2run.exe"), state.Exe);
            File.WriteAllText(state.PatchedElf, "elf");
            // The disc copy's SYSTEM.CNF names this boot file.
            Iso.Make(state.DiscCopy, "cdrom0:\\SLUS_216.07;1");
            return state;
        }

        public static string Run(string file, string args)
        {
            // Only standard output is redirected and returned; standard error goes to the runner's
            // console.
            var start = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.That(p.ExitCode, Is.EqualTo(0), file + " " + args);
                return output;
            }
        }

        // The launcher started as stubs/start starts it, and the id of its main window once shown (empty if it never is).
        public static Process Launch(GameState state, out string window)
        {
            // Mono starts the launcher from the current directory, so Fresh must have run first.
            Process launcher = Process.Start(new ProcessStartInfo("mono", "SpyroLauncher.exe") { UseShellExecute = false });
            string found = "";
            // Polls xdotool for up to 30 seconds, pumping messages in between; the assignment
            // inside the lambda keeps the last output for the next line.
            Ui.Until(() => (found = Xdotool("search --onlyvisible --name \"" + state.Info.Title + "\"")).Length > 0, 30);
            // xdotool prints one id per line, and the first is taken; when nothing was found,
            // splitting the empty string yields a single empty id.
            window = found.Split('\n')[0];
            return launcher;
        }

        // What xdotool printed, empty when it found nothing.
        public static string Xdotool(string args)
        {
            var start = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            // Trimming turns an empty search into an empty string and drops the trailing newline.
            using (Process p = Process.Start(start)) { string o = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(); return o; }
        }

        // A program on PATH, ahead of the stand-ins, that notes the argument it was started with.
        public static string Recorder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "spyro-bin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string note = Path.Combine(dir, name + ".txt");
            // The script overwrites the note each time it runs, so only the latest argument
            // remains.
            File.WriteAllText(Path.Combine(dir, name), "#!/bin/sh\necho \"$1\" > " + note + "\n");
            Run("chmod", "+x " + Path.Combine(dir, name));
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            return note;
        }
    }

    // A small ISO 9660 image: the volume descriptor, a root folder and, given its text, SYSTEM.CNF.
    static class Iso
    {
        /// <summary>
        /// The default 24 sectors of 2048 bytes give a 49152-byte image.
        /// </summary>
        public static void Make(string path, string boot, int sectors = 24)
        {
            byte[] image = new byte[sectors * 2048];
            // Sector 16 holds the primary volume descriptor: type 1 at its first byte, then the
            // standard identifier CD001.
            image[16 * 2048] = 1;
            Encoding.ASCII.GetBytes("CD001").CopyTo(image, 16 * 2048 + 1);
            // Offset 156 of the descriptor is the root directory record, pointing at sector 18
            // with 2048 bytes.
            Record(image, 16 * 2048 + 156, "\0", 18, 2048);
            int pos = 18 * 2048;
            pos += Record(image, pos, "\0", 18, 2048);
            pos += Record(image, pos, "\u0001", 18, 2048);
            byte[] cnf = Encoding.ASCII.GetBytes("BOOT2 = " + boot + "\nVER = 1.00\n");
            // When boot is null the text is still written, but it is named README.TXT;1, so the
            // disc has no SYSTEM.CNF.
            Record(image, pos, boot == null ? "README.TXT;1" : "SYSTEM.CNF;1", 19, cnf.Length);
            // The file's data goes at sector 19, matching the extent in its record.
            cnf.CopyTo(image, 19 * 2048);
            File.WriteAllBytes(path, image);
        }

        static int Record(byte[] image, int at, string name, int extent, int size)
        {
            // A record is a 33-byte fixed part plus the name, padded by one byte when the name
            // length is even: "SYSTEM.CNF;1" gives 33+12+1=46, and "\0" gives 33+1+0=34.
            int length = 33 + name.Length + (1 - name.Length % 2);
            image[at] = (byte)length;
            // BitConverter writes in the machine's byte order; only the first half of each
            // both-endian field, at offsets 2 and 10, is filled.
            BitConverter.GetBytes(extent).CopyTo(image, at + 2);
            BitConverter.GetBytes(size).CopyTo(image, at + 10);
            image[at + 32] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(image, at + 33);
            return length;
        }
    }

    // Answers, in turn, the dialogs that open while it lives: each step takes the newest open form and
    // says whether it dealt with it. Message boxes' texts are kept in Messages.
    class Dialogs : IDisposable
    {
        /// <summary>
        /// A step stays at the front and is retried on later ticks until it returns true.
        /// </summary>
        readonly Queue<Func<Form, bool>> steps;
        /// <summary>
        /// Forms open at construction and forms already handled, which are kept out of the search
        /// for the newest dialog.
        /// </summary>
        readonly List<Form> seen = new List<Form>();
        /// <summary>
        /// A WinForms timer ticks on the UI thread and only while messages are pumped.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 };
        public readonly List<string> Messages = new List<string>();

        public Dialogs(params Func<Form, bool>[] steps)
        {
            this.steps = new Queue<Func<Form, bool>>(steps);
            // Forms already open, such as the main window, are never handed to a step.
            foreach (Form f in Application.OpenForms) seen.Add(f);
            timer.Tick += delegate { Tick(); };
            timer.Start();
        }

        void Tick()
        {
            Form top = null;
            // The last visible, unseen form in OpenForms is taken as the newest.
            foreach (Form f in Application.OpenForms) if (f.Visible && !seen.Contains(f)) top = f;
            if (top == null || steps.Count == 0) return;
            // A form whose type has a private instance field msgbox_text counts as a message box,
            // and its text is read once its step succeeds.
            FieldInfo text = top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (steps.Peek()(top))
            {
                if (text != null) Messages.Add((string)text.GetValue(top));
                steps.Dequeue();
                // Marking the form seen stops a form that is still visible after its step from
                // being handed to the next step.
                seen.Add(top);
            }
        }

        public bool Done { get { return steps.Count == 0; } }
        public void Dispose() { timer.Stop(); timer.Dispose(); }

        public static Func<Form, bool> Click(string button)
        {
            // Returns false while no visible button with exactly that text exists, so the tick
            // retries later.
            return form => { Button b = Ui.Find<Button>(form, button); if (b == null) return false; b.PerformClick(); return true; };
        }

        // Types the file's path into a file dialog and opens it.
        public static Func<Form, bool> Pick(string file)
        {
            return form =>
            {
                // Every editable drop-down combo box in the form gets the path, which includes a
                // file dialog's name box.
                foreach (ComboBox box in Ui.All<ComboBox>(form))
                    if (box.DropDownStyle == ComboBoxStyle.DropDown) box.Text = file;
                // Save is the fallback for save dialogs.
                Button open = Ui.Find<Button>(form, "Open") ?? Ui.Find<Button>(form, "Save");
                if (open == null) return false;
                open.PerformClick();
                return true;
            };
        }
    }

    static class Ui
    {
        /// <summary>
        /// Depth-first and pre-order; matches at any depth are yielded, but never root itself.
        /// </summary>
        public static IEnumerable<C> All<C>(Control root) where C : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is C) yield return (C)c;
                foreach (C inner in All<C>(c)) yield return inner;
            }
        }

        public static C Find<C>(Control root, string text) where C : Control
        {
            // Returns the first visible control in that order whose text matches exactly, or null.
            foreach (C c in All<C>(root)) if (c.Text == text && c.Visible) return c;
            return null;
        }

        public static void Click(Control root, string text)
        {
            Button b = Find<Button>(root, text);
            // A missing button fails the test with the button's text in the message.
            Assert.That(b, Is.Not.Null, "no button " + text);
            b.PerformClick();
        }

        // Runs the message loop until the condition holds.
        public static bool Until(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so one that holds at the last moment
            // still returns true; a timeout returns false instead of failing.
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(30);
            }
            return true;
        }

        public static bool Shows(Control root, string text) { return Find<Control>(root, text) != null; }
    }
}
