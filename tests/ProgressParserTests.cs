/*
 * Drives ProgressParser one line at a time, checking its boolean result and Percent, Status and
 * Detail after each line. The cases fix the stage positions, the download share inside the tools
 * stage, and the step and round positions inside the port stage, including out-of-range and zero
 * input.
 */
using NUnit.Framework;

namespace SpyroLauncher.Tests
{
    // The rules that turn the build's lines into the bar, the status and the detail (job 2).
    [TestFixture]
    public class ProgressParserTests
    {
        [Test]
        public void EachStageSetsItsPositionAndStatus()
        {
            var parser = new ProgressParser();
            Assert.That(parser.Feed("@stage tools"), Is.True);
            Assert.That(parser.Percent, Is.EqualTo(2));
            Assert.That(parser.Status, Is.EqualTo(T.Get("stage.tools")));
            // A trailing carriage return is still read as the setup stage.
            parser.Feed("@stage setup\r");
            Assert.That(parser.Percent, Is.EqualTo(18));
            parser.Feed("@stage port");
            Assert.That(parser.Status, Is.EqualTo(T.Get("stage.port")));
            Assert.That(parser.Percent, Is.EqualTo(26));
            parser.Feed("@stage play");
            Assert.That(parser.Percent, Is.EqualTo(98));
            Assert.That(parser.Status, Is.EqualTo(T.Get("stage.play")));
            // An unknown stage still returns true and keeps the last position, 98.
            Assert.That(parser.Feed("@stage later"), Is.True);
            Assert.That(parser.Percent, Is.EqualTo(98));
            // Faster changes only the port stage's status text.
            var faster = new ProgressParser { Faster = true };
            faster.Feed("@stage port");
            Assert.That(faster.Status, Is.EqualTo(T.Get("stage.faster")));
        }

        [Test]
        public void DownloadShareCountsOnlyInTheToolsStageAndIsClamped()
        {
            var parser = new ProgressParser();
            // Before the tools stage a download line is ignored: it returns false and Percent
            // stays 0.
            Assert.That(parser.Feed("@app download 7340032 14680064"), Is.False);
            Assert.That(parser.Percent, Is.EqualTo(0));
            parser.Feed("@stage tools");
            Assert.That(parser.Feed("@app download 7340032 14680064"), Is.True);
            // 7340032 of 14680064 bytes is half, and 9 lies halfway between tools' 2 and setup's
            // 18 less the top of the share, 16; the detail shows whole mebibytes, 7 and 14.
            Assert.That(parser.Percent, Is.EqualTo(9));
            Assert.That(parser.Detail, Is.EqualTo(T.Format("download", 7, 14)));
            // A zero total clamps to 16, the top of the download share.
            parser.Feed("@app download 5000 0");
            Assert.That(parser.Percent, Is.EqualTo(16));
            parser.Feed("@stage setup");
            // Starting a new stage clears the detail.
            Assert.That(parser.Detail, Is.Empty);
        }

        [Test]
        public void StepsAndRoundsMoveTheBarOnlyInThePortStage()
        {
            var parser = new ProgressParser();
            parser.Feed("@stage setup");
            // Outside the port stage, step and round lines return false and leave the bar at 18.
            Assert.That(parser.Feed("== [5/6] vector units"), Is.False);
            Assert.That(parser.Feed("[port] testing round 3 of at most 10"), Is.False);
            Assert.That(parser.Percent, Is.EqualTo(18));
            parser.Feed("@stage port");
            int[] at = { 27, 29, 31, 36, 86, 89 };
            for (int step = 1; step <= 6; step++)
            {
                parser.Feed("== [" + step + "/6] step");
                Assert.That(parser.Percent, Is.EqualTo(at[step - 1]));
            }
            Assert.That(parser.Detail, Is.EqualTo(T.Get("step.compile")));
            // Step 9 of 6 is still taken but holds at step 6's 89.
            Assert.That(parser.Feed("== [9/6] beyond"), Is.True);
            Assert.That(parser.Percent, Is.EqualTo(89));
            parser.Feed("[port] testing round 3 of at most 10");
            // Round 3 of at most 10 lands at 45, inside the span from step 4's 36 to step 5's 86.
            Assert.That(parser.Percent, Is.EqualTo(45));
            Assert.That(parser.Detail, Is.EqualTo(T.Format("step.explore", 3, 10)));
            // A maximum of 0 puts the bar at 36, the bottom of that span, so the bar can move
            // back.
            parser.Feed("[port] testing round 1 of at most 0");
            Assert.That(parser.Percent, Is.EqualTo(36));
            Assert.That(parser.Feed("just a line"), Is.False);
            Assert.That(parser.Percent, Is.EqualTo(36));
        }
    }
}
