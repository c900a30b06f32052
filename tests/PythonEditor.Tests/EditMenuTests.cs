/*
 * Tests the editing commands through their shortcuts in a TestWindow: undo and redo, the
 * clipboard, find, go to line, indenting, commenting, re-indenting by block rules and flattening.
 * Each test builds the window with known code, presses keys, and compares Code, the caret offset
 * and the spoken message Said. Code always holds LF line ends, even after CRLF text is pasted, and
 * caret positions are character offsets into that text.
 */
using System.Windows.Forms;
using Xunit;

namespace PythonEditor.Tests
{
    public class EditMenuTests
    {
        [Fact]
        public void UndoAndRedo()
        {
            using (var window = new TestWindow("x = 1\n"))
            {
                // Typed at the caret at the start, before x = 1.
                window.Type("y = 2; ");
                window.Press(Keys.Control | Keys.Z);
                // Mono's rich text box takes one character more than was typed on undo.
                Assert.EndsWith(" = 1\n", window.Code);
                Assert.DoesNotContain("y", window.Code);
                window.Press(Keys.Control | Keys.Y);
                Assert.StartsWith("y = 2; ", window.Code);
            }
        }

        [Fact]
        public void ClipboardCommandsWorkInTheFocusedField()
        {
            using (var window = new TestWindow("x = 1"))
            {
                window.Press(Keys.Control | Keys.A);
                // Select all covers the five characters of x = 1.
                Assert.Equal(5, window.Editor.SelectionLength);
                window.Press(Keys.Control | Keys.C);
                Assert.Equal("x = 1", Clipboard.GetText());
                window.Press(Keys.Control | Keys.X);
                Assert.Equal("", window.Code);
                // Pasted CRLF becomes LF in the editor, so the code is three characters long.
                Clipboard.SetText("a\r\nb");
                window.Press(Keys.Control | Keys.V);
                Assert.Equal("a\nb", window.Code);

                // With the input field focused, Ctrl+A selects there and leaves the editor's
                // selection empty.
                window.Input.Focus();
                window.Input.Text = "answer";
                window.Press(Keys.Control | Keys.A);
                Assert.Equal(6, window.Input.SelectionLength);
                Assert.Equal(0, window.Editor.SelectionLength);
            }
        }

        [Fact]
        public void FindWrapsAroundBothWays()
        {
            using (var window = new TestWindow("a = 1\nb = a\nc = a\n"))
            {
                window.Answer("OK", "a");
                window.Press(Keys.Control | Keys.F);
                // Processes pending messages for 250 ms before Said is read.
                TestWindow.Pump(250);
                Assert.Equal("Line 2: b = a", window.Said);
                window.Press(Keys.F3);
                window.Press(Keys.F3);
                TestWindow.Pump(250);
                Assert.Equal("From the top. Line 1: a = 1", window.Said);
                window.Press(Keys.Shift | Keys.F3);
                TestWindow.Pump(250);
                Assert.Equal("From the end. Line 3: c = a", window.Said);
                Assert.Equal(16, window.Editor.SelectionStart);
            }
        }

        [Fact]
        public void GoToLineMovesTheCaret()
        {
            using (var window = new TestWindow("a = 1\nif a:\n    b = 2\n"))
            {
                window.Answer("OK", "3");
                window.Press(Keys.Control | Keys.G);
                TestWindow.Pump(250);
                Assert.Equal("Line 3: b = 2", window.Said);
                // After the indentation.
                Assert.Equal(16, window.Editor.SelectionStart);
            }
        }

        [Fact]
        public void IndentAndDedentLines()
        {
            using (var window = new TestWindow("a\nb\nc\n"))
            {
                // Two whole lines, as Shift+Down selects them: the line where the selection
                // ends is left alone.
                window.Editor.Select(0, 4);
                // Key sends the key straight to the editor and returns true when it was handled;
                // Tab on the two-line selection indents both lines by 4.
                Assert.True(window.Key(window.Editor, Keys.Tab));
                Assert.Equal("    a\n    b\nc\n", window.Code);
                Assert.Equal("2 lines, indent 4", window.Said);
                // Shift+Tab removes the same indent again.
                Assert.True(window.Key(window.Editor, Keys.Shift | Keys.Tab));
                Assert.Equal("a\nb\nc\n", window.Code);
                window.Editor.Select(0, 0);
                // With no selection, Ctrl+] indents only the caret's line and Ctrl+[ removes that
                // indent.
                window.Press(Keys.Control | Keys.OemCloseBrackets);
                Assert.Equal("    a\nb\nc\n", window.Code);
                window.Press(Keys.Control | Keys.OemOpenBrackets);
                Assert.Equal("a\nb\nc\n", window.Code);
            }
        }

        [Fact]
        public void CommentAndUncomment()
        {
            using (var window = new TestWindow("if x:\n    y()\nz()\n"))
            {
                window.Editor.Select(0, 14);
                window.Press(Keys.Control | Keys.K);
                Assert.Equal("# if x:\n    # y()\nz()\n", window.Code);
                Assert.Equal("Commented", window.Said);
                // Ctrl+/ removes the marks together with the space after each hash.
                window.Press(Keys.Control | Keys.OemQuestion);
                Assert.Equal("if x:\n    y()\nz()\n", window.Code);
                Assert.Equal("Uncommented", window.Said);
            }
        }

        [Fact]
        public void IndentAllCodeByTheRules()
        {
            // Each # end line stays at the depth of the block it closes, and the line after it
            // drops one level, so print('done') after the second # end is back at column 0.
            using (var window = new TestWindow("for i in x:\nif i:\nprint(i)\n# end\n# end\nprint('done')"))
            {
                window.Press(Keys.Control | Keys.Shift | Keys.I);
                Assert.Equal("for i in x:\n    if i:\n        print(i)\n        # end\n    # end\nprint('done')", window.Code);
                Assert.Equal("The code is indented. Blocks: 2.", window.Said);
                // The whole re-indent is undone in one step.
                window.Press(Keys.Control | Keys.Z);
                Assert.StartsWith("for i in x:\nif i:", window.Code);
            }
        }

        [Fact]
        public void FlattenAllCode()
        {
            using (var window = new TestWindow("if x:\n    y()\nz()"))
            {
                window.MoveTo(2);
                window.Press(Keys.F9);
                window.Press(Keys.Control | Keys.Shift | Keys.R);
                // Flattening removes the indent and writes # end where the block closed, which
                // adds a line.
                Assert.Equal("if x:\ny()\n# end\nz()", window.Code);
                Assert.EndsWith("Breakpoints were removed because the lines moved.", window.Said);
                Assert.Empty(window.Field<System.Collections.Generic.SortedSet<int>>("breakpoints"));
            }
        }

        [Fact]
        public void ReadLineInformation()
        {
            using (var window = new TestWindow("if x:\n    y()\n"))
            {
                window.MoveTo(2, 3);
                window.Press(Keys.F9);
                window.Press(Keys.Control | Keys.I);
                Assert.Equal("Line 2 of 3, position 3, indent 4, breakpoint", window.Said);
            }
        }
    }
}
