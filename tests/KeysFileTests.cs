/*
 * Checks how KeysFile edits a keys.ini that has duplicates, comments and mixed case, through Set,
 * Unset, Save and Get on an existing file and on a new one. It also checks the fixed names that
 * Default, KeyName and MouseName return.
 */
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;

namespace SpyroLauncher.Tests
{
    // How Options > Controls edits keys.ini and names what was pressed (job 10).
    [TestFixture]
    public class KeysFileTests
    {
        [Test]
        public void SetReplacesTheLastActiveLineOrTakesOverACommentedOne()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "; my keys", "cross = Space", "Cross = E", "# circle = E", "# D Pad Up = Up", "triangle = Right Mouse", "Triangle = Q" });
            var keys = new KeysFile(path);
            // Traced against the expected lines: cross replaces the last active cross line, Cross
            // = E, and is written in the case given. circle is added right after its commented
            // line. dpad_up is added at the end. Unset comments out both triangle lines. Get then
            // finds dpad_up when asked for D-Pad Up.
            keys.Set("cross", "Q");
            keys.Set("circle", "R");
            keys.Set("dpad_up", "W");
            keys.Unset("triangle");
            keys.Save();
            Assert.That(File.ReadAllLines(path), Is.EqualTo(new[] { "; my keys", "cross = Space", "cross = Q", "# circle = E", "circle = R",
                "# D Pad Up = Up", "# triangle = Right Mouse", "# Triangle = Q", "dpad_up = W" }));
            Assert.That(keys.Get("D-Pad Up", ""), Is.EqualTo("W"));
            Assert.That(keys.Get("triangle", "none"), Is.EqualTo("none"));

            // This path is in a random folder that does not exist yet, and Exists afterwards shows
            // that Save created it.
            var fresh = new KeysFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "keys.ini"));
            fresh.Set("l2", "Q");
            fresh.Save();
            Assert.That(new KeysFile(path).Exists && fresh.Exists, Is.True);
            Assert.That(fresh.Get("l2", ""), Is.EqualTo("Q"));
        }

        [Test]
        public void NamesFollowTheGamesWords()
        {
            // Fresh puts the user32 stand-in beside the tests, where KeyName's Shift reaches it.
            Port.Fresh();
            Assert.That(KeysFile.Default("cross"), Is.EqualTo("Space, Enter, Keypad Enter"));
            // Default matches names only in their exact case, so Cross gives none.
            Assert.That(KeysFile.Default("Cross"), Is.EqualTo("none"));
            Assert.That(KeysFile.KeyName(Keys.D3), Is.EqualTo("3"));
            Assert.That(KeysFile.KeyName(Keys.NumPad7), Is.EqualTo("Keypad 7"));
            Assert.That(KeysFile.KeyName(Keys.F10), Is.EqualTo("F10"));
            Assert.That(KeysFile.KeyName(Keys.Escape), Is.EqualTo("Esc"));
            Assert.That(KeysFile.KeyName(Keys.ShiftKey), Is.EqualTo("Left Shift"));
            Assert.That(KeysFile.KeyName(Keys.Oemcomma), Is.Null);
            Assert.That(KeysFile.MouseName(MouseButtons.XButton2), Is.EqualTo("Mouse X2"));
            Assert.That(KeysFile.MouseName(MouseButtons.None), Is.Null);
        }
    }
}
