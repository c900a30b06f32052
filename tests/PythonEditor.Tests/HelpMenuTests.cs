/*
 * Checks the Help commands: F1 shows the keyboard shortcuts, Ctrl+M the message history newest
 * first, and Ctrl+F1 the About box with the Python version that was found. Dialog text is read
 * from Dialogs, where each entry begins with the dialog's title.
 */
using System.Windows.Forms;
using Xunit;

namespace PythonEditor.Tests
{
    public class HelpMenuTests
    {
        [Fact]
        public void KeyboardShortcuts()
        {
            using (var window = new TestWindow())
            {
                window.Answer("Close");
                window.Press(Keys.F1);
                Assert.StartsWith("Keyboard shortcuts: PYTHON EDITOR 1.0 – KEYBOARD SHORTCUTS", window.Dialogs[0]);
            }
        }

        [Fact]
        public void MessageHistoryNewestFirst()
        {
            using (var window = new TestWindow())
            {
                window.Press(Keys.Control | Keys.M);
                Assert.Equal("No messages yet.", window.Said);
                // Alt+Shift+D turns dark mode on, which adds a second message to the history; each
                // entry begins with an hh:mm:ss time.
                window.Press(Keys.Alt | Keys.Shift | Keys.D);
                window.Answer("Close");
                window.Press(Keys.Control | Keys.M);
                Assert.Matches(@"^Message history: Program messages, newest first \(2\):\r\n\r\n\d\d:\d\d:\d\d  Dark mode: on\r\n\d\d:\d\d:\d\d  No messages yet\.", window.Dialogs[0]);
            }
        }

        [Fact]
        public void About()
        {
            using (var window = new TestWindow())
            {
                // Waits until the Python search is done, so the About box has a version to show.
                window.WaitFor(() => window.Field<bool>("pythonSearchDone"), "the Python search");
                window.Answer("Close");
                window.Press(Keys.Control | Keys.F1);
                Assert.Matches(@"^About: Python Editor 1\.0\r\nAccessible Python editor\r\n\r\nPython 3\.\d+\.\d+: ", window.Dialogs[0]);
            }
        }
    }
}
