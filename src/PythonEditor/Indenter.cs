using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PythonEditor
{
    // Pieces of the editor that are worth being able to test without a Windows
    // message loop - pure logic, no UI state.

    // Pure text logic behind Enter auto-indenting, re-indenting and the
    // end-of-construct markers. Working on plain strings (not RichTextBox) keeps it testable.
    internal static class Indenter
    {
        /// <summary>
        /// Tested against the first word of the current statement.
        /// </summary>
        private static readonly Regex Dedenting = new Regex(@"^(return|pass|break|continue|raise)\b", RegexOptions.Compiled);
        /// <summary>
        /// The \b keeps "# ending" from counting as a marker.
        /// </summary>
        private static readonly Regex EndMarker = new Regex(@"^#\s*(kraj|end)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// These keywords rejoin the level of the header they follow.
        /// </summary>
        private static readonly Regex Continuing = new Regex(@"^(elif|else|except|finally)\b", RegexOptions.Compiled);

        // -- Auto-indent ---------------------------------------------------

        // The text to place in a new line that begins at string index `caret`.
        // Deliberately textual rather than a full parse: it looks at what *stands*
        // on the unfinished line, not at all preceding nesting, because a function
        // you just closed with "# kraj funkcije" must not still draw its deep body.
        //
        // endsBlock comes back true when the user pressed Enter on a line holding
        // only whitespace inside a block, which is the cue to close it.
        internal static string NextIndent(string code, int caret, int unit, out bool endsBlock)
        {
            endsBlock = false;
            // Clamps caret to [0, code.Length].
            caret = Math.Max(0, Math.Min(caret, code.Length));

            Stack<Open> open = new Stack<Open>();
            // Start of the line where the current logical statement began. It advances only at
            // newlines outside brackets and not after a backslash.
            int statementAt = 0;

            // -- lexical scan up to the caret --------------------------------
            //
            // Only brackets and colons are interesting. The awkward part is that
            // brackets inside strings and comments must not count, or a line such
            // as  print(")")  would leave the scan believing a call is still open
            // and indent every following statement by a level.
            char quote = '\0';
            bool triple = false;

            for (int i = 0; i < caret; i++)
            {
                char c = code[i];

                if (quote != '\0')
                {
                    // A newline ends the scan of a single-quoted string - it cannot
                    // legally continue - which also makes scanning robust against a
                    // file with one stray quote in it. That newline then ends the
                    // statement too, below.
                    if (c == '\\') i++;
                    else if (triple)
                    {
                        if (c == quote && Matches(code, i, quote, 3)) { quote = '\0'; triple = false; i += 2; }
                    }
                    else if (c == quote || c == '\n') quote = '\0';
                    if (quote != '\0' || c != '\n') continue;
                }

                switch (c)
                {
                    case '#':
                        while (i + 1 < caret && code[i + 1] != '\n') i++;
                        break;
                    case '"':
                    case '\'':
                        // "" is not a triple: it opens a string that the next quote closes.
                        if (Matches(code, i, c, 3)) { quote = c; triple = true; i += 2; }
                        else quote = c;
                        break;
                    case '(':
                    case '[':
                    case '{':
                        open.Push(new Open { Bracket = c, Index = i });
                        break;
                    case ')':
                    case ']':
                    case '}':
                        // Closers are not matched by kind, and a surplus closer is ignored.
                        if (open.Count > 0) open.Pop();
                        break;
                    case '\n':
                        if (open.Count == 0 && !EndsWithBackslash(code, i)) statementAt = i + 1;
                        break;
                }
            }

            int lineStart = code.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
            // LastIndexOf at index 0 would find a leading '\n' and give a start past the caret.
            if (caret == 0) lineStart = 0;
            string line = code.Substring(lineStart, caret - lineStart);   // the unfinished line
            string unitStr = new string(' ', unit);

            // -- continuation of a string literal ----------------------------
            if (quote != '\0')
            {
                // A triple-quoted string is data, not code: the edit stays on the
                // same indent as the line it continues.
                if (triple) return Leading(line);
                // Inside a single-quoted string Enter would be a syntax error, so
                // pressing it there is taken to mean: close the string and carry
                // on indenting as for any other statement.
            }

            // -- unclosed bracket --------------------------------------------
            if (open.Count > 0)
            {
                Open bracket = open.Peek();
                int bracketLineStart = code.LastIndexOf('\n', Math.Max(0, bracket.Index - 1)) + 1;
                if (bracket.Index == 0) bracketLineStart = 0;
                int eol = code.IndexOf('\n', bracket.Index);
                // The end of the bracket's own line, capped at the caret.
                if (eol < 0 || eol > caret) eol = caret;

                string afterBracket = StripComment(code.Substring(bracket.Index + 1, eol - bracket.Index - 1)).Trim();
                if (afterBracket.Length > 0)
                    // Align with the first argument after the bracket.
                    return new string(' ', Columns(code.Substring(bracketLineStart, bracket.Index - bracketLineStart)) + 1);

                // Arguments start on the next line, conventionally one level
                // deeper than the line the call opens on.
                return Leading(LineAt(code, bracketLineStart)) + unitStr;
            }

            // Uses the indent of the statement's first line, not of a continuation line inside
            // closed brackets.
            string statement = Leading(LineAt(code, statementAt));

            // -- dedenting statements ----------------------------------------
            //
            // Pressing Enter on a line that holds only whitespace is the natural
            // way to ask for the enclosing level.
            if (line.Trim().Length == 0 && line.Length > 0 && caret == lineStart + line.Length)
            {
                endsBlock = true;
                return RemoveLevel(line, unit);    // one level up, ready to close
            }

            // The comment is stripped so "if x:  # note" still counts as a header.
            string trimmed = StripComment(line).TrimEnd();

            // A backslash continuation hangs off the line before it.
            if (trimmed.EndsWith("\\")) return statement + unitStr;

            // A block header: Enter moves to the first line of its body.
            if (trimmed.EndsWith(":")) return statement + unitStr;

            // Otherwise look at the first word: return/pass/break/continue/raise
            // end a block, so the next line goes back to the enclosing level.
            string firstWord = code.Substring(statementAt, caret - statementAt).TrimStart();
            if (Dedenting.IsMatch(firstWord)) return RemoveLevel(statement, unit);

            return statement;
        }

        private static bool Matches(string code, int index, char c, int count)
        {
            if (index + count > code.Length) return false;
            for (int i = 0; i < count; i++) if (code[index + i] != c) return false;
            return true;
        }

        private static bool EndsWithBackslash(string code, int newline)
        {
            int i = newline - 1;
            while (i >= 0 && (code[i] == ' ' || code[i] == '\t' || code[i] == '\r')) i--;
            return i >= 0 && code[i] == '\\';
        }

        private static string LineAt(string code, int start)
        {
            int eol = code.IndexOf('\n', start);
            if (eol < 0) eol = code.Length;
            return code.Substring(start, eol - start);
        }

        // The whitespace a line opens with, exactly as written.
        internal static string Leading(string line)
        {
            int n = 0;
            while (n < line.Length && (line[n] == ' ' || line[n] == '\t')) n++;
            return line.Substring(0, n);
        }

        // Width of a block indent: a tab continues to the next stop of eight.
        internal static int Columns(string text)
        {
            int width = 0;
            foreach (char c in text)
                width = c == '\t' ? (width / 8 + 1) * 8 : width + 1;
            return width;
        }

        private static string RemoveLevel(string indent, int unit)
        {
            // An indent ending in a tab loses that tab.
            if (indent.EndsWith("\t")) return indent.Substring(0, indent.Length - 1);
            int width = Columns(indent);
            // With unit 4: width 8 gives 4, width 6 gives 4, width 4 gives 0, and width 0 gives 0
            // because integer division truncates toward zero.
            int target = (width - 1) / unit * unit;      // back to the level above
            return new string(' ', Math.Max(0, target));
        }

        // True for an end-of-construct marker comment ("# kraj ..." or "# end ...").
        internal static bool IsEndMarker(string trimmedLine)
        {
            return EndMarker.IsMatch(trimmedLine);
        }

        // -- Block depth ---------------------------------------------------

        // What re-indenting resolves to: the code, how many blocks are **still open**
        // at the end, and how many block lines were seen.
        internal sealed class Result
        {
            public string Code;
            public int OpenBlocks, Blocks;
            // Line numbers of end-of-construct markers found while no block was open.
            public List<int> ExtraEnds = new List<int>();
        }

        /// <summary>
        /// The input's own indentation is ignored. Only a ':' outside strings and brackets opens a
        /// level, and only an end marker or elif/else/except/finally closes one. The result uses
        /// "\n" line ends.
        /// </summary>
        internal static Result Reindent(string code, int unit)
        {
            Result r = new Result();
            string[] lines = code.Replace("\r\n", "\n").Split('\n');
            List<string> output = new List<string>(lines.Length);

            Scan scan = new Scan();
            // at is the level for the next statement; depth is the level of the last statement,
            // which continuation lines sit one below.
            int at = 0;                                  // depth recorded from here
            int depth = 0;

            for (int n = 0; n < lines.Length; n++)
            {
                string raw = lines[n];
                if (scan.InTriple)
                {
                    // A triple-quoted string is data: its lines stay exactly as
                    // written, or the re-indent would change the string's content.
                    output.Add(raw);
                    scan.Line(raw);
                    // A statement whose string closes here may still end with ':'
                    // and open a block.
                    if (!scan.InTriple && !scan.Continues && scan.LastCode == ':') { at = depth + 1; r.Blocks++; }
                    continue;
                }

                string line = raw.TrimStart(' ', '\t');
                string trimmed = line.TrimEnd('\r');

                if (trimmed.Length == 0) { output.Add(""); continue; }          // blank lines keep no indent

                if (scan.Continues)
                {
                    // Lines of a multi-line statement sit one level deeper than its first piece.
                    output.Add(Spaces((depth + 1) * unit) + trimmed);
                    scan.Line(trimmed);
                    if (!scan.Continues && !scan.InTriple && scan.LastCode == ':') { at = depth + 1; r.Blocks++; }
                    continue;
                }

                if (IsEndMarker(trimmed))
                {
                    if (at == 0)
                    {
                        // Reported 1-based.
                        r.ExtraEnds.Add(n + 1);   // an excess marker, not a reindent
                        output.Add(trimmed);      // left flush
                    }
                    else { output.Add(Spaces(at * unit) + trimmed); at--; }
                    continue;
                }

                int level = at;
                // A comment line takes the current level and changes nothing.
                if (trimmed.StartsWith("#")) { output.Add(Spaces(level * unit) + trimmed); continue; }

                // "else:" after a body at level 1 goes to 0, and its own ':' reopens level 1.
                if (Continuing.IsMatch(trimmed)) level = Math.Max(0, at - 1);   // elif/else rejoin their block
                at = depth = level;
                output.Add(Spaces(level * unit) + trimmed);
                scan.Line(trimmed);

                if (!scan.Continues && !scan.InTriple && scan.LastCode == ':') { at = level + 1; r.Blocks++; }
            }

            // Headers that no marker closed.
            r.OpenBlocks = at;
            r.Code = string.Join("\n", output);
            return r;
        }

        /// <summary>
        /// Reverse of Reindent: strips indentation, drops existing markers and inserts `marker`
        /// wherever the input's indentation falls below a block body.
        /// </summary>
        internal static string Flatten(string code, string marker)
        {
            string[] lines = code.Replace("\r\n", "\n").Split('\n');
            List<string> output = new List<string>(lines.Length);
            Stack<int> depth = new Stack<int>();

            // Inserts the given number of markers before any trailing blank
            // lines of the output written so far.
            Action<int> insert = count =>
            {
                // Keeps a marker next to the block's last line instead of after blank lines.
                int at = output.Count;
                while (at > 0 && output[at - 1].Length == 0) at--;
                for (int i = 0; i < count; i++) output.Insert(at++, marker);
            };

            Scan scan = new Scan();
            bool opener = false;     // the previous code line ended with ':'
            foreach (string raw in lines)
            {
                // A triple-quoted string is data and is copied verbatim.
                if (scan.InTriple)
                {
                    output.Add(raw);
                    scan.Line(raw);
                    if (!scan.InTriple && !scan.Continues && scan.LastCode == ':') opener = true;
                    continue;
                }

                string line = raw.TrimStart(' ', '\t');
                string trimmed = line.TrimEnd('\r');
                if (trimmed.Length == 0) { output.Add(""); continue; }
                if (scan.Continues)
                {
                    // A continued expression is written out flush.
                    output.Add(trimmed);
                    scan.Line(trimmed);
                    if (!scan.Continues && !scan.InTriple && scan.LastCode == ':') opener = true;
                    continue;
                }
                // Old markers are dropped so flattening twice does not duplicate them.
                if (IsEndMarker(trimmed)) continue;
                // Comment lines never close blocks, however little they are indented.
                if (trimmed.StartsWith("#")) { output.Add(trimmed); continue; }

                // Measured in columns so tabs and spaces compare.
                int indent = Columns(Leading(raw));
                if (opener)
                {
                    // A body is pushed only when it is deeper than the enclosing one. A header
                    // whose next line is not indented opens nothing.
                    if (depth.Count == 0 || indent > depth.Peek()) depth.Push(indent);
                    opener = false;
                }
                int closing = 0;
                // With bodies at 4 and 8, a line at 0 pops both, so closing is 2.
                while (depth.Count > 0 && indent < depth.Peek()) { depth.Pop(); closing++; }

                // elif/else/except rejoin the block their statement opened, so one
                // marker fewer than usual closes them.
                if (closing > 0 && Continuing.IsMatch(trimmed)) closing--;
                insert(closing);

                output.Add(trimmed);
                scan.Line(trimmed);
                // The next line opens a block only when this one really ends with
                // a colon outside strings, brackets and comments.
                if (!scan.Continues && !scan.InTriple && scan.LastCode == ':') opener = true;
            }

            insert(depth.Count);     // close whatever is still open
            return string.Join("\n", output);
        }

        private static string Spaces(int count) { return new string(' ', Math.Max(0, count)); }

        // A line with its comment stripped off; a '#' inside a string does not count.
        internal static string StripComment(string line)
        {
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quote != '\0')
                {
                    if (c == '\\') i++;
                    else if (c == quote) quote = '\0';
                    continue;
                }
                // An unterminated string means no comment, so the whole line is returned.
                if (c == '\'' || c == '"') { quote = c; continue; }
                if (c == '#') return line.Substring(0, i);
            }
            return line;
        }

        // An open bracket and where it stands in the code.
        private sealed class Open { public char Bracket; public int Index; }

        // A position while scanning source text line by line: which quote, if any,
        // is open (and whether it is a triple), how deep the brackets run, and
        // whether the last line ended with a backslash. Blank lines inside an open
        // string or bracket leave all of these untouched, which is what keeps a
        // blank line in the middle of a docstring from restarting the scan.
        private sealed class Scan
        {
            /// <summary>
            /// Only triple-quote and bracket state survive between lines.
            /// </summary>
            public char Quote;
            public bool Triple;
            public int Depth;
            public bool Backslash;
            public char LastCode;
            public bool InTriple { get { return Quote != 0 && Triple; } }
            public bool Continues { get { return Depth > 0 || Backslash; } }

            public void Line(string line)
            {
                // These describe only the most recent line.
                Backslash = false;
                LastCode = '\0';
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (Quote != 0)
                    {
                        if (c == '\\') i++;
                        else if (Triple)
                        {
                            // LastCode becomes the closing quote, so a line ending in a string
                            // never ends with ':'.
                            if (c == Quote && Indenter.Matches(line, i, Quote, 3)) { Quote = '\0'; Triple = false; i += 2; LastCode = c; }
                        }
                        else if (c == Quote) { Quote = '\0'; LastCode = c; }
                        continue;
                    }
                    // LastCode stays the last code character before the comment.
                    if (c == '#') break;
                    if (c == '\'' || c == '"')
                    {
                        if (Indenter.Matches(line, i, c, 3)) { Quote = c; Triple = true; i += 2; }
                        else Quote = c;
                        LastCode = c;
                        continue;
                    }
                    if (c == '(' || c == '[' || c == '{') Depth++;
                    else if (c == ')' || c == ']' || c == '}') { if (Depth > 0) Depth--; }
                    // A backslash counts only as the last non-whitespace character, and then it is
                    // not LastCode.
                    if (c == '\\' && i == line.TrimEnd().Length - 1) Backslash = true;
                    else if (c != ' ' && c != '\t' && c != '\r') LastCode = c;
                }
                // A single-quoted string cannot cross a newline; do not let an
                // unterminated one swallow the rest of the file when scanning an
                // imperfect program.
                if (Quote != 0 && !Triple) Quote = '\0';
            }
        }
    }
}
