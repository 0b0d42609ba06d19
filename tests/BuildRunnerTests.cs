/*
 * Runs small PowerShell scripts through BuildRunner and checks what its Line and Finished events
 * deliver. Run writes the script to the checkout's build script path, starts the runner with an
 * image name and the faster flag, and then polls for the end. The first test checks both output
 * streams, the exit code and the log file. The second starts a child process, cancels once the
 * child's id is printed, and checks that the child has ended.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NUnit.Framework;

namespace SpyroLauncher.Tests
{
    // How a build is run through PowerShell, logged and cancelled (jobs 2 and 3).
    [TestFixture]
    public class BuildRunnerTests
    {
        /// <summary>
        /// Polls up to 300 times at 200 ms each, about a minute. Once a line starting with "child "
        /// has arrived, Cancel is called once, guarded by Cancelled. code stays -1 if Finished
        /// never fires.
        /// </summary>
        static BuildRunner Run(GameState state, string script, List<string> lines, out int code)
        {
            File.WriteAllText(state.Script, script);
            var runner = new BuildRunner();
            int ended = -1;
            var done = new ManualResetEvent(false);
            // The list is locked here and in the poll below, because the handler and the polling
            // loop both touch it.
            runner.Line += line => { lock (lines) lines.Add(line); };
            runner.Finished += (exit, log) => { ended = exit; done.Set(); };
            runner.Start(state, "mine.iso", true);
            for (int wait = 0; wait < 300 && !done.WaitOne(200); wait++) lock (lines) if (lines.Exists(l => l.StartsWith("child ")) && !runner.Cancelled) runner.Cancel();
            code = ended;
            return runner;
        }

        [Test]
        public void BothStreamsReachLineAndTheLogAndTheExitCodeReachesFinished()
        {
            GameState state = Port.Fresh();
            var lines = new List<string>();
            int code;
            BuildRunner runner = Run(state, "Write-Output \"out $args\"\n[Console]::Error.WriteLine('err')\nexit 5\n", lines, out code);
            Assert.That(code, Is.EqualTo(5));
            Assert.That(lines[0], Does.StartWith("launcher: ").And.Contain("-Iso \"mine.iso\" -Faster"));
            Assert.That(lines, Does.Contain("err"));
            Assert.That(lines.Exists(l => l.StartsWith("out -Iso mine.iso -Faster")), Is.True);
            Assert.That(File.ReadAllLines(runner.LogPath), Is.EqualTo(lines));
            Assert.That(lines[lines.Count - 1], Does.EndWith("exit code 5"));
        }

        [Test]
        public void CancelEndsTheWholeTree()
        {
            GameState state = Port.Fresh();
            var lines = new List<string>();
            int code;
            Run(state, "$p = Start-Process sleep -ArgumentList 300 -PassThru\nWrite-Output \"child $($p.Id)\"\nStart-Sleep 300\n", lines, out code);
            Assert.That(code, Is.Not.EqualTo(0));
            Assert.That(lines[lines.Count - 1], Does.EndWith("(cancelled)"));
            // The child's id is the text after the six characters of "child ", and /proc/<id>/stat
            // shows whether that process still exists.
            string stat = "/proc/" + lines.Find(l => l.StartsWith("child ")).Substring(6) + "/stat";
            Thread.Sleep(500);
            // The child passes when its /proc entry is gone or its state field is Z, a process
            // that has ended but has not been reaped.
            Assert.That(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), Is.True);
        }
    }
}
