/*
 * Runs Python programs from a TestWindow and checks what the user hears and sees: answering
 * input() from the input field, marking the error line from the traceback, stopping with Escape,
 * and running in a console. It also checks the syntax check and its red mark, moving through
 * errors with F8, switching fields with F6, and going from a traceback line to the code. Programs
 * run asynchronously, so tests wait on Said or Dialogs with WaitFor instead of asserting right
 * after a key.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PythonEditor.Tests
{
    public class RunMenuTests
    {
        [Fact]
        public void RunAnswersInputAndMarksTheErrorLine()
        {
            using (var window = new TestWindow("name = input('Name? ')\nprint('Hi ' + name)\nprint(x)\n"))
            {
                window.Press(Keys.F5);
                // The run announces the prompt and moves the focus to Input; the test waits for
                // both.
                window.WaitFor(() => window.Input.Focused && window.Said.StartsWith("The program is waiting"), "the question");
                Assert.Equal("The program is waiting for input: Name?. Type and press Enter.", window.Said);
                window.Input.Text = "Ana";
                // Enter in Input sends the line to the running program.
                window.Key(window.Input, Keys.Enter);
                window.WaitFor(() => window.Said.StartsWith("The program ended"), "the end");
                Assert.Equal("The program ended with an error on line 3: NameError: name 'x' is not defined. F8 shows the error. Escape returns to the code.", window.Said);
                // The typed answer appears after the prompt, ending with CRLF.
                Assert.Contains("Name? Ana\r\n", window.Output.Text);
                // Python writes each piece of a print apart, so the traceback from the other
                // stream may come between them; one piece and no line break are checked.
                Assert.Contains("Hi Ana", window.Output.Text);
                // A run that fails ends with exit code 1.
                Assert.Contains("--- Finished, exit code 1 ---", window.Output.Text);
                Assert.Equal(3, window.Field<System.Collections.Generic.List<CodeError>>("errors")[0].Line);
            }
        }

        [Fact]
        public void RunInConsoleStartsCmd()
        {
            // PATH and DISPLAY are saved here so the finally block can put them back however the
            // key press ends.
            string path = Environment.GetEnvironmentVariable("PATH"), display = Environment.GetEnvironmentVariable("DISPLAY");
            using (var window = new TestWindow("open('ran.txt', 'w').write('yes')\n"))
            {
                // The repository's stubs folder goes first on PATH, so its programs are found
                // before any others of the same name.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(TestWindow.Repository(), "stubs") + Path.PathSeparator + path);
                // Without a display the stand-in runs in no window of its own.
                Environment.SetEnvironmentVariable("DISPLAY", null);
                try { window.Press(Keys.Control | Keys.F5); }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                    Environment.SetEnvironmentVariable("DISPLAY", display);
                }
                string ran = Path.Combine(window.Folder, "ran.txt");
                // The script writes ran.txt into the window's folder, so the console run works in
                // that folder.
                window.WaitFor(() => File.Exists(ran) && File.ReadAllText(ran) == "yes", "the console run");
            }
        }

        [Fact]
        public void EscapeStopsTheProgram()
        {
            using (var window = new TestWindow("while True:\n    pass\n"))
            {
                window.Press(Keys.F5);
                // The endless loop keeps running until Escape.
                window.WaitFor(() => window.Said == "The program is running. Escape stops it.", "the start");
                window.Press(Keys.Escape);
                window.WaitFor(() => window.Said.StartsWith("The program was stopped."), "the stop");
                // A program that was stopped records no error.
                Assert.Empty(window.Field<System.Collections.Generic.List<CodeError>>("errors"));
            }
        }

        [Fact]
        public void CheckSyntaxShowsTheErrorAndColoursItsLine()
        {
            using (var window = new TestWindow("x = 1\nif x == 1\n    print(x)\n"))
            {
                window.Answer("Close");
                window.Press(Keys.F7);
                window.WaitFor(() => window.Dialogs.Count > 0, "the error window");
                // The check runs without running the code and reports the error it finds.
                Assert.StartsWith("Error on line 2: Syntax error (found by the check, before running)", window.Dialogs[0]);
                Assert.Contains("Message: SyntaxError: expected ':'", window.Dialogs[0]);
                Assert.Equal(2, window.Editor.GetLineFromCharIndex(window.Editor.SelectionStart) + 1);
                window.Editor.Select(8, 1);
                Assert.Equal(System.Drawing.Color.FromArgb(180, 0, 0).ToArgb(), window.Editor.SelectionColor.ToArgb());
            }
        }

        [Fact]
        public void NextPreviousAndAllErrors()
        {
            using (var window = new TestWindow("x = 1\nif x == 1\n    print(x)\n"))
            {
                // With no errors yet, F8 only says so.
                window.Press(Keys.F8);
                Assert.Equal("No errors.", window.Said);
                window.Answer("Close");
                window.Press(Keys.F7);
                window.WaitFor(() => window.Dialogs.Count == 1, "the check");
                window.MoveTo(1);
                window.Answer("Close");
                window.Press(Keys.F8);
                window.Answer("Close");
                window.Press(Keys.Shift | Keys.F8);
                window.Answer("Close");
                // Dialogs 1 to 3 come from F8, Shift+F8 and Ctrl+F8; the single error is found in
                // both directions and is the one listed.
                window.Press(Keys.Control | Keys.F8);
                Assert.Equal(4, window.Dialogs.Count);
                Assert.StartsWith("Error on line 2", window.Dialogs[2]);
                Assert.StartsWith("Error on line 2", window.Dialogs[3]);
                TestWindow.Pump(400);
                // if x == 1 is 9 characters, so position 10 is just after its end, where the
                // missing colon goes.
                Assert.Equal("Error, line 2, position 10: if x == 1", window.Said);
            }
        }

        [Fact]
        public void F6SwitchesBetweenCodeOutputAndInput()
        {
            using (var window = new TestWindow("x = 1\n"))
            {
                // F6 moves the focus from Editor to Output to Input and back.
                window.Press(Keys.F6);
                Assert.True(window.Output.Focused);
                window.Press(Keys.F6);
                Assert.True(window.Input.Focused);
                window.Press(Keys.F6);
                Assert.True(window.Editor.Focused);
            }
        }

        [Fact]
        public void EnterOnATracebackLineGoesToTheCode()
        {
            using (var window = new TestWindow("x = 1\n\nprint(y)\n"))
            {
                window.Press(Keys.F5);
                window.WaitFor(() => window.Said.StartsWith("The program ended"), "the end");
                // The first traceback frame line in the output; Enter on it goes to the line it
                // names.
                int at = window.Output.Text.IndexOf("  File ");
                window.Output.Select(at, 0);
                window.Key(window.Output, Keys.Enter);
                TestWindow.Pump(250);
                Assert.Equal("Line 3: print(y)", window.Said);
                Assert.True(window.Editor.Focused);
                // Offset 0 is on the output's first line, which names no code.
                window.Output.Select(0, 0);
                window.Key(window.Output, Keys.Enter);
                Assert.Equal("This line does not point to the code.", window.Said);
            }
        }
    }
}
