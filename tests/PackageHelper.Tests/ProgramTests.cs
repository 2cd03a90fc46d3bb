/*
 * Checks the exit codes of Program.Main: 2 for an epub run whose source directory is new and
 * empty, and 1 for no arguments or an extra key=value argument.
 */
using System.IO;
using Xunit;

namespace PackageHelper.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void EpubWithoutAssetListReturnsTwo()
        {
            // A random name gives a fresh, empty directory, so it holds no asset list; it serves
            // as both input and output.
            string source = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Assert.Equal(2, Program.Main(new string[] { "epub", source, source, "book.epub" }));
        }

        [Fact]
        public void UnknownCommandOrSettingReturnsOne()
        {
            Assert.Equal(1, Program.Main(new string[0]));
            // The same four epub arguments plus an extra key=value argument.
            Assert.Equal(1, Program.Main(new string[] { "epub", "in", "out", "book.epub", "colour=red" }));
        }
    }
}
