/*
 * Checks Pnach's section parsing and splitting, MemoryCard's test for what counts as a card image,
 * and MemoryCard's replace-with-backup and backup listing against a checkout from Port.Installed.
 * Card images come from OptionsFormTests.Card.
 */
using System;
using System.IO;
using NUnit.Framework;

namespace SpyroLauncher.Tests
{
    // The rules behind Options > Extras and Options > Saves (jobs 9 and 11).
    [TestFixture]
    public class SavesAndPatchesTests
    {
        [Test]
        public void SectionsCarryTheirAuthorDescriptionAndPatchCount()
        {
            string path = Path.GetTempFileName();
            // Lines before the first section belong to none, so the top author is dropped. Author
            // matches in any case, the bracketed name is trimmed, description and comment join
            // with a space, and only patch lines count.
            File.WriteAllLines(path, new[] { "gametitle=x", "author=nobody", "[ Widescreen ]", "Author=Ann", "description=Wide",
                "comment=and tall", "patch=1,EE,1,word,0", "no equals here", "patch=1,EE,2,word,0", "[Speed]", "patch=1,EE,3,word,0" });
            var sections = Pnach.Sections(path);
            Assert.That(sections.Count, Is.EqualTo(2));
            Assert.That(sections[0].Name, Is.EqualTo("Widescreen"));
            Assert.That(sections[0].Author, Is.EqualTo("Ann"));
            Assert.That(sections[0].Description, Is.EqualTo("Wide and tall"));
            Assert.That(sections[0].Lines, Is.EqualTo(2));
            Assert.That(sections[1].Author, Is.Empty);
            Assert.That(sections[1].Lines, Is.EqualTo(1));
            // A missing file yields an empty list, not an exception.
            Assert.That(Pnach.Sections(path + ".missing"), Is.Empty);
            // Pieces are split on '|' and trimmed, blanks are dropped, and null gives an empty
            // array.
            Assert.That(Pnach.Split("a| |b "), Is.EqualTo(new[] { "a", "b" }));
            Assert.That(Pnach.Split(null), Is.Empty);
        }

        [Test]
        public void OnlyACardOfOneMebibyteOrMoreWithItsHeaderIsACard()
        {
            string card = Path.GetTempFileName(), small = Path.GetTempFileName(), other = Path.GetTempFileName();
            // head holds a real card's first 64 bytes in a file one byte short of a mebibyte.
            byte[] image = OptionsFormTests.Card(), head = new byte[1024 * 1024 - 1];
            File.WriteAllBytes(card, image);
            Array.Copy(image, head, 64);
            File.WriteAllBytes(small, head);
            // Eight mebibytes of zeros: large enough, but lacking the header.
            File.WriteAllBytes(other, new byte[8 * 1024 * 1024]);
            Assert.That(MemoryCard.IsCard(card), Is.True);
            Assert.That(MemoryCard.IsCard(small), Is.False);
            Assert.That(MemoryCard.IsCard(other), Is.False);
            Assert.That(MemoryCard.IsCard(card + ".missing"), Is.False);
        }

        [Test]
        public void ReplaceBacksUpWhatWasThereAndBackupsListNewestFirst()
        {
            GameState state = Port.Installed();
            string import = Path.Combine(state.Root, "import.ps2");
            byte[] image = OptionsFormTests.Card();
            File.WriteAllBytes(import, image);
            // No card is installed yet, so Backup and the first Replace have nothing to back up
            // and return null.
            Assert.That(MemoryCard.Backup(state), Is.Null);
            Assert.That(MemoryCard.Replace(state, import), Is.Null);
            // A file that is not a card throws with the notACard text.
            Assert.That(Assert.Throws<InvalidDataException>(() => MemoryCard.Replace(state, state.Script)).Message, Is.EqualTo(T.Get("notACard")));
            // The second Replace backs up the card the first one installed, so the backup holds
            // the imported bytes.
            string backup = MemoryCard.Replace(state, import);
            Assert.That(File.ReadAllBytes(backup), Is.EqualTo(image));
            // The three names differ only in their timestamps, and Backups lists them newest first
            // whatever order the files were written in.
            File.Move(backup, Path.Combine(MemoryCard.BackupDir(state), "SpyroEternalNight-2026-01-02_10-00-00.ps2"));
            File.WriteAllText(Path.Combine(MemoryCard.BackupDir(state), "SpyroEternalNight-2025-12-31_23-59-59.ps2"), "");
            File.WriteAllText(Path.Combine(MemoryCard.BackupDir(state), "SpyroEternalNight-2026-06-01_00-00-00.ps2"), "");
            Assert.That(MemoryCard.Backups(state).ConvertAll(Path.GetFileName), Is.EqualTo(new[] { "SpyroEternalNight-2026-06-01_00-00-00.ps2",
                "SpyroEternalNight-2026-01-02_10-00-00.ps2", "SpyroEternalNight-2025-12-31_23-59-59.ps2" }));
        }
    }
}
