/*
 * Typing and navigation tests drive the editor with keys, then check the buffer through
 * window.Code and what is spoken through Said and the editor's AccessibleName.
 */
using System.Windows.Forms;
using Xunit;

namespace PythonEditor.Tests
{
    public class TypingTests
    {
        [Fact]
        public void KeysThatKeepTheIndentation()
        {
            using (var window = new TestWindow(""))
            {
                window.Type("if x:");
                Assert.True(window.Key(window.Editor, Keys.Enter));
                // Enter after a colon starts the next line four spaces in.
                Assert.Equal("if x:\n    ", window.Code);
                // Enter on an empty indented line ends the block.
                window.Key(window.Editor, Keys.Enter);
                Assert.Equal("if x:\n\n", window.Code);
                window.Type("  ");
                // Tab after two spaces fills up to four.
                window.Key(window.Editor, Keys.Tab);
                Assert.Equal("if x:\n\n    ", window.Code);
                window.Key(window.Editor, Keys.Tab);
                // The second Tab goes to eight, and Back returns to four, saying "indent 4".
                Assert.True(window.Key(window.Editor, Keys.Back));
                Assert.Equal("if x:\n\n    ", window.Code);
                Assert.Equal("indent 4", window.Said);
                Clipboard.SetText("a\r\nb");
                // The pasted CRLF becomes LF, and the pasted second line gets no indentation.
                window.Key(window.Editor, Keys.Shift | Keys.Insert);
                Assert.Equal("if x:\n\n    a\nb", window.Code);
            }
        }

        [Fact]
        public void MovingToAnotherLineReadsIt()
        {
            using (var window = new TestWindow("a = 1\nif a:\n    b = 2\n"))
            {
                window.MoveTo(3);
                Assert.Equal("line 3, indent 4", window.Editor.AccessibleName);
                window.Press(Keys.F9);
                window.MoveTo(1);
                Assert.Equal("line 1, no indent", window.Editor.AccessibleName);
                window.Press(Keys.Alt | Keys.Shift | Keys.P);
                window.MoveTo(3, 2);
                Assert.Equal("line 3, position 2, breakpoint, indent 4", window.Editor.AccessibleName);
                // The indentation is said only when it changes.
                window.Press(Keys.Alt | Keys.Shift | Keys.L);
                window.MoveTo(4);
                window.MoveTo(2);
                Assert.Equal("position 1", window.Editor.AccessibleName);
            }
        }
    }
}
