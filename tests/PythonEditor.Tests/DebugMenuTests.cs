using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace PythonEditor.Tests
{
    public class DebugMenuTests
    {
        private const string Square = "def square(n):\n    r = n * n\n    return r\n\ntotal = square(3)\nprint(total)\n";

        // Stops at the breakpoint in square, as F9 and Ctrl+D get there.
        private static TestWindow PausedInSquare()
        {
            var window = new TestWindow(Square);
            window.MoveTo(2);
            window.Press(Keys.F9);
            window.Press(Keys.Control | Keys.D);
            Stopped(window, "Line 2, function square: r = n * n");
            return window;
        }

        private static void Stopped(TestWindow window, string message)
        {
            // WaitFor keeps the window working until the spoken text equals the message; the
            // message also serves as WaitFor's label.
            window.WaitFor(() => window.Said == message, message);
        }

        [Fact]
        public void StepThroughAProgram()
        {
            using (var window = new TestWindow(Square))
            {
                window.Press(Keys.F10);
                Stopped(window, "Line 1: def square(n):");
                window.Press(Keys.F10);
                Stopped(window, "Line 5: total = square(3)");
                // F11 steps into square, whose first stop is its def line.
                window.Press(Keys.F11);
                Stopped(window, "Line 1, function square: def square(n):");
                window.Press(Keys.F10);
                Stopped(window, "Line 2, function square: r = n * n");
                Assert.Equal(1, window.Field<int>("debugLine"));
                // Shift+F11 runs to the return and reports the value, 3 * 3 = 9.
                window.Press(Keys.Shift | Keys.F11);
                Stopped(window, "Returning from square, value 9. Line 3");
                window.Press(Keys.Control | Keys.D);
                Stopped(window, "The program finished. Output: 9.");
                // When the program finishes, the debug session is dropped and the field is null.
                Assert.Null(window.Field<PdbSession>("debug"));
            }
        }

        [Fact]
        public void AnExceptionStopsTheProgramAsAnError()
        {
            using (var window = new TestWindow("a = 1\nb = 0\nprint(a / b)\n"))
            {
                window.Press(Keys.Control | Keys.D);
                // An exception pauses the session instead of ending it, and records an error of
                // kind debug on the failing line.
                Stopped(window, "Exception: ZeroDivisionError: division by zero. Line 3. F8 shows the error, Ctrl+Shift+V variables, Shift+F5 stops.");
                var error = window.Field<List<CodeError>>("errors")[0];
                Assert.Equal(3, error.Line);
                Assert.Equal("debug", error.Kind);
                window.Press(Keys.F10);
                // Stepping after the exception does not run on; the session only reports that it
                // stopped.
                Assert.StartsWith("The program stopped on an exception.", window.Said);
                window.Press(Keys.Shift | Keys.F5);
                Assert.Equal("Debugging stopped.", window.Said);
            }
        }

        [Fact]
        public void BreakpointsFollowTheLines()
        {
            using (var window = new TestWindow(Square))
            {
                window.MoveTo(3);
                window.Press(Keys.F9);
                Assert.Equal("Breakpoint set, line 3", window.Said);
                window.MoveTo(1);
                window.Type("import math\n");
                window.MoveTo(1);
                // Queues choice 0 for the list that Ctrl+Shift+B opens; choosing that entry moves
                // the caret to its line, index 3 in 0-based terms.
                window.Answer("OK", choice: 0);
                window.Press(Keys.Control | Keys.Shift | Keys.B);
                Assert.Equal("Breakpoints: Line 4: return r", window.Dialogs[0]);
                Assert.Equal(3, window.Editor.GetLineFromCharIndex(window.Editor.SelectionStart));
                // Ctrl+Shift+F9 clears every breakpoint and says how many there were.
                window.Press(Keys.Control | Keys.Shift | Keys.F9);
                Assert.Equal("Breakpoints removed: 1", window.Said);
                window.Press(Keys.Control | Keys.Shift | Keys.B);
                Assert.Equal("No breakpoints.", window.Said);
            }
        }

        [Fact]
        public void VariablesAreListed()
        {
            using (var window = PausedInSquare())
            {
                // Answered before the key press, because the dialog is modal.
                window.Answer("Close");
                window.Press(Keys.Control | Keys.Shift | Keys.V);
                window.WaitFor(() => window.Dialogs.Count > 0, "the variables");
                Assert.Equal("Variables: n = 3", window.Dialogs[0]);
            }
        }

        [Fact]
        public void AnExpressionIsEvaluatedIntoTheOutput()
        {
            using (var window = PausedInSquare())
            {
                // The queued text is the expression typed into the prompt. With n = 3 it gives 6,
                // which is both spoken and written to the output with a CRLF line end.
                window.Answer("OK", "n * 2");
                window.Press(Keys.Control | Keys.E);
                window.WaitFor(() => window.Said == "n * 2 = 6", "the value");
                Assert.Contains("n * 2 = 6\r\n", window.Output.Text);
            }
        }

        [Fact]
        public void TheCallStackIsShown()
        {
            using (var window = PausedInSquare())
            {
                window.Answer("Close");
                window.Press(Keys.Control | Keys.L);
                window.WaitFor(() => window.Dialogs.Count > 0, "the stack");
                // The outermost frame comes first; the paused frame is marked with here.
                Assert.Equal("Call stack: main program, line 5\nfunction square, line 2 – here", window.Dialogs[0]);
            }
        }
    }
}
