/*
 * Tests New, Open, Save, Save As and Exit through their shortcuts, answering the file and
 * save-changes dialogs in advance with Answer. The window starts on program.py in its own Folder,
 * so saved text can be read back from disk. The tests pin down three things: the editor always
 * holds LF, a save restores the file's own CRLF or LF line ends, and unsaved changes ask before
 * the document is replaced or the window closes.
 */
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
                window.MoveTo(2);
                window.Type("y = 2\n");
                // Cancel on the save question keeps the changed document.
                window.Answer("Cancel");
                window.Press(Keys.Control | Keys.N);
                Assert.Contains("y = 2", window.Code);
                window.Answer("No");
                // No discards the changes and opens an empty untitled document.
                window.Press(Keys.Control | Keys.N);
                Assert.Equal("", window.Code);
                Assert.Equal("Untitled - Python Editor", window.Form.Text);
                // Dialogs[1] is the second save question, the one answered No; both presses asked.
                Assert.Contains("Save changes to program.py?", window.Dialogs[1]);
                // The new document has nothing to undo, and Ctrl+Z leaves the program running.
                window.Editor.Focus();
                window.Press(Keys.Control | Keys.Z);
                Assert.Equal("", window.Code);
            }
        }

        [Fact]
        public void OpenShowsTheChosenFile()
        {
            using (var window = new TestWindow())
            {
                // Written with CRLF. The editor holds it as LF and counts 3 lines because of the
                // final line break.
                string other = window.Write("other.py", "a = 1\r\nb = 2\r\n");
                int outputHeight = window.Output.Height;
                window.Answer("Open", other);
                window.Press(Keys.Control | Keys.O);
                // Opening sets the fonts again; the output keeps the room the layout gave it.
                Assert.Equal(outputHeight, window.Output.Height);
                Assert.Equal("a = 1\nb = 2\n", window.Code);
                Assert.Equal("Opened: other.py, 3 lines", window.Said);
                // The editor's announced name follows the opened file.
                Assert.Equal("Code: other.py", window.Editor.Announcer.BaseName);
            }
        }

        [Fact]
        public void SaveKeepsTheLineEndingsOfTheFile()
        {
            using (var window = new TestWindow("a = 1\r\n"))
            {
                // Typed at the start of the file; on save the file's CRLF line ends are put back.
                window.Type("b = 2\n");
                window.Press(Keys.Control | Keys.S);
                Assert.Equal("b = 2\r\na = 1\r\n", File.ReadAllText(Path.Combine(window.Folder, "program.py")));
                // The message is the field's name for a moment, then its own name comes back.
                Assert.Equal("Saved", window.Editor.AccessibleName);
                // 1800 ms outlasts the time the Saved name is shown.
                TestWindow.Pump(1800);
                Assert.Equal("Code: program.py", window.Editor.AccessibleName);

                string unix = window.Write("unix.py", "a = 1\n");
                window.Answer("Open", unix);
                window.Press(Keys.Control | Keys.O);
                window.Type("b = 2\n");
                window.Press(Keys.Control | Keys.S);
                // A file with LF line ends is saved with LF.
                Assert.Equal("b = 2\na = 1\n", File.ReadAllText(unix));
            }
        }

        [Fact]
        public void SaveAsWritesTheChosenFile()
        {
            using (var window = new TestWindow())
            {
                window.Type("print(1)\n");
                string path = Path.Combine(window.Folder, "new.py");
                window.Answer("Save", path);
                window.Press(Keys.Control | Keys.Shift | Keys.S);
                // A new document is written with CRLF.
                Assert.Equal("print(1)\r\n", File.ReadAllText(path));
                Assert.Equal("new.py - Python Editor", window.Form.Text);
            }
        }

        [Fact]
        public void ExitAsksToSaveChanges()
        {
            using (var window = new TestWindow("x = 1\n"))
            {
                window.Type("y = 2\n");
                window.Answer("Cancel");
                // Cancel on the save question keeps the window open.
                window.Press(Keys.Alt | Keys.F4);
                Assert.True(window.Form.Visible);
                window.Answer("Yes");
                // Yes saves program.py before closing; afterwards the form may be disposed or only
                // hidden.
                window.Press(Keys.Alt | Keys.F4);
                Assert.True(window.Form.IsDisposed || !window.Form.Visible);
                Assert.Equal("y = 2\nx = 1\n", File.ReadAllText(Path.Combine(window.Folder, "program.py")));
            }
        }
    }
}
