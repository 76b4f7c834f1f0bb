/*
 * Checks that BridgeLog writes timestamped lines to bridge.log in the given folder, rotates the
 * file to bridge.log.1 before a write would take it past 1 MiB, and that Field makes values safe
 * to log.
 */
using System;
using System.IO;
using Xunit;

namespace TTInteractive.Tests
{
    public class BridgeLogTests : TempFolder
    {
        [Fact]
        public void LinesGoToBridgeLogWhichRotatesBeforePassingOneMebibyte()
        {
            var path = Path.Combine(folder, "bridge.log");
            var log = new BridgeLog(folder);
            log.Write("first");
            Assert.EndsWith("Z first" + Environment.NewLine, File.ReadAllText(path));
            // Pads the file to 1,048,566 bytes, 10 short of 1 MiB, so the timestamped "second"
            // line would cross the limit and must trigger rotation.
            File.AppendAllText(path, new string('x', 1024 * 1024 - (int)new FileInfo(path).Length - 10));
            log.Write("second");
            Assert.Single(File.ReadAllLines(path));
            Assert.EndsWith("Z second" + Environment.NewLine, File.ReadAllText(path));
            // The rotated copy keeps exactly the padded size, which shows that rotation happened
            // before "second" was written, not after.
            Assert.Equal(1024 * 1024 - 10, new FileInfo(path + ".1").Length);
        }

        [Fact]
        public void FieldCapsLengthAndReplacesControlCharacters()
        {
            // Both the newline and the zero-width space become "?", so format characters are
            // caught as well as control characters.
            Assert.Equal("a?b?c", BridgeLog.Field("a\nb\u200Bc"));
            Assert.Equal(new string('x', 160), BridgeLog.Field(new string('x', 200)));
            Assert.Equal("?", BridgeLog.Field(null));
        }
    }
}
