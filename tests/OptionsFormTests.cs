/*
 * Drives the pages of OptionsForm and checks that each choice reaches launcher.ini, keys.ini, the
 * game's arguments or the rebuild. Open shows the form and clicks the named page. Field reads
 * private controls by name through reflection, and Press sends keys through ProcessCmdKey. Serve
 * puts the stubs/patches folder on HTTP for the download tests, and Card builds a blank memory
 * card image. Dialogs answers modal windows in order, and a handler given as a function can drive
 * a whole window such as the options or capture dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace SpyroLauncher.Tests
{
    // The jobs of the options dialog, driven through OptionsForm on the stand-in checkout.
    [TestFixture]
    public class OptionsFormTests
    {
        OptionsForm form;

        OptionsForm Open(GameState state, string page)
        {
            form = new OptionsForm(state, false);
            form.Show();
            Ui.Click(form, T.Get(page));
            return form;
        }

        [TearDown]
        public void Close() { if (form != null) { form.Dispose(); form = null; } }

        /// <summary>
        /// Reads a private instance field by name and casts it to C. A wrong name ends in a
        /// NullReferenceException, because GetField returns null, and a wrong type ends in an
        /// InvalidCastException.
        /// </summary>
        static C Field<C>(object owner, string name)
        {
            return (C)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        // The stand-in collection stubs/patches served over HTTP on this machine, as stubs/start does.
        static string Serve()
        {
            var listener = new HttpListener();
            // Picks a random port from 20000 to 39999 on the loopback address. If that port is
            // already in use, Start throws.
            int port = new Random().Next(20000, 40000);
            string prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The background thread answers one request at a time. It appends the URL path to
            // stubs/patches in the repository and sends the file with 200, or an empty 404 if
            // there is no such file. Being a background thread, it does not keep the test process
            // alive.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c = listener.GetContext();
                    string file = Path.Combine(Port.Repo, "stubs/patches" + c.Request.Url.AbsolutePath);
                    c.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    if (File.Exists(file)) { byte[] b = File.ReadAllBytes(file); c.Response.OutputStream.Write(b, 0, b.Length); }
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return prefix;
        }

        [Test]
        public void VideoChoicesReachTheSettingsKeysAndTheGame()
        {
            GameState state = Port.Installed();
            Open(state, "page.video");
            Ui.Find<CheckBox>(form, T.Get("video.fullscreen")).Checked = true;
            Ui.Find<CheckBox>(form, T.Get("video.widescreen")).Checked = true;
            // As the asserts show, scale index 2 is stored as 3, look 3 as crisp_edges, sharp2d 2
            // as sharpest and pace 1 as 30.
            Field<ComboBox>(form, "scale").SelectedIndex = 2;
            Field<ComboBox>(form, "look").SelectedIndex = 3;
            Field<ComboBox>(form, "sharp2d").SelectedIndex = 2;
            Field<ComboBox>(form, "pace").SelectedIndex = 1;
            Ui.Click(form, T.Get("save"));
            // A new GameState reads launcher.ini from disk again, so the check sees what Save
            // wrote.
            var saved = new GameState(state.Root);
            Assert.That(saved.PlayArguments(), Does.Contain("--fullscreen").And.Contain("--widescreen"));
            var keys = new KeysFile(state.KeysPath);
            Assert.That(keys.Get("scale", ""), Is.EqualTo("3"));
            Assert.That(keys.Get("look", ""), Is.EqualTo("crisp_edges"));
            Assert.That(keys.Get("sharp_2d", ""), Is.EqualTo("sharpest"));
            Assert.That(keys.Get("pace", ""), Is.EqualTo("30"));
        }

        [Test]
        public void ChosenPatchesAndSpeedReachTheRebuildAndTheGame()
        {
            GameState state = Port.Installed();
            state.Settings.Set("patch_collection", Serve());
            var main = new MainForm(state);
            main.Show();
            // This handler takes the options window opened from the main form. It downloads the
            // collection, expects three sections whose text mentions 16:9 and the launcher
            // project, ticks the first and third, picks the third EE speed and saves. The Yes that
            // follows answers the question about rebuilding for the patches.
            using (var dialogs = new Dialogs(options =>
            {
                if (!(options is OptionsForm)) return false;
                Ui.Click(options, T.Get("page.extras"));
                Ui.Click(options, T.Get("extras.download"));
                CheckedListBox sections = Field<CheckedListBox>(options, "sections");
                Assert.That(sections.Items.Count, Is.EqualTo(3));
                Assert.That(Field<Label>(options, "sectionText").Text, Does.Contain("16:9").And.Contain("Launcher project"));
                sections.SetItemChecked(0, true);
                sections.SetItemChecked(2, true);
                Field<ComboBox>(options, "eeSpeed").SelectedIndex = 2;
                Ui.Click(options, T.Get("save"));
                return true;
            }, Dialogs.Click("Yes")))
            {
                Ui.Click(main, T.Get("options"));
                Assert.That(Ui.Until(() => Ui.Shows(main, T.Get("done"))), Is.True);
                Assert.That(dialogs.Messages[0], Is.EqualTo(T.Get("rebuildForPatches")));
            }
            main.Dispose();
            // The ticked sections are joined with | in list order, and the rebuild gets both the
            // local pnach path and that list. Once the rebuild is done nothing is pending, Play
            // passes --patches, and speed index 2 has become 150.
            Assert.That(state.ChosenPatches, Is.EqualTo("Widescreen 16:9|No interlacing"));
            string log = Directory.GetFiles(Path.Combine(state.Work, "logs"))[0];
            Assert.That(File.ReadAllLines(log)[0], Does.Contain("-Pnach \"" + Pnach.LocalPath(state) + "\" -Sections \"Widescreen 16:9|No interlacing\""));
            Assert.That(state.PatchesPending, Is.False);
            Assert.That(state.PlayArguments(), Does.Contain("--patches"));
            Assert.That(state.PlayEnvironment()["PS2_EE_SPEED"], Is.EqualTo("150"));
        }

        [Test]
        public void DownloadSaysWhenTheCollectionHasNothingOrFails()
        {
            GameState state = Port.Fresh();
            File.WriteAllText(Path.Combine(state.Root, "game/game.json"), "{ \"crc\": \"00000000\" }");
            // The state is reloaded after game.json is rewritten, so the new file is read.
            state = new GameState(state.Root);
            // The first pass expects extras.none from the served collection, and the second URL is
            // expected to fail. In neither case is a pnach file left behind.
            foreach (string collection in new[] { Serve(), "http://127.0.0.1:9/" })
            {
                state.Settings.Set("patch_collection", collection);
                Open(state, "page.extras");
                using (var dialogs = new Dialogs(Dialogs.Click("OK")))
                {
                    Ui.Click(form, T.Get("extras.download"));
                    // The cast gives both branches of the conditional one type, because
                    // Does.StartWith and Is.EqualTo return different constraint types.
                    Assert.That(dialogs.Messages[0], collection.EndsWith(":9/") ? (NUnit.Framework.Constraints.IResolveConstraint)Does.StartWith(T.Format("extras.failed", "")) : Is.EqualTo(T.Get("extras.none")));
                }
                form.Dispose();
            }
            Assert.That(File.Exists(Pnach.LocalPath(state)), Is.False);
        }

        static bool Press(Form capture, Keys key)
        {
            var msg = new Message();
            object[] args = { msg, key };
            // Calls the window's protected ProcessCmdKey through reflection with an empty Message,
            // and returns whether the key was handled.
            return (bool)capture.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(capture, args);
        }

        [Test]
        public void ControlsRebindWarnAndReachKeysIni()
        {
            GameState state = Port.Installed();
            string opened = Port.Recorder("notepad.exe");
            Open(state, "page.controls");
            // The first capture is for cross. F1 warns that it is reserved and the comma key that
            // it is unknown. Then, with add ticked, Q is appended to the default. The second
            // capture, for start, is answered with the none button.
            using (var dialogs = new Dialogs(capture =>
            {
                Press(capture, Keys.F1);
                Assert.That(Field<Label>(capture, "warning").Text, Is.EqualTo(T.Format("capture.reserved", Keys.F1)));
                Press(capture, Keys.Oemcomma);
                Assert.That(Field<Label>(capture, "warning").Text, Is.EqualTo(T.Get("capture.unknown")));
                Ui.Find<CheckBox>(capture, T.Get("capture.add")).Checked = true;
                Press(capture, Keys.Q);
                return true;
            }, Dialogs.Click(T.Get("capture.none"))))
            {
                Ui.Click(form, KeysFile.Default("cross"));
                Ui.Click(form, KeysFile.Default("start"));
            }
            Ui.Click(form, T.Get("controls.open"));
            Assert.That(Ui.Until(() => File.Exists(opened)), Is.True);
            Assert.That(File.ReadAllText(opened).Trim(), Is.EqualTo(state.KeysPath));
            // mouseStick index 2 gives right, the speed stays 2.5 and mouseInvert index 3 gives
            // both, which the last assert joins into right2.5both.
            Field<ComboBox>(form, "mouseStick").SelectedIndex = 2;
            Field<NumericUpDown>(form, "mouseSpeed").Value = 2.5M;
            Field<ComboBox>(form, "mouseInvert").SelectedIndex = 3;
            Ui.Click(form, T.Get("save"));
            var keys = new KeysFile(state.KeysPath);
            Assert.That(keys.Get("cross", ""), Is.EqualTo(KeysFile.Default("cross") + ", Q"));
            Assert.That(keys.Get("start", ""), Is.EqualTo("none"));
            Assert.That(keys.Get("mouse_stick", "") + keys.Get("mouse_speed", "") + keys.Get("mouse_invert", ""), Is.EqualTo("right2.5both"));
        }

        [Test]
        public void SavesBackUpRefuseANonCardAndOpenTheFolder()
        {
            GameState state = Port.Installed();
            File.WriteAllBytes(MemoryCard.CardPath(state), Card());
            string junk = Path.Combine(state.Root, "junk.ps2");
            // This 2 MiB file lacks the header that Card writes, so the import refuses it.
            File.WriteAllBytes(junk, new byte[2 * 1024 * 1024]);
            string opened = Port.Recorder("explorer.exe");
            Open(state, "page.saves");
            // In order: OK after the backup, the picker gives junk, Yes answers the question that
            // follows, and OK closes the refusal, which is the third message.
            using (var dialogs = new Dialogs(Dialogs.Click("OK"), Dialogs.Pick(junk), Dialogs.Click("Yes"), Dialogs.Click("OK")))
            {
                Ui.Click(form, T.Get("saves.backup"));
                Ui.Click(form, T.Get("saves.import"));
                Assert.That(dialogs.Messages[2], Is.EqualTo(T.Get("notACard")));
            }
            // The refused import leaves one backup and the card unchanged.
            Assert.That(MemoryCard.Backups(state).Count, Is.EqualTo(1));
            Assert.That(File.ReadAllBytes(MemoryCard.CardPath(state)), Is.EqualTo(Card()));
            Ui.Click(form, T.Get("saves.folder"));
            Assert.That(Ui.Until(() => File.Exists(opened)), Is.True);
            Assert.That(File.ReadAllText(opened).Trim(), Is.EqualTo(MemoryCard.BackupDir(state)));
        }

        [Test]
        public void PortugueseIsSavedAndUsedFromTheNextStart()
        {
            GameState state = Port.Fresh();
            Open(state, "page.language");
            // Index 2 of the language list is saved as pt, and the launcher started afterwards is
            // then checked for the options window.
            Field<ComboBox>(form, "language").SelectedIndex = 2;
            Ui.Click(form, T.Get("save"));
            Assert.That(new GameState(state.Root).Settings.Get("language", ""), Is.EqualTo("pt"));
            string main, options = "";
            using (Process launcher = Port.Launch(state, out main))
            {
                // The Options button, whose window is titled "Opções" in Portuguese and "Options" in English.
                Port.Xdotool("mousemove --window " + main + " 288 362 click 1");
                Ui.Until(() => (options = Port.Xdotool("search --onlyvisible --name \"^Op.*es$\"")).Length > 0, 30);
                launcher.Kill();
                Assert.That(options, Is.Not.Empty);
            }
        }

        /// <summary>
        /// An 8 MiB zero-filled image that starts with the card format header, the same image the
        /// game runner writes for a new card.
        /// </summary>
        internal static byte[] Card()
        {
            byte[] card = new byte[8 * 1024 * 1024];
            System.Text.Encoding.ASCII.GetBytes("Sony PS2 Memory Card Format 1.2.0.0").CopyTo(card, 0);
            return card;
        }
    }
}
