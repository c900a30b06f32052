using System;
using System.IO;
using Xunit;

namespace PythonEditor.Tests
{
    public class SelfTestTests
    {
        // Job 2: the program's own self-test passes and says so in self-test.txt.
        [Fact]
        public void SelfTestPassesAndWritesItsLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pe-self-test-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(0, SelfTests.Run(folder));
            Assert.EndsWith("ALL PASSED", File.ReadAllText(Path.Combine(folder, "self-test.txt")).TrimEnd());
        }
    }
}
