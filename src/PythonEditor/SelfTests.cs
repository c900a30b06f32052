/*
 * Runs a fixed series of named checks in order. Each check is a delegate passed to Test, which
 * turns any thrown exception into a FAIL line in a shared log and counts it as one failure.
 * Require throws when a condition is false, which ends only that check. The checks cover the
 * menus, Indenter's next-line indent and reindenting, finding Python, syntax checks, a script run
 * with input and a traceback, and stepping through PdbSession. Test scripts and self-test.txt are
 * written to the given folder, and the result is 0 only if no check failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace PythonEditor
{
    /// <summary>
    /// Automated checks: run with "--self-test c:\folder". Writes results to self-test.txt.
    /// </summary>
    internal static class SelfTests
    {
        /// <summary>
        /// Test and the check bodies both append to this log, and it is written to self-test.txt at
        /// the end of Run or on its early return.
        /// </summary>
        static readonly StringBuilder log = new StringBuilder();

        /// <summary>
        /// Returns 1 early, after writing the log, when no Python is found, because every later
        /// check needs its executable; the "python" check has already logged that case as a FAIL.
        /// </summary>
        internal static int Run(string folder)
        {
            Directory.CreateDirectory(folder);
            Settings.FolderOverride = folder;
            int failures = 0;

            failures += Test("menus: shortcuts and access keys", delegate()
            {
                // The using block disposes the form even when Require throws.
                using (MainForm form = new MainForm(new Settings(), null))
                {
                    List<string> problems = form.MenuProblems();
                    // Every menu name is logged even when the check passes; on failure the message
                    // joins all problems with "; ".
                    foreach (string menuItem in form.MenuNames()) log.AppendLine("  " + menuItem);
                    Require(problems.Count == 0, string.Join("; ", problems));
                }
            });

            failures += Test("indentation like the Python console", delegate()
            {
                // Each case is code with '|' marking the caret, paired with the expected indent
                // for the next line. "if x:|" expects four spaces because it opens a block, and
                // "def f():\n    return a|" expects none because return ends the body. "total =
                // sum(a,|" expects twelve spaces, the column just after "sum(", which starts at
                // column 0.
                string[][] cases = new string[][]
                {
                    new string[] { "x = 1|", "" },
                    new string[] { "if x:|", "    " },
                    new string[] { "def f():\n    a = 1|", "    " },
                    new string[] { "def f():\n    return a|", "" },
                    new string[] { "for i in range(3):\n    if i:\n        pass|", "    " },
                    new string[] { "def f():\n    x = 1\n    |", "" },
                    new string[] { "for i in x:\n    for j in y:\n        |", "    " },
                    new string[] { "total = sum(a,|", "            " },
                    new string[] { "items = [|", "    " },
                    new string[] { "    call(\n        1,\n        2)|", "    " },
                    new string[] { "if a and \\|", "    " },
                    new string[] { "s = \"\"\"text:\n  more|", "  " },
                    new string[] { "if x:  # comment|", "    " },
                    new string[] { "d = {'a': 1}|", "" },
                    new string[] { "while True:\n    break|", "" }
                };
                foreach (string[] c in cases)
                {
                    string text = c[0].Replace("|", "");
                    // The index is taken in the marked string, but it equals the caret offset in
                    // the stripped text because nothing before the marker changes.
                    int caret = c[0].IndexOf('|');
                    bool opened;
                    string indent = Indenter.NextIndent(text, caret, 4, out opened);
                    // The failure message compares lengths, and it shows newlines as \n so the
                    // message stays on one line.
                    Require(indent == c[1], "case '" + c[0].Replace("\n", "\\n")
                        + "': expected " + c[1].Length + " spaces, got " + indent.Length);
                }
            });

            // In the expected text each "# kraj" line closes one block and sits at the indent of
            // the body it closes: 12 after print(i, 'x'), then 8, then 4 before return n. An else
            // after the while body returns to the while's column without any marker. A one-line
            // "if d: print(d)" opens nothing, the bracket continuation "1}" gets four spaces, and
            // the docstring keeps its own two-space line.
            failures += Test("indenting code written without indentation (# kraj)", delegate()
            {
                // Code as a student writes it when they do not use the Tab key.
                string flat = "def f(n):\n"
                    + "\"\"\"Doc:\n  text stays\"\"\"\n"
                    + "for i in range(n):\n"
                    + "if i == 1:\n"
                    + "print('jedan')\n"
                    + "elif i == 2:\n"
                    + "pass\n"
                    + "else:\n"
                    + "print(i,\n"
                    + "'x')\n"
                    + "# kraj\n"
                    + "# kraj\n"
                    + "return n\n"
                    + "# kraj\n"
                    + "\n"
                    + "try:\n"
                    + "f(3)\n"
                    + "except ValueError:\n"
                    + "pass\n"
                    + "# kraj\n"
                    + "d = {'a':\n"
                    + "1}\n"
                    + "if d: print(d)\n"
                    + "while True:\n"
                    + "if d:\n"
                    + "break\n"
                    + "# kraj\n"
                    + "else:\n"
                    + "pass\n"
                    + "# kraj\n"
                    + "print('kraj')";
                string indented = "def f(n):\n"
                    + "    \"\"\"Doc:\n  text stays\"\"\"\n"
                    + "    for i in range(n):\n"
                    + "        if i == 1:\n"
                    + "            print('jedan')\n"
                    + "        elif i == 2:\n"
                    + "            pass\n"
                    + "        else:\n"
                    + "            print(i,\n"
                    + "                'x')\n"
                    + "            # kraj\n"
                    + "        # kraj\n"
                    + "    return n\n"
                    + "    # kraj\n"
                    + "\n"
                    + "try:\n"
                    + "    f(3)\n"
                    + "except ValueError:\n"
                    + "    pass\n"
                    + "    # kraj\n"
                    + "d = {'a':\n"
                    + "    1}\n"
                    + "if d: print(d)\n"
                    + "while True:\n"
                    + "    if d:\n"
                    + "        break\n"
                    + "        # kraj\n"
                    + "else:\n"
                    + "    pass\n"
                    + "    # kraj\n"
                    + "print('kraj')";
                // Besides the code, the result reports ExtraEnds, the "# kraj" lines that found no
                // block to close, and OpenBlocks, the number of blocks still open at the end.
                Indenter.Result first = Indenter.Reindent(flat, 4);
                Require(first.Code == indented, "reindent:\n" + first.Code);
                Require(first.ExtraEnds.Count == 0 && first.OpenBlocks == 0,
                    "extra " + first.ExtraEnds.Count + ", open " + first.OpenBlocks);
                // Code that is already indented must not change.
                Require(Indenter.Reindent(indented, 4).Code == indented, "reindenting indented code changed it");
                // Flatten, then indent again: same result.
                string flatAgain = Indenter.Flatten(indented, "# kraj");
                // Flattening with "# kraj" as the block-end marker and then reindenting must
                // rebuild the exact text, so on this code the two operations undo each other.
                Require(Indenter.Reindent(flatAgain, 4).Code == indented, "flatten and indent again:\n" + flatAgain);
                // A block that has no body is left for Python to report.
                Require(Indenter.Reindent("x = 1\n# kraj\n", 4).ExtraEnds.Count == 1, "extra # kraj not reported");
                // "if x:" followed by an unindented "y" and no marker leaves one block open.
                Require(Indenter.Reindent("if x:\ny\n", 4).OpenBlocks == 1, "open block not reported");
            });

            failures += Test("python", delegate()
            {
                PythonInstallation found = PythonLocator.Find(
                    Environment.GetEnvironmentVariable("PYTHONEDITOR_PYTHON"));
                Require(found != null, "Python not found");
                // The version and path are logged, so the log shows which interpreter the later
                // checks used.
                log.AppendLine("  " + found.Version + " " + found.Executable);
            });
            // The installation is looked up a second time because the check above only logs it,
            // and the remaining checks need the executable.
            PythonInstallation python = PythonLocator.Find(
                Environment.GetEnvironmentVariable("PYTHONEDITOR_PYTHON"));
            if (python == null)
            {
                File.WriteAllText(Path.Combine(folder, "self-test.txt"), log.ToString());
                return 1;
            }

            failures += Test("syntax error", delegate()
            {
                string file = Write(folder, "bad.py", "x = 1\nif x == 1\n    print('č')\n");
                CodeError error = PythonTools.CheckSyntax(python.Executable, file);
                Require(error != null && error.Line == 2, "expected line 2, got "
                    + (error == null ? "none" : error.Line + " " + error.Message));
                // This line runs only with a non-null error, because Require has already thrown
                // otherwise.
                log.AppendLine("  " + error.Message);
            });

            failures += Test("syntax ok", delegate()
            {
                // The file holds a non-ASCII character and is written as UTF-8 without a BOM; the
                // check still must report no error.
                string file = Write(folder, "good.py", "print('š')\n");
                Require(PythonTools.CheckSyntax(python.Executable, file) == null, "good file reported");
            });

            failures += Test("indentation error", delegate()
            {
                string file = Write(folder, "indent.py", "def f():\nreturn 1\n");
                CodeError error = PythonTools.CheckSyntax(python.Executable, file);
                Require(error != null && error.Line == 2, "expected line 2");
                log.AppendLine("  " + error.Message);
            });

            failures += Test("run, input, traceback", delegate()
            {
                string file = Write(folder, "run.py", "name = input('Ime: ')\nprint('Bok', name)\nprint(undefined_name)\n");
                StringBuilder outText = new StringBuilder();
                StringBuilder errText = new StringBuilder();
                ManualResetEvent prompt = new ManualResetEvent(false);
                ManualResetEvent done = new ManualResetEvent(false);
                // The Exited handler writes this value, and it is read only after done is set.
                int exit = 0;
                PythonProcess run = new PythonProcess();
                run.Output += delegate(string text, bool err)
                {
                    lock (outText)
                    {
                        (err ? errText : outText).Append(text);
                        // The whole accumulated output is searched, so a prompt that arrives split
                        // across several Output calls is still found. The lock also guards
                        // errText.
                        if (outText.ToString().Contains("Ime: ")) prompt.Set();
                    }
                };
                run.Exited += delegate(int code) { exit = code; done.Set(); };
                // -u makes Python unbuffered, so the prompt, which ends without a newline, reaches
                // the pipe while input() is waiting.
                run.Start(python.Executable, "-u " + PythonTools.Quote(file), folder);
                // A failed check throws, so the child that may still wait for input is killed
                // in finally.
                try
                {
                    Require(prompt.WaitOne(10000), "no input prompt");
                    // The answer is sent only after the prompt has been seen.
                    run.WriteLine("Ana");
                    Require(done.WaitOne(10000), "did not finish");
                    Require(outText.ToString().Contains("Bok Ana"), "input not received: " + outText);
                    CodeError error = PythonTools.ParseTraceback(errText.ToString(), file);
                    Require(exit != 0 && error != null && error.Line == 3 && error.Message.StartsWith("NameError"),
                        "traceback: " + errText);
                    log.AppendLine("  " + error.Message);
                }
                finally { run.Kill(); }
            });

            failures += Test("debugger", delegate()
            {
                string file = Write(folder, "debug.py",
                    "def square(n):\n"
                    + "    r = n * n\n"
                    + "    return r\n"
                    + "\n"
                    + "total = 0\n"
                    + "for i in range(3):\n"
                    + "    total += square(i)\n"
                    + "print('total', total)\n");
                // Disposing stops the debugger, also when a failed check ends the test early.
                using PdbSession session = new PdbSession(file);
                List<DebugStop> stops = new List<DebugStop>();
                StringBuilder printed = new StringBuilder();
                // Each next() consumes one signal of this AutoResetEvent, so it waits for a fresh
                // stop instead of reusing an old signal.
                AutoResetEvent stopped = new AutoResetEvent(false);
                ManualResetEvent ended = new ManualResetEvent(false);
                session.Stopped += delegate(DebugStop stop)
                {
                    lock (stops) stops.Add(stop);
                    stopped.Set();
                };
                session.ProgramOutput += delegate(string text) { lock (printed) printed.Append(text); };
                session.Ended += delegate(int code) { ended.Set(); };
                // The int array { 2 } is the list of breakpoint lines, so the only breakpoint is
                // on "r = n * n".
                session.Start(python.Executable, new int[] { 2 }, false);
                // Waits up to 15 seconds and returns the newest stop in the list; if two stops
                // arrive before a wait, the older one is skipped.
                Func<DebugStop> next = delegate()
                {
                    Require(stopped.WaitOne(15000), "no stop");
                    lock (stops) return stops[stops.Count - 1];
                };
                DebugStop first = next();
                log.AppendLine("  first: " + first.File + " " + first.Line + " " + first.Code);
                Require(PythonTools.SamePath(first.File, file) && first.Line == 1,
                    "first stop " + first.Line);
                Require(session.Move("next"), "next refused");
                DebugStop second = next();
                Require(second.Line == 5, "after next expected 5, got " + second.Line);
                Require(session.Move("continue"), "continue refused");
                DebugStop inBreakpoint = next();
                Require(inBreakpoint.Line == 2 && inBreakpoint.Function == "square",
                    "breakpoint stop " + inBreakpoint.Line + " " + inBreakpoint.Function);
                string locals = null;
                ManualResetEvent answered = new ManualResetEvent(false);
                Require(session.Query(PdbSession.LocalsCommand,
                    delegate(string answer) { locals = answer; answered.Set(); }), "query refused");
                // Because of the && order, the answer is read only after the wait succeeds; in the
                // first call n is 0.
                Require(answered.WaitOne(10000) && locals.Contains("n = 0"), "locals: " + locals);
                log.AppendLine("  locals: " + locals.Replace("\n", " | "));
                string where = null;
                // answered is manual-reset, so without this reset the earlier signal would satisfy
                // the next wait at once.
                answered.Reset();
                Require(session.Query("where", delegate(string answer) { where = answer; answered.Set(); }), "where refused");
                Require(answered.WaitOne(10000), "no where");
                List<StackFrame> frames = PdbSession.ParseStack(where);
                // The stack must hold exactly two frames, the module and then square, with square
                // marked as current.
                Require(frames.Count == 2 && frames[1].Current && frames[1].Function == "square", "stack: " + where);
                Require(session.Move("return"), "return refused");
                DebugStop returning = next();
                // 'return' runs to the end of square(0), whose result is 0 * 0 = 0.
                Require(returning.Returning && returning.ReturnValue == "0", "return stop " + returning.ReturnValue);
                session.Silent("clear " + file + ":2");
                Thread.Sleep(300);
                Require(session.Move("continue"), "final continue refused");
                // With no breakpoint left, continue runs the program to its end.
                DebugStop final = next();
                Require(final.Finished, "not finished");
                lock (printed) Require(printed.ToString().Contains("total 5"), "program output: " + printed);
                // Ended must still fire after an explicit Stop that follows the finished stop.
                session.Stop();
                Require(ended.WaitOne(10000), "not ended");
            });

            failures += Test("debugger exception", delegate()
            {
                string file = Write(folder, "crash.py", "a = 1\nb = 0\nprint(a / b)\n");
                using PdbSession session = new PdbSession(file);
                AutoResetEvent stopped = new AutoResetEvent(false);
                DebugStop last = null;
                // The debugger side writes last, and it is read only after the event is signaled.
                session.Stopped += delegate(DebugStop stop) { last = stop; stopped.Set(); };
                // Started with no breakpoints; the stop must come from the exception alone.
                session.Start(python.Executable, new int[0], true);
                Require(stopped.WaitOne(15000), "no stop");
                Require(last.Exception && last.Line == 3 && (last.ExceptionText ?? "").StartsWith("ZeroDivisionError"),
                    "exception stop: " + last.Line + " " + last.ExceptionText);
                log.AppendLine("  " + last.ExceptionText);
                session.Stop();
            });

            log.AppendLine(failures == 0 ? "ALL PASSED" : failures + " FAILED");
            // The log is written as UTF-8 without a BOM, like the test scripts.
            File.WriteAllText(Path.Combine(folder, "self-test.txt"), log.ToString(), new UTF8Encoding(false));
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Turns any exception, whether from Require or from the code under test, into a FAIL line
        /// with its message and returns 1; a normal return logs PASS and returns 0.
        /// </summary>
        static int Test(string name, Action body)
        {
            try
            {
                body();
                log.AppendLine("PASS " + name);
                return 0;
            }
            catch (Exception error)
            {
                log.AppendLine("FAIL " + name + ": " + error.Message);
                return 1;
            }
        }

        static void Require(bool condition, string message)
        {
            // The message becomes the reason shown on the FAIL line.
            if (!condition) throw new Exception(message);
        }

        /// <summary>
        /// Overwrites any earlier file of the same name in the folder, writes UTF-8 without a BOM,
        /// and returns the full path.
        /// </summary>
        static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }
    }
}
