using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PythonEditor.Tests
{
    public class FileMenuTests
    {
        [Fact]
        public void NewAsksToSaveChanges()
        {
            using (var window = new TestWindow("x = 1\n"))
            {
                window.Type("y = 2\n");
                window.Answer("Cancel");
                window.Press(Keys.Control | Keys.N);
                Assert.Contains("y = 2", window.Code);
                window.Answer("No");
                window.Press(Keys.Control | Keys.N);
                Assert.Equal("", window.Code);
                Assert.Contains("Save changes to program.py?", window.Dialogs[1]);
            }
        }
    }
}
