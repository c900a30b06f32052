using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PythonEditor
{
    // A programmatic Python debugging session built on pdb's plain text interface.
    // pdb already knows how to line-trace compiled code reliably (including inside
    // loops), so rather than reimplementing that, the
    // session drives pdb as a child process: every command line sent to the child
    // is tracked and its "(Pdb) " prompt read back, which gives a complete request/
    // response stream. Commands are strictly serialized, so an answer can always
    // be matched to the command that produced it.
    //
    // What stops the program - and is therefore reported as a DebugStop - is either
    // a breakpoint hit by a "movement" command (break, step, next, return,
    // continue) or pdb announcing an unhandled exception. Silent commands and
    // queries are never reported as stops.
    internal sealed class PdbSession : IDisposable
    {
        /// <summary>
        /// Every pdb response ends with this exact text, trailing space included. Buffered stdout
        /// is cut into responses only where it ends with it.
        /// </summary>
        private const string Prompt = "(Pdb) ";

        // A pdb command that prints the current frame's locals, one
        // "name = repr" line each (or "-" when there are none).
        internal const string LocalsCommand =
            "!print('\\n'.join('%s = %s' % (k, repr(v)[:300]) for k, v in sorted(locals().items()) " +
            "if not k.startswith('__')) or '-')";

        private sealed class Command
        {
            public string Text; public Kind Kind; public Action<string> Handler;
        }

        /// <summary>
        /// The response to a Silent command is dropped, a Query response goes to its Handler, and a
        /// Move response becomes the pending stop.
        /// </summary>
        private enum Kind { Silent, Query, Move }

        public readonly string Script;      // full path, as pdb reports it

        public event Action<DebugStop> Stopped;

        public event Action<string> ProgramOutput;
        public event Action<int> Ended;

        /// <summary>
        /// Guards all mutable state below. Handlers and events are always invoked after the lock is
        /// released.
        /// </summary>
        private readonly object gate = new object();
        private readonly PythonProcess process = new PythonProcess();
        private readonly Queue<Command> queue = new Queue<Command>();
        private readonly StringBuilder pending = new StringBuilder();
        private readonly StringBuilder recentErrors = new StringBuilder();
        private Command inFlight;
        /// <summary>
        /// The output of the latest movement, held back until the queue has drained, so a stop is
        /// reported only after every queued command has been answered.
        /// </summary>
        private string stopChunk;
        private bool started;            // the first prompt has been seen
        private bool ended;
        /// <summary>
        /// Read by FlushIdle to decide whether stdout has gone quiet.
        /// </summary>
        private DateTime lastOutput = DateTime.UtcNow;

        public PdbSession(string script) { Script = script; }

        // True when the child is at a pdb prompt and no command is outstanding.
        public bool AtPrompt
        {
            // An empty queue is required too, because queued commands go out as soon as the
            // current prompt arrives.
            get { lock (gate) return started && !ended && inFlight == null && queue.Count == 0; }
        }

        public bool HasEnded { get { lock (gate) return ended; } }

        public void Start(string python, IEnumerable<int> breakpoints, bool runToBreakpoint)
        {
            lock (gate)
            {
                // Queued before the child starts, so these go out one by one after pdb's first
                // prompt. Being Silent, pdb's "Breakpoint N at" answers are dropped.
                foreach (int line in breakpoints)
                    queue.Enqueue(new Command { Text = "break " + Script + ":" + line, Kind = Kind.Silent });
                // Its response replaces the first-line stop in stopChunk, so only the breakpoint
                // stop is reported.
                if (runToBreakpoint) queue.Enqueue(new Command { Text = "continue", Kind = Kind.Move });
            }
            // Attached before the process starts, so no early output is missed.
            process.Output += OnOutput;
            // ended is set first so Move and Query refuse from here on. FlushIdle(Zero) hands out
            // any unprompted tail before Ended fires.
            process.Exited += code => { lock (gate) ended = true; FlushIdle(TimeSpan.Zero); Action<int> e = Ended; if (e != null) e(code); };
            // -u: unbuffered stdout/stderr, so pdb's output and program output
            // arrive live rather than whenever a block buffer happens to fill up.
            process.Start(python, "-u -m pdb " + PythonTools.Quote(Script), Path.GetDirectoryName(Script));
        }

        // Send a movement command (step/next/return/continue). Returns false when
        // the child is not at a prompt - the caller should ignore overlapping
        // requests rather than queueing them behind a stop.
        public bool Move(string command)
        {
            lock (gate)
            {
                if (!started || ended || inFlight != null || queue.Count > 0) return false;
                Send(new Command { Text = command, Kind = Kind.Move });
                return true;
            }
        }

        // Send a query (run a snippet); the handler receives its output. Returns
        // false when busy.
        public bool Query(string command, Action<string> handler)
        {
            lock (gate)
            {
                if (!started || ended || inFlight != null || queue.Count > 0) return false;
                Send(new Command { Text = command, Kind = Kind.Query, Handler = handler });
                return true;
            }
        }

        // Send a command whose output is secondary bookkeeping (moving up/down the
        // stack): the response is never shown.
        public void Silent(string command)
        {
            lock (gate)
            {
                if (ended) return;
                Command c = new Command { Text = command, Kind = Kind.Silent };
                // Silent commands wait in the queue rather than being refused, including before
                // the first prompt.
                if (started && inFlight == null && queue.Count == 0) Send(c); else queue.Enqueue(c);
            }
        }

        // Forward a line of the user's own input (for input()).
        public void SendInput(string line)
        {
            // Bypasses the queue and inFlight: the line goes to the program's input(), so no pdb
            // prompt is expected for it.
            process.WriteLine(line);
        }

        private void Send(Command command)
        {
            // Callers hold gate.
            inFlight = command;
            process.WriteLine(command.Text);
        }

        private void OnOutput(string text, bool error)
        {
            // Dropping CR keeps prompt matching and '\n' splitting valid for Windows line ends.
            text = text.Replace("\r", "");
            // stderr never carries a prompt. It is passed on at once and its tail kept for
            // exception reports.
            if (error)
            {
                lock (gate)
                {
                    recentErrors.Append(text);
                    // Keeps only the last 20000 characters.
                    if (recentErrors.Length > 20000) recentErrors.Remove(0, recentErrors.Length - 20000);
                }
                EmitOutput(text);
                return;
            }

            string completed = null;
            lock (gate)
            {
                pending.Append(text);
                lastOutput = DateTime.UtcNow;
                // The prompt counts only as the very last thing buffered; everything before it is
                // the response.
                if (pending.Length >= Prompt.Length &&
                    pending.ToString(pending.Length - Prompt.Length, Prompt.Length) == Prompt)
                {
                    completed = pending.ToString(0, pending.Length - Prompt.Length);
                    pending.Clear();
                }
            }
            if (completed != null) OnPrompt(completed);
        }

        private void OnPrompt(string chunk)
        {
            Command finished;
            string report = null;
            Action<string> handler = null;
            lock (gate)
            {
                started = true;
                finished = inFlight;
                inFlight = null;
                // A null inFlight means the first prompt, pdb's stop at the script's first line,
                // and it is treated like a move. A later move overwrites an unreported stopChunk.
                if (finished == null || finished.Kind == Kind.Move) stopChunk = chunk;
                else if (finished.Kind == Kind.Query) handler = finished.Handler;

                if (queue.Count > 0) Send(queue.Dequeue());
                else if (stopChunk != null) { report = stopChunk; stopChunk = null; }
            }
            if (handler != null) handler(chunk.TrimEnd('\n', ' '));
            if (report != null) ReportStop(report);
        }

        /// <summary>
        /// Lines pdb is not recognized as writing are taken as program output printed during the
        /// move.
        /// </summary>
        private void ReportStop(string chunk)
        {
            DebugStop stop = new DebugStop();
            StringBuilder programText = new StringBuilder();

            foreach (string raw in chunk.Split('\n'))
            {
                Match m;
                if ((m = Location.Match(raw)).Success)
                {
                    stop.File = m.Groups["file"].Value;
                    stop.Line = int.Parse(m.Groups["line"].Value);
                    stop.Function = m.Groups["func"].Value;
                    stop.ReturnValue = m.Groups["ret"].Success ? m.Groups["ret"].Value : null;
                }
                else if (raw.StartsWith("-> ")) stop.Code = raw.Substring(3);
                else if (raw == "--Return--") stop.Returning = true;
                else if (raw == "--Call--") continue;
                else if (raw.StartsWith("The program finished and will be restarted") ||
                         raw.StartsWith("Post mortem debugger finished")) stop.Finished = true;
                else if (raw.StartsWith("The program exited via sys.exit()"))
                {
                    stop.Finished = true;
                    Match code = Regex.Match(raw, @"Exit status: (-?\d+)");
                    if (code.Success) int.TryParse(code.Groups[1].Value, out stop.ExitStatus);
                }
                else if (raw.StartsWith("Uncaught exception. Entering post mortem debugging")) stop.Exception = true;
                else if (raw.StartsWith("Running 'cont' or 'step' will restart the program")) continue;
                else if (Regex.IsMatch(raw, @"^Breakpoint \d+ at ")) continue;   // pdb echoing break()
                else if (raw.StartsWith("Restarting ")) continue;
                else programText.Append(raw).Append('\n');
            }

            string text = programText.ToString().TrimEnd('\n');
            // Emitted before Stopped, so the host has the output before it handles the stop.
            if (text.Length > 0) EmitOutput(text + "\n");

            if (stop.Exception)
            {
                // pdb writes the traceback to stderr before emitting this chunk,
                // but the reader thread may run slightly behind; give it a beat.
                Thread.Sleep(200);
                string err;
                lock (gate) { err = recentErrors.ToString(); recentErrors.Clear(); }
                // Falls back to stdout when stderr holds no exception line.
                stop.ExceptionText = LastExceptionLine(err) ?? LastExceptionLine(text);
            }

            Action<DebugStop> handler = Stopped;
            if (handler != null) handler(stop);
        }

        private static readonly Regex Location = new Regex(
            @"^> (?<file>.+?)\((?<line>\d+)\)(?<func>[^\r\n]*?)\(\)(?:->(?<ret>.*))?$", RegexOptions.Compiled);

        /// <summary>
        /// The last matching line wins, since a traceback ends with the exception itself. Returns
        /// null on empty input or when nothing matches.
        /// </summary>
        private static string LastExceptionLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string last = null;
            foreach (string line in text.Replace("\r", "").Split('\n'))
                if (ExceptionLine.IsMatch(line)) last = line.Trim();
            return last;
        }

        /// <summary>
        /// Matches names such as "ValueError", "SystemExit", "KeyboardInterrupt", "StopIteration"
        /// or "mod.CustomError", optionally with a dotted prefix.
        /// </summary>
        private static readonly Regex ExceptionLine = new Regex(
            @"^[A-Za-z_][\w.]*(Error|Exception|Exit|Interrupt|Warning|Iteration)\b", RegexOptions.Compiled);

        // After a quiet period, hand text that is still pending without a pdb
        // prompt behind it (such as an input() prompt) to the program output.
        // The host decides whether to treat the flushed text as a prompt.
        public string FlushIdle(TimeSpan quiet)
        {
            string flushed = null;
            lock (gate)
            {
                // Nothing is flushed while output arrived less than `quiet` ago. TimeSpan.Zero
                // flushes whatever is pending.
                if (pending.Length == 0 || DateTime.UtcNow - lastOutput < quiet) return null;
                flushed = pending.ToString();
                pending.Clear();
            }
            EmitOutput(flushed);
            return flushed;
        }

        private void EmitOutput(string text)
        {
            Action<string> h = ProgramOutput;
            if (h != null && text.Length > 0) h(text);
        }

        public void Stop()
        {
            process.Kill();
        }

        public void Dispose()
        {
            Stop();
        }

        // pdb's "where" output, reduced to real (file, line, function) frames -
        // pdb's own machinery is filtered out so the stack only shows user code.
        internal static List<StackFrame> ParseStack(string where)
        {
            List<StackFrame> frames = new List<StackFrame>();
            foreach (string raw in where.Replace("\r", "").Split('\n'))
            {
                // The "-> code" lines of where output fail here, because the first character must
                // be '>' or a space.
                Match m = StackLine.Match(raw);
                if (!m.Success) continue;
                string file = m.Groups["file"].Value.Trim();
                // Pseudo-files such as "<string>" are skipped. The invalid-character check keeps
                // Path.GetFileName from throwing.
                if (file.StartsWith("<") || file.IndexOfAny(Path.GetInvalidPathChars()) >= 0) continue;
                string name = Path.GetFileName(file).ToLowerInvariant();
                if (name == "bdb.py" || name == "pdb.py" || name == "runpy.py") continue;
                frames.Add(new StackFrame
                {
                    File = file,
                    Line = int.Parse(m.Groups["line"].Value),
                    Function = m.Groups["func"].Value,
                    Current = m.Groups["cur"].Value == ">"
                });
            }
            return frames;
        }

        private static readonly Regex StackLine = new Regex(
            @"^(?<cur>[> ]) ?(?<file>.+?)\((?<line>\d+)\)(?<func>[^\r\n]*?)\(\)", RegexOptions.Compiled);
    }
}
