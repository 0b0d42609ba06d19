/*
 * Drives MainForm over checkouts made by Port.Fresh and Port.Installed. Dialogs answers each
 * message box and file picker in turn, and Ui finds controls by their translated text. The tests
 * cover starting the launcher, the page shown for each checkout state and the crash report. They
 * also cover install and reinstall from an image, a wrong image, failed and cancelled builds,
 * playing and then building what was recorded, and opening the folder. Port.Recorder gives a file
 * that appears, holding the path passed to the named program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace SpyroLauncher.Tests
{
    // The jobs of the main window, driven through MainForm on the stand-in checkout.
    [TestFixture]
    public class MainFormTests
    {
        /// <summary>
        /// This is the current test's form, which Close disposes after each test. Open replaces it,
        /// so a test that disposes the form itself can open another.
        /// </summary>
        MainForm form;

        MainForm Open(GameState state)
        {
            form = new MainForm(state);
            form.Show();
            return form;
        }

        [TearDown]
        public void Close() { if (form != null) { form.Dispose(); form = null; } }

        [Test]
        public void StartFindsTheCheckoutAndOpensTheWindow()
        {
            GameState state = Port.Fresh();
            string window;
            using (Process launcher = Port.Launch(state, out window))
            {
                // Only a non-empty window id is needed, so the launcher is killed straight away.
                launcher.Kill();
                Assert.That(window, Is.Not.Empty);
            }
        }

        [Test]
        public void PageTellsIncompleteNotInstalledAndReady()
        {
            GameState state = Port.Fresh();
            // Without the .spyro-prepared marker the page says the checkout is not prepared. With
            // the marker back but no game built, it says not installed.
            File.Delete(Path.Combine(state.Recomp, ".spyro-prepared"));
            Assert.That(Ui.Shows(Open(state), T.Get("notPrepared")));
            form.Dispose();
            File.WriteAllText(Path.Combine(state.Recomp, ".spyro-prepared"), "");
            Assert.That(Ui.Shows(Open(state), T.Get("notInstalled")));
            form.Dispose();
            Assert.That(Ui.Shows(Open(Port.Installed()), T.Get("installed")));
        }

        [Test]
        public void UnhandledExceptionShowsTheReport()
        {
            // Program.Report is private and static, so it is found by reflection and given an
            // exception directly, and the dialog it shows is answered with OK.
            MethodInfo report = typeof(MainForm).Assembly.GetType("SpyroLauncher.Program")
                .GetMethod("Report", BindingFlags.NonPublic | BindingFlags.Static);
            using (var dialogs = new Dialogs(Dialogs.Click("OK")))
            {
                report.Invoke(null, new object[] { new InvalidOperationException("broken on purpose") });
                Assert.That(dialogs.Messages[0], Does.Contain("broken on purpose"));
            }
        }

        [Test]
        public void InstallBuildsTheGameFromAnImage()
        {
            GameState state = Port.Fresh();
            string iso = Path.Combine(state.Root, "mine.iso");
            Iso.Make(iso, "cdrom0:\\SLUS_216.07;1", 3000);
            Open(state);
            using (new Dialogs(Dialogs.Pick(iso)))
            {
                Ui.Click(form, T.Get("install"));
                // The build finishes later, so Until polls until the done text shows.
                Assert.That(Ui.Until(() => Ui.Shows(form, T.Get("done"))), Is.True);
            }
            Assert.That(state.Installed, Is.True);
            // Afterwards the disc copy matches the chosen image byte for byte, the only log
            // reaches the play stage, and the image path is saved as iso.
            Assert.That(File.ReadAllBytes(state.DiscCopy), Is.EqualTo(File.ReadAllBytes(iso)));
            string log = Directory.GetFiles(Path.Combine(state.Work, "logs"))[0];
            Assert.That(File.ReadAllText(log), Does.Contain("@stage play"));
            Assert.That(state.Settings.Get("iso", ""), Is.EqualTo(iso));
        }

        [Test]
        public void AWrongOrUnreadableImageOnlyWarns()
        {
            GameState state = Port.Fresh();
            string other = Path.Combine(state.Root, "other.iso"), junk = Path.Combine(state.Root, "junk.iso");
            Iso.Make(other, "cdrom0:\\SLES_123.45;1");
            File.WriteAllText(junk, "not a disc");
            Open(state);
            // Each image gets one picker answer and one OK, and Done shows both were used. The
            // first message names the other boot program for the first image and says the second
            // could not be read.
            foreach (string iso in new[] { other, junk })
                using (var dialogs = new Dialogs(Dialogs.Pick(iso), Dialogs.Click("OK")))
                {
                    Ui.Click(form, T.Get("install"));
                    Assert.That(dialogs.Done, Is.True);
                    Assert.That(dialogs.Messages[0], Does.Contain(iso == other ? "SLES_123.45" : "could not be read"));
                }
            // Neither attempt started a build, so there is no logs folder and no iso was saved.
            Assert.That(Directory.Exists(Path.Combine(state.Work, "logs")), Is.False);
            Assert.That(state.Settings.Get("iso", ""), Is.Empty);
        }

        [Test]
        public void AFailedBuildShowsItsLogAndOpensItInNotepad()
        {
            GameState state = Port.Fresh();
            string iso = Path.Combine(state.Root, "mine.iso");
            Iso.Make(iso, "cdrom0:\\SLUS_216.07;1");
            // Replaces the build script with one that prints an error and exits with 3.
            File.WriteAllText(state.Script, "Write-Output 'error: the recompiler broke'\nexit 3\n");
            string opened = Port.Recorder("notepad.exe");
            Open(state);
            using (var dialogs = new Dialogs(Dialogs.Pick(iso), Dialogs.Click("OK")))
            {
                Ui.Click(form, T.Get("install"));
                // The failure message names the log, and notepad is asked to open that same path.
                Assert.That(Ui.Until(() => dialogs.Done && File.Exists(opened)), Is.True);
                string log = Directory.GetFiles(Path.Combine(state.Work, "logs"))[0];
                Assert.That(dialogs.Messages[0], Does.Contain(log));
                Assert.That(File.ReadAllText(opened).Trim(), Is.EqualTo(log));
                Assert.That(File.ReadAllText(log), Does.Contain("exit code 3"));
            }
            Assert.That(state.Installed, Is.False);
        }

        [Test]
        public void CancelEndsTheBuild()
        {
            GameState state = Port.Fresh();
            string iso = Path.Combine(state.Root, "mine.iso");
            Iso.Make(iso, "cdrom0:\\SLUS_216.07;1");
            Open(state);
            // Yes answers the question that Cancel asks.
            using (new Dialogs(Dialogs.Pick(iso), Dialogs.Click("Yes")))
            {
                Ui.Click(form, T.Get("install"));
                Assert.That(Ui.Until(() => Ui.Shows(form, T.Get("stage.port"))), Is.True);
                Ui.Click(form, T.Get("cancel"));
                Assert.That(Ui.Until(() => Ui.Shows(form, T.Get("cancelled"))), Is.True);
            }
            Assert.That(state.Installed, Is.False);

            // Closing the window asks the same question; a Yes given once the build has ended
            // meanwhile closes the window with nothing left to cancel.
            string logs = Path.Combine(state.Work, "logs");
            // ended reads the last log by name and looks for exit code 0. The second handler
            // clicks Yes only once that holds, so the close question stays open until the build
            // has ended.
            Func<bool> ended = () => File.ReadAllText(Directory.GetFiles(logs).Max()).Contains("exit code 0");
            Exception lost = null;
            // Application.ThreadException catches anything thrown on the UI thread during the
            // close, and the test asserts that nothing was.
            ThreadExceptionEventHandler keep = (s, e) => lost = e.Exception;
            Application.ThreadException += keep;
            using (new Dialogs(Dialogs.Pick(iso), f => ended() && Dialogs.Click("Yes")(f)))
            {
                Ui.Click(form, T.Get("install"));
                Assert.That(Ui.Until(() => Ui.Shows(form, T.Get("stage.port"))), Is.True);
                form.Close();
            }
            Application.ThreadException -= keep;
            Assert.That(lost, Is.Null);
            Assert.That(form.IsDisposed, Is.True);
            // The build finished before the window closed, so the game counts as installed.
            Assert.That(state.Installed, Is.True);
        }

        [Test]
        public void ReinstallBuildsFromAnotherImage()
        {
            GameState state = Port.Installed();
            string iso = Path.Combine(state.Root, "second.iso");
            Iso.Make(iso, "cdrom0:\\slus_216.07;1", 40);
            Open(state);
            using (new Dialogs(Dialogs.Pick(iso)))
            {
                Ui.Click(form, T.Get("reinstall"));
                Assert.That(Ui.Until(() => Ui.Shows(form, T.Get("done"))), Is.True);
            }
            Assert.That(File.ReadAllBytes(state.DiscCopy), Is.EqualTo(File.ReadAllBytes(iso)));
        }

        [Test]
        public void PlayRunsTheGameAndComesBackThenMakeItFasterBuildsWhatItRecorded()
        {
            GameState state = Port.Installed();
            state.Settings.Set("ee_speed", "150");
            Open(state);
            Ui.Click(form, T.Get("play"));
            // While the game runs, the page says so and Play is disabled. The game exits by itself
            // and leaves the memory card behind.
            Assert.That(Ui.Shows(form, T.Get("running")), Is.True);
            Assert.That(Ui.Find<Button>(form, T.Get("play")).Enabled, Is.False);
            Assert.That(Ui.Until(() => !Ui.Shows(form, T.Get("running"))), Is.True);
            Assert.That(File.Exists(MemoryCard.CardPath(state)), Is.True);

            // The played game recorded one vu1 program newer than the runner, and the page offers
            // to build it. After the faster build nothing is pending and the button is gone.
            Assert.That(state.RecordedPrograms(), Is.EqualTo(1));
            Assert.That(Ui.Shows(form, T.Format("fasterHint", 1)), Is.True);
            Ui.Click(form, T.Get("faster"));
            Assert.That(Ui.Until(() => Ui.Shows(form, T.Get("doneFaster"))), Is.True);
            Assert.That(state.RecordedPrograms(), Is.EqualTo(0));
            Assert.That(Ui.Find<Button>(form, T.Get("faster")), Is.Null);
        }

        [Test]
        public void OpenFolderShowsTheCheckout()
        {
            GameState state = Port.Fresh();
            string opened = Port.Recorder("explorer.exe");
            Ui.Click(Open(state), T.Get("openFolder"));
            Assert.That(Ui.Until(() => File.Exists(opened)), Is.True);
            // The folder opened is the checkout root.
            Assert.That(File.ReadAllText(opened).Trim(), Is.EqualTo(state.Root));
        }
    }
}
