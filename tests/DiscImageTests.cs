/*
 * Builds small images with Iso.Make and checks DiscImage.BootProgram. A lower-case BOOT2 path with
 * no backslash comes back as the bare file name in capitals. Three broken images each throw
 * InvalidDataException with their own message.
 */
using System.IO;
using NUnit.Framework;

namespace SpyroLauncher.Tests
{
    // The boot program check that Install and Reinstall make before a build (jobs 2 and 4).
    [TestFixture]
    public class DiscImageTests
    {
        [Test]
        public void BootProgramIsTheBoot2FileInCapitals()
        {
            string iso = Path.GetTempFileName();
            Iso.Make(iso, "cdrom0:slus_216.07;1");
            Assert.That(DiscImage.BootProgram(iso), Is.EqualTo("SLUS_216.07"));
        }

        [Test]
        public void ImagesWithoutABootProgramAreRefused()
        {
            string none = Path.GetTempFileName(), noBoot = Path.GetTempFileName(), cut = Path.GetTempFileName();
            Iso.Make(none, null);
            Iso.Make(noBoot, "cdrom0:\\SLUS_216.07;1");
            byte[] image = File.ReadAllBytes(noBoot);
            // Overwrites one byte inside the 2048-byte block at index 19, and the test expects
            // this one change to leave no BOOT2 entry.
            image[19 * 2048 + 4] = (byte)'1';
            File.WriteAllBytes(noBoot, image);
            Iso.Make(cut, "cdrom0:\\SLUS_216.07;1");
            // Cuts the image off ten bytes into that same block, so the read runs out of data
            // before it is done.
            using (var stream = new FileStream(cut, FileMode.Open)) stream.SetLength(19 * 2048 + 10);
            Assert.That(Assert.Throws<InvalidDataException>(() => DiscImage.BootProgram(none)).Message, Does.Contain("no SYSTEM.CNF"));
            Assert.That(Assert.Throws<InvalidDataException>(() => DiscImage.BootProgram(noBoot)).Message, Does.Contain("no BOOT2"));
            Assert.That(Assert.Throws<InvalidDataException>(() => DiscImage.BootProgram(cut)).Message, Does.Contain("ends early"));
        }
    }
}
