/*
 * Checks the rules directly instead of through keys: how Indenter measures indentation, finds end
 * markers and looks past strings, and how PdbSession reads pdb's stack and stop output. It also
 * covers how PythonTools reads tracebacks and syntax errors, how error and breakpoint marks move
 * with edited lines, and how Settings loads a damaged file. Where a rule lives in a private
 * member, as with ReportStop, it is reached through reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PythonEditor.Tests
{
    // The rules the jobs rest on, beyond what SelfTests already checks.
    public class RulesTests
    {
        [Fact]
        public void IndenterMeasuresTabsAndIgnoresCodeInStrings()
        {
            // A tab advances to the next multiple of 8: two spaces then a tab reach 8, and space,
            // tab, space reaches 9.
            Assert.Equal(8, Indenter.Columns("  \t"));
            Assert.Equal(9, Indenter.Columns(" \t "));
            Assert.True(Indenter.IsEndMarker("# kraj funkcije"));
            Assert.True(Indenter.IsEndMarker("#END"));
            // The marker must be a whole word, so # ending is not one.
            Assert.False(Indenter.IsEndMarker("# ending"));
            // A hash inside a quoted string is kept; only the comment after it is removed, which
            // leaves the trailing space.
            Assert.Equal("s = '#' ", Indenter.StripComment("s = '#' # note"));
            bool ends;
            // A bracket or colon inside a string opens no block, so no indent follows; the second
            // argument is the text's full length in each call.
            Assert.Equal("", Indenter.NextIndent("print(\")\")", 10, 4, out ends));
            Assert.Equal("", Indenter.NextIndent("s = 'if x:'", 11, 4, out ends));
            // For a line that holds only indentation after a block header, no indent is returned
            // and ends is set.
            Assert.Equal("", Indenter.NextIndent("if x:\n    ", 10, 4, out ends));
            Assert.True(ends);
        }

        [Fact]
        public void StackLeavesOutTheDebuggersOwnFrames()
        {
            // The bdb.py frame and the <string> frame belong to the debugger and are left out; the
            // line starting with > is the current frame.
            var frames = PdbSession.ParseStack(
                "  /usr/lib/python3.11/bdb.py(597)run()\n-> exec(cmd, globals, locals)\n" +
                "  <string>(1)<module>()\n" +
                "  /tmp/x.py(5)<module>()\n-> total = square(3)\n" +
                "> /tmp/x.py(2)square()\n-> r = n * n\n");
            Assert.Equal(2, frames.Count);
            Assert.Equal("/tmp/x.py 5 <module> False", frames[0].File + " " + frames[0].Line + " " + frames[0].Function + " " + frames[0].Current);
            Assert.Equal("/tmp/x.py 2 square True", frames[1].File + " " + frames[1].Line + " " + frames[1].Function + " " + frames[1].Current);
        }

        // What pdb printed up to its prompt, as the session reports it.
        private static DebugStop Report(string chunk, out string printed)
        {
            // The script path matches the frames in the chunks, so their stops are reported for
            // this script.
            var session = new PdbSession("/tmp/x.py");
            DebugStop stop = null;
            string text = "";
            session.Stopped += s => stop = s;
            session.ProgramOutput += t => text += t;
            // ReportStop is private and is given a chunk as pdb printed it; the out value assumes
            // both events have fired by the time the call returns.
            typeof(PdbSession).GetMethod("ReportStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(session, new object[] { chunk });
            printed = text;
            return stop;
        }

        [Fact]
        public void StopsAreReadFromWhatPdbPrints()
        {
            string printed;
            // The 9 before --Return-- is the program's own output; the ->9 after the frame is the
            // return value.
            var returning = Report("9\n--Return--\n> /tmp/x.py(3)square()->9\n-> return r\n", out printed);
            Assert.True(returning.Returning);
            Assert.Equal("9", returning.ReturnValue);
            Assert.Equal("square", returning.Function);
            Assert.Equal("return r", returning.Code);
            Assert.Equal("9\n", printed);

            // Exit status 3 is read from the sys.exit message.
            var exited = Report("The program exited via sys.exit(). Exit status: 3\n", out printed);
            Assert.True(exited.Finished);
            Assert.Equal(3, exited.ExitStatus);
            // A restart notice also counts as finished, and nothing is passed on as output.
            Assert.True(Report("The program finished and will be restarted\n> /tmp/x.py(1)<module>()\n", out printed).Finished);
            Assert.Equal("", printed);
        }

        [Fact]
        public void TracebacksPointAtTheScript()
        {
            // An absolute path, the form in which the traceback frames name the script.
            string script = Path.GetFullPath("program.py");
            string traceback = "Traceback (most recent call last):\n" +
                "  File \"" + script + "\", line 4, in <module>\n    f()\n" +
                "  File \"" + script + "\", line 2, in f\n    json.loads('x')\n" +
                "  File \"/usr/lib/python3.11/json/__init__.py\", line 346, in loads\n" +
                "json.decoder.JSONDecodeError: Expecting value: line 1 column 1 (char 0)\n";
            var error = PythonTools.ParseTraceback("note\n" + traceback, script);
            Assert.Equal(2, error.Line);
            Assert.Equal("json.decoder.JSONDecodeError: Expecting value: line 1 column 1 (char 0)", error.Message);
            Assert.Equal(traceback.TrimEnd('\n'), error.Details);
            // Without a frame in the script, the innermost frame.
            Assert.Equal(346, PythonTools.ParseTraceback(traceback, "/tmp/other.py").Line);
            // Text with no traceback gives null.
            Assert.Null(PythonTools.ParseTraceback("just a warning\n", script));
        }

        [Fact]
        public void SyntaxCheckGivesTheColumnAndWritesNothing()
        {
            // The space in the folder name makes the script path contain a space.
            string folder = Path.Combine(TestWindow.NewFolder(), "with space");
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, "bad.py");
            File.WriteAllText(script, "x = (1,\n     2]\n");
            var python = PythonLocator.Find(TestWindow.Python).Executable;
            var error = PythonTools.CheckSyntax(python, script);
            Assert.Equal("2 7 syntax", error.Line + " " + error.Column + " " + error.Kind);
            Assert.StartsWith("SyntaxError: closing parenthesis ']' does not match opening parenthesis '('", error.Message);
            Assert.Contains("bad.py\", line 2", error.Details);
            // Only the script is left afterwards, so the check writes nothing into the folder.
            Assert.Equal(new[] { script }, Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void MarksFollowInsertedAndDeletedLines()
        {
            using (var window = new TestWindow("a = 1\nb = 2\nc = 3\nif c\n"))
            {
                window.Answer("Close");
                window.Press(Keys.F7);
                window.WaitFor(() => window.Dialogs.Count == 1, "the check");
                var errors = window.Field<List<CodeError>>("errors");
                var breakpoints = window.Field<SortedSet<int>>("breakpoints");
                window.MoveTo(2);
                window.Press(Keys.F9);
                window.MoveTo(3);
                window.Press(Keys.F9);
                window.MoveTo(1, 6);
                window.Type("\nx = 0");
                Assert.Equal(new[] { 3, 4 }, breakpoints);
                Assert.Equal(5, errors[0].Line);
                // Joining "b = 2" onto the line above removes its line and its breakpoint.
                window.Editor.Select(11, 6);
                // The six characters from offset 11 are the line break after x = 0 plus b = 2. The
                // breakpoint on c = 3 moves from 4 to 3, and the error from 5 to 4.
                window.Type("");
                Assert.Equal(new[] { 3 }, breakpoints);
                Assert.Equal(4, errors[0].Line);
            }
        }

        [Fact]
        public void DamagedSettingsKeepTheirDefaults()
        {
            Settings.FolderOverride = TestWindow.NewFolder();
            File.WriteAllText(Path.Combine(Settings.FolderOverride, "settings.txt"),
                "FontSize=big\nDarkMode=True\nnonsense\nIndent=Loud\nIndentSize=2\n=x\nPythonPath=/opt/my python/python3\n");
            var settings = Settings.Load();
            // FontSize=big is not a number, so 12 stays; Indent=Loud is no known value, so Speech
            // stays.
            Assert.Equal(12, settings.FontSize);
            Assert.True(settings.DarkMode);
            Assert.Equal(IndentReport.Speech, settings.Indent);
            Assert.Equal(2, settings.IndentSize);
            // Spaces inside a value are kept; the line without = and the line with an empty key
            // are skipped.
            Assert.Equal("/opt/my python/python3", settings.PythonPath);
            // Language is not in the file, so it stays null.
            Assert.Null(settings.Language);
            Settings.FolderOverride = null;
        }
    }
}
