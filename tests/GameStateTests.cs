/*
 * Checks the rules that GameState and Settings keep over a checkout made by Port.Fresh or
 * Port.Installed. The tests cover how launcher.ini lines are read and written and how the checkout
 * root is found. They also cover which image a rebuild uses, when patches count as pending, which
 * recorded vu1 programs count, and how the settings become the game's arguments and environment.
 */
using System;
using System.IO;
using NUnit.Framework;

namespace SpyroLauncher.Tests
{
    // The rules behind the main page, the rebuild and Play: the checkout, launcher.ini and the game's arguments.
    [TestFixture]
    public class GameStateTests
    {
        [Test]
        public void SettingsSkipCommentsIgnoreCaseAndTakeEmptyAsUnset()
        {
            string ini = Path.GetTempFileName();
            // The lines are a # comment, a padded mixed-case key, an entry with an empty key, an
            // empty value and a key given twice. The asserts show that keys match regardless of
            // case, padding is trimmed, the later duplicate wins and an empty value reads as the
            // default.
            File.WriteAllLines(ini, new[] { "# iso=C:\\old.iso", " Fullscreen = 1 ", "=stray", "iso=", "ee_speed=150", "ee_speed=120" });
            var settings = new Settings(ini);
            Assert.That(settings.Get("fullscreen", "0"), Is.EqualTo("1"));
            Assert.That(settings.Get("iso", "none"), Is.EqualTo("none"));
            Assert.That(settings.Get("# iso", "none"), Is.EqualTo("none"));
            Assert.That(settings.Get("ee_speed", ""), Is.EqualTo("120"));
            // Set matches the key regardless of case, and null removes the entry. A fresh Settings
            // read from the file shows that both changes were written to disk.
            settings.Set("EE_SPEED", "200");
            settings.Set("patches", null);
            var again = new Settings(ini);
            Assert.That(again.Get("ee_speed", ""), Is.EqualTo("200"));
            Assert.That(again.Get("patches", "none"), Is.EqualTo("none"));
        }

        [Test]
        public void FindRootWalksUpToTheScriptAndPreparedNeedsIt()
        {
            GameState state = Port.Fresh();
            string deep = Path.Combine(state.Root, "launcher", "deeper");
            Assert.That(GameState.FindRoot(deep), Is.EqualTo(state.Root));
            // A folder with no build script above it comes back from FindRoot as it was. The
            // trailing slash is trimmed so that the compared strings match.
            string elsewhere = Path.GetTempPath().TrimEnd('/');
            Assert.That(GameState.FindRoot(elsewhere), Is.EqualTo(elsewhere));
            Assert.That(state.Prepared, Is.True);
            File.Delete(state.Script);
            Assert.That(state.Prepared, Is.False);
        }

        [Test]
        public void InstalledImageAndPatchesPendingFollowTheFiles()
        {
            GameState state = Port.Installed();
            // When there is no usable iso setting, the rebuild falls back to the disc copy inside
            // the checkout. A path that has been set counts only once its file exists, and with
            // neither file there is no image.
            Assert.That(state.ImageForRebuild(), Is.EqualTo(state.DiscCopy));
            state.Settings.Set("iso", Path.Combine(state.Root, "gone.iso"));
            Assert.That(state.ImageForRebuild(), Is.EqualTo(state.DiscCopy));
            string mine = Path.Combine(state.Root, "mine.iso");
            File.WriteAllText(mine, "");
            state.Settings.Set("iso", mine);
            Assert.That(state.ImageForRebuild(), Is.EqualTo(mine));

            state.Settings.Set("patches", "60 fps");
            Assert.That(state.PatchesPending, Is.True);
            state.Settings.Set("built_patches", "60 fps");
            Assert.That(state.PatchesPending, Is.False);
            // With the patches cleared and the patched executable deleted, the game is not
            // installed and nothing counts as pending.
            state.Settings.Set("patches", "");
            File.Delete(state.PatchedElf);
            Assert.That(state.Installed, Is.False);
            Assert.That(state.PatchesPending, Is.False);
            File.Delete(mine);
            File.Delete(state.DiscCopy);
            Assert.That(state.ImageForRebuild(), Is.Null);
        }

        [Test]
        public void OnlyProgramsNewerThanTheRunnerArePending()
        {
            GameState state = Port.Installed();
            string vu1 = Path.Combine(state.GameDir, "vu1");
            Directory.CreateDirectory(vu1);
            File.WriteAllText(Path.Combine(vu1, "old.bin"), "");
            // Only programs newer than the runner count. old.bin is a minute older and new.txt has
            // the wrong extension, so neither counts. new.bin, a minute newer, does count. Once
            // the runner is deleted, nothing counts.
            File.SetLastWriteTimeUtc(Path.Combine(vu1, "old.bin"), File.GetLastWriteTimeUtc(state.Exe).AddMinutes(-1));
            File.WriteAllText(Path.Combine(vu1, "new.txt"), "");
            Assert.That(state.RecordedPrograms(), Is.EqualTo(0));
            File.WriteAllText(Path.Combine(vu1, "new.bin"), "");
            File.SetLastWriteTimeUtc(Path.Combine(vu1, "new.bin"), File.GetLastWriteTimeUtc(state.Exe).AddMinutes(1));
            Assert.That(state.RecordedPrograms(), Is.EqualTo(1));
            File.Delete(state.Exe);
            Assert.That(state.RecordedPrograms(), Is.EqualTo(0));
        }

        [Test]
        public void PlayArgumentsAndEnvironmentFollowTheSettings()
        {
            GameState state = Port.Installed();
            // The expected string shows that a fullscreen value of yes still gives --window. Each
            // path is quoted and uses backslashes, in the order executable, disc, window mode,
            // game folder and memory card.
            state.Settings.Set("fullscreen", "yes");
            Assert.That(state.PlayArguments(), Is.EqualTo("\"games\\SpyroEternalNight\\patched\\SLUS_216.07\" --disc \"games\\SpyroEternalNight\\disc.iso\" --window"
                + " --game-dir \"games\\SpyroEternalNight\" --memcard \"games\\SpyroEternalNight\\SpyroEternalNight.ps2\""));
            Assert.That(state.PlayEnvironment(), Is.Empty);
            // An ee_speed of 100 adds nothing to the environment, the same as having no setting,
            // while 60 is passed on as PS2_EE_SPEED.
            state.Settings.Set("ee_speed", "100");
            Assert.That(state.PlayEnvironment(), Is.Empty);
            state.Settings.Set("ee_speed", "60");
            Assert.That(state.PlayEnvironment()["PS2_EE_SPEED"], Is.EqualTo("60"));
        }
    }
}
