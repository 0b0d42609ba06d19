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
            parser.Feed("@stage setup\r");
            Assert.That(parser.Percent, Is.EqualTo(18));
            parser.Feed("@stage port");
            Assert.That(parser.Status, Is.EqualTo(T.Get("stage.port")));
            Assert.That(parser.Percent, Is.EqualTo(26));
            parser.Feed("@stage play");
            Assert.That(parser.Percent, Is.EqualTo(98));
            Assert.That(parser.Status, Is.EqualTo(T.Get("stage.play")));
        }
    }
}
