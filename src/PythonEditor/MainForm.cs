/*
 * Main window of a Python editor driven from the keyboard and a screen reader, with a rich-text
 * code editor, a read-only output pane and an input line, and every command placed in a menu with
 * its shortcut. Typing keys go through EditorKeyDown into the indentation helpers. Caret moves go
 * through EditorKeyUp and CheckLine, which build a spoken summary of the line. Every spoken
 * message passes through Say, which also stores it in the message history. Runs use PythonProcess
 * and debugging uses PdbSession; their callbacks arrive off the UI thread and UI marshals them
 * back. The runProcess and debug fields hold the active session, and errors and 1-based
 * breakpoints follow edits through ShiftMarks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PythonEditor
{
    // Accessible Python editor. The whole application is one window: the code editor on
    // top, the program output and its input field below. Everything is reachable from
    // the menus and from keyboard shortcuts: F7 checks syntax, F10/F11 step through the
    // running program and read what happens, F8 reads an error as a document.
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Menu toggles change fields of this object by ref and call Save straight away, so every
        /// choice is stored as soon as it is made.
        /// </summary>
        private readonly Settings settings;

        private readonly CodeEditor editor = new CodeEditor();
        private readonly SpeakingTextBox output = new SpeakingTextBox();
        private readonly SpeakingTextBox input = new SpeakingTextBox();
        private readonly Label inputLabel = new Label();
        private readonly Button sendButton = new Button();
        private readonly SplitContainer split = new SplitContainer();
        private readonly MenuStrip menu = new MenuStrip();
        private readonly StatusStrip status = new StatusStrip();
        private readonly ToolStripStatusLabel positionLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel stateLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel pythonLabel = new ToolStripStatusLabel();
        /// <summary>
        /// Every 250 ms IdleTick looks for a running program that has stopped printing in the
        /// middle of a line, which is how a pending input() prompt shows up.
        /// </summary>
        private readonly System.Windows.Forms.Timer idleTimer = new System.Windows.Forms.Timer { Interval = 250 };

        /// <summary>
        /// Holds 1-based line numbers. The sorted set keeps the breakpoint list in line order and
        /// ignores a second add of the same line.
        /// </summary>
        private readonly SortedSet<int> breakpoints = new SortedSet<int>();
        /// <summary>
        /// Filled by a run's traceback, the syntax check or a debugger exception. Line is 1-based
        /// and can name another file, so readers of this list filter it with IsOurFile.
        /// </summary>
        private readonly List<CodeError> errors = new List<CodeError>();
        /// <summary>
        /// Maps each indentation-report mode to its menu item, so UpdateSettingChecks can tick the
        /// active mode and its click handler can read the item's label aloud.
        /// </summary>
        private readonly Dictionary<IndentReport, ToolStripMenuItem> indentItems = new Dictionary<IndentReport, ToolStripMenuItem>();
        private ToolStripMenuItem lineItem, positionItem, announceOutputItem, darkItem, flatItem;

        private string currentPath;          // null for a document that has never been saved
        private string runScript;            // the file that is being run or debugged
        /// <summary>
        /// Set back to null by EditorTextChanged, NewDocument, OpenFile and ReplaceAll; the Code
        /// property refills it on the next read.
        /// </summary>
        private string cachedText;           // the editor text, read once per change
        private string findText;
        /// <summary>
        /// loading makes EditorTextChanged skip marking the document modified and moving marks
        /// while code here replaces text. crlf records whether the file used CR LF so SaveTo writes
        /// that style back. stopping tells OnRunExited that a Stop, not a crash, ended the run.
        /// </summary>
        private bool modified, loading, crlf = true, stopping;
        /// <summary>
        /// waitingAnnounced limits the input prompt to one announcement per pause.
        /// lastOutputPartial says output ended mid-line. postMortem marks a debugger stopped on an
        /// exception. debugEndAnnounced prevents a second end message. returnToOutput sends focus
        /// back to the output after input is sent.
        /// </summary>
        private bool waitingAnnounced, lastOutputPartial, postMortem, debugEndAnnounced, returnToOutput;
        /// <summary>
        /// lastLine is the 0-based line last read, and -1 makes the next check read again.
        /// lastIndentColumns is the width last reported, so speech mentions only changes. debugLine
        /// is the 0-based paused line or -1. errorIndex is the F8 position, -1 before the first.
        /// </summary>
        private int lastLine = -1, lastIndentColumns, debugLine = -1, errorIndex = -1;
        /// <summary>
        /// lineCount is the line count before the latest edit; EditorTextChanged subtracts it from
        /// the new count to learn how many lines were added or removed. outputCaret stores the
        /// output caret when focus jumps to the input field.
        /// </summary>
        private int lineCount = 1, outputCaret;
        /// <summary>
        /// UTC time of the last appended output; IdleTick measures the quiet period from it.
        /// </summary>
        private DateTime lastOutputTime = DateTime.MinValue;
        /// <summary>
        /// Text after the last newline of the output, usually the prompt the program is waiting on.
        /// </summary>
        private string lastPartialLine = "";
        /// <summary>
        /// runErrors collects stderr so OnRunExited can parse the traceback. programOutput collects
        /// stdout so SummarizeOutput can read it back at the end.
        /// </summary>
        private readonly StringBuilder runErrors = new StringBuilder(), programOutput = new StringBuilder();
        /// <summary>
        /// Stays null until a Python 3 is found or chosen. Every run, check and debug command goes
        /// through EnsurePython before using it.
        /// </summary>
        private PythonInstallation python;
        /// <summary>
        /// Tells EnsurePython whether the background search has already produced its answer, so it
        /// does not search again.
        /// </summary>
        private bool pythonSearchDone;
        /// <summary>
        /// The plain F5 run, or null. OnRunExited compares its process with this field to ignore
        /// exits from older runs.
        /// </summary>
        private PythonProcess runProcess;
        private PdbSession debug;
        /// <summary>
        /// The editor's text document COM object, fetched once by SuspendUndo and reset to null
        /// when a call on it fails.
        /// </summary>
        private object textDocument;
        /// <summary>
        /// Newest messages are added at the end; Remember drops the oldest once there are more than
        /// 500.
        /// </summary>
        private readonly List<string> messageHistory = new List<string>();

        /// <summary>
        /// Builds the menus and panes, wires the events and applies fonts and colours. It then
        /// starts with an empty document, opens path if that file exists, and only after that
        /// begins the background search for Python, so the window does not wait for it.
        /// </summary>
        public MainForm(Settings settings, string path)
        {
            this.settings = settings;
            Text = AppInfo.Name;
            Width = 1100;
            Height = 760;
            StartPosition = FormStartPosition.CenterScreen;
            Font = SystemFonts.MessageBoxFont;

            // Runs after settings is assigned because building the menu ticks the items from the
            // current settings.
            BuildMenu();

            // The editor.
            editor.KeyDown += EditorKeyDown;
            // The reading waits for key-up because only then has the caret actually moved to its
            // new place.
            editor.KeyUp += (s, e) => EditorKeyUp(e);
            // A click can put the caret on another line; false means the line is read only if it
            // really changed.
            editor.MouseUp += (s, e) => CheckLine(false);
            editor.TextChanged += EditorTextChanged;
            // Coming back into the editor clears lastLine, so the first key released afterwards
            // reads the line again even if the caret stayed where it was.
            editor.Enter += (s, e) => { lastLine = -1; UpdatePosition(); };
            editor.Dock = DockStyle.Fill;

            // The program output: read-only, reachable and copyable like a document.
            output.Multiline = true;
            output.ReadOnly = true;
            output.ScrollBars = ScrollBars.Both;
            output.WordWrap = false;
            output.Dock = DockStyle.Fill;
            // Zero lifts the text box's default length limit; AppendOutput does its own trimming
            // of very long output.
            output.MaxLength = 0;
            // Keeps the selection visible while another pane has focus, so a place found in the
            // output stays marked.
            output.HideSelection = false;
            output.Announcer.BaseName = L.T("Ispis programa", "Program output");
            output.KeyDown += OutputKeyDown;

            // The program's input.
            inputLabel.Text = L.T("&Unos za program:", "Program &input:");
            inputLabel.AutoSize = true;
            inputLabel.Dock = DockStyle.Left;
            inputLabel.TextAlign = ContentAlignment.MiddleLeft;
            inputLabel.Padding = new Padding(4, 6, 4, 0);
            input.Announcer.BaseName = L.T("Unos za program", "Program input");
            input.Dock = DockStyle.Fill;
            input.KeyDown += InputKeyDown;
            sendButton.Text = L.T("Pošalji", "Send");
            sendButton.Dock = DockStyle.Right;
            sendButton.Width = 90;
            sendButton.Click += (s, e) => SendInput();
            // Docking lays out the controls added last first, so the label takes the left edge and
            // the button the right before the input fills the space between them.
            var inputPanel = new Panel { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(2) };
            inputPanel.Controls.Add(input);
            inputPanel.Controls.Add(sendButton);
            inputPanel.Controls.Add(inputLabel);

            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            // Keeps the splitter out of the Tab order, so focus moves only between the text fields
            // and the button.
            split.TabStop = false;
            // The input panel is added after the output, so it is docked to the bottom first and
            // the output fills the rest of the lower pane.
            split.Panel1.Controls.Add(editor);
            split.Panel2.Controls.Add(output);
            split.Panel2.Controls.Add(inputPanel);

            // Spring gives the state label all spare width, which keeps the position on the left
            // and the Python version on the right.
            stateLabel.Spring = true;
            stateLabel.TextAlign = ContentAlignment.MiddleLeft;
            status.Items.AddRange(new ToolStripItem[] { positionLabel, stateLabel, pythonLabel });
            status.AccessibleName = L.T("Stanje", "Status");

            // Added in this order, the menu and the status strip dock to the top and bottom first
            // and the split container fills what is left.
            Controls.Add(split);
            Controls.Add(status);
            Controls.Add(menu);
            // Registers the strip as the form's main menu, so Alt and the access keys open it.
            MainMenuStrip = menu;

            // The handle does not exist yet, so Recolor returns early here; only fonts and colours
            // of the controls are set.
            ApplyAppearance();

            idleTimer.Tick += (s, e) => IdleTick();
            idleTimer.Start();
            FormClosing += OnClosing;
            // Messages shown through Dialogs also go into the history. The Disposed handler
            // removes the subscription so a closed window no longer receives them.
            Dialogs.Logged += Remember;
            Disposed += (s, e) => Dialogs.Logged -= Remember;
            Shown += (s, e) =>
            {
                // The pane sizes are only known once the form is shown. The editor gets 65% of the
                // split height with at least 100 pixels, for example 455 pixels of a 700-pixel
                // split.
                split.SplitterDistance = Math.Max(100, (int)(split.Height * 0.65));
                editor.Focus();
                UpdatePosition();
            };

            SetState(L.T("Spremno", "Ready"));
            pythonLabel.Text = L.T("Tražim Python…", "Looking for Python…");
            // The empty document comes first, so the state is complete even when path is missing
            // or OpenFile fails.
            NewDocument();
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) OpenFile(path);
            // Started last; if a command needs Python before this finishes, EnsurePython searches
            // on the UI thread itself.
            FindPythonInBackground();
        }

        // Escape: dok neki program radi, Escape ga zaustavlja (provjerava se kao
        // globalna prečica dok god nema dijaloga iza).
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true consumes the key before the focused control sees it. When nothing is
            // running, Escape passes on to the controls, where the output and input handlers send
            // focus back to the code.
            if (keyData == Keys.Escape && runProcess != null && runProcess.Running)
            {
                StopAll();
                return true;
            }
            // Ctrl+/ in a panel that does not translate it briefly shows a "//" glyph next
            // to the caret, which looks like a glitch. Comment the line myself instead;
            // editing in the output or the input field is left alone.
            if (keyData == (Keys.Control | Keys.OemQuestion) && editor.Focused)
            {
                ToggleComment();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- Menu -----------------------------------------------------------------------

        // An extra label for screen readers. The readable Text keeps the plain mnemonic
        // "E&xit"; AccessibleName must not contain "&" at all, so it is built without it.
        private ToolStripMenuItem Item(string text, Keys keys, Action action, string display = null)
        {
            // Builds one menu item whose Text, shortcut display and AccessibleName all carry the
            // same shortcut text, which is what MenuProblems checks for.
            var item = new ToolStripMenuItem(text);
            if (keys != Keys.None) item.ShortcutKeys = keys;
            // display replaces the derived text for commands with several keys. For Indent lines
            // it shows "Tab, Ctrl+]" instead of just "Ctrl+]". With Keys.None and no display, no
            // shortcut text is shown.
            var shown = display ?? (keys != Keys.None ? ShortcutText(keys) : null);
            if (shown != null) item.ShortcutKeyDisplayString = shown;
            // For "E&xit" with Alt+F4 this gives "Exit  Alt+F4": the text without its ampersand,
            // two spaces, then the shortcut.
            item.AccessibleName = text.Replace("&", "") + (shown != null ? "  " + shown : "");
            // The shortcut key raises the same Click, so the menu and the key both run one action.
            item.Click += (s, e) => action();
            return item;
        }

        // Every menu item must be reachable, carry its shortcut next to the command, and
        // have an accessible name that contains the same shortcut text as the menu shows.
        internal List<string> MenuProblems()
        {
            // Walks the menu tree and returns one line per rule broken. An empty list means every
            // item has a unique access key and every leaf item has its shortcut in both its
            // display string and its accessible name.
            var problems = new List<string>();
            Action<ToolStripItemCollection, string> check = null;
            check = (items, path) =>
            {
                // Access keys need to be unique only among siblings, so each level gets its own
                // set. The set compares lower-case letters, so "&Save" and "&search" would clash.
                var keys = new HashSet<char>();
                foreach (var item in items.OfType<ToolStripMenuItem>())
                {
                    var name = path + " > " + item.Text.Replace("&", "");
                    // The access key is the character after the first ampersand, for example 'a'
                    // in "Save &as…". A missing ampersand, or one at the very end, counts as no
                    // access key.
                    var ampersand = item.Text.IndexOf('&');
                    if (ampersand < 0 || ampersand + 1 >= item.Text.Length)
                        problems.Add("no access key: " + name);
                    else if (!keys.Add(char.ToLowerInvariant(item.Text[ampersand + 1])))
                        problems.Add("duplicate access key '" + item.Text[ampersand + 1] + "': " + name);
                    // Items with a submenu are checked one level down instead of needing a
                    // shortcut; only leaf items must end their accessible name with the shortcut
                    // text.
                    if (item.DropDownItems.Count > 0)
                    {
                        check(item.DropDownItems, name);
                    }
                    else if (string.IsNullOrEmpty(item.ShortcutKeyDisplayString) || item.AccessibleName == null || !item.AccessibleName.EndsWith(item.ShortcutKeyDisplayString))
                        problems.Add("no shortcut: " + name);
                }
            };
            // check is declared as null before it is assigned so that the lambda can call itself
            // for submenus.
            check(menu.Items, "menu");
            return problems;
        }

        /// <summary>
        /// Lists the top-level menu names, then the accessible names of their items and sub-items,
        /// indented by four spaces per level.
        /// </summary>
        internal List<string> MenuNames()
        {
            var names = new List<string>();
            foreach (var top in menu.Items.OfType<ToolStripMenuItem>())
            {
                names.Add(top.Text.Replace("&", ""));
                foreach (var item in top.DropDownItems.OfType<ToolStripMenuItem>())
                {
                    names.Add("    " + item.AccessibleName);
                    foreach (var sub in item.DropDownItems.OfType<ToolStripMenuItem>())
                        names.Add("        " + sub.AccessibleName);
                }
            }
            return names;
        }

        /// <summary>
        /// Turns a key combination into the text shown in the menu, with modifiers in the order
        /// Ctrl, Alt, Shift. For example, Control|Shift|S gives "Ctrl+Shift+S" and Alt|Shift|D1
        /// gives "Alt+Shift+1".
        /// </summary>
        private static string ShortcutText(Keys keys)
        {
            var parts = new List<string>();
            if ((keys & Keys.Control) != 0) parts.Add("Ctrl");
            if ((keys & Keys.Alt) != 0) parts.Add("Alt");
            if ((keys & Keys.Shift) != 0) parts.Add("Shift");
            // The KeyCode mask strips the modifier bits, leaving only the key itself.
            var key = keys & Keys.KeyCode;
            string name;
            // Digit keys are named by their digit because the Keys names for them are D0 to D9.
            // Keys without a special case keep their enum name, for example F5.
            if (key >= Keys.D0 && key <= Keys.D9) name = ((int)(key - Keys.D0)).ToString();
            else if (key == Keys.Oemplus) name = "+";
            else if (key == Keys.OemMinus) name = "-";
            else if (key == Keys.OemOpenBrackets) name = "[";
            else if (key == Keys.OemCloseBrackets) name = "]";
            else if (key == Keys.OemQuestion) name = "/";
            else if (key == Keys.Escape) name = "Escape";
            else name = key.ToString();
            parts.Add(name);
            return string.Join("+", parts);
        }

        private ToolStripMenuItem AddMenu(string text, params ToolStripItem[] items)
        {
            var top = new ToolStripMenuItem(text);
            top.DropDownItems.AddRange(items);
            menu.Items.Add(top);
            return top;
        }

        private void BuildMenu()
        {
            // Each Item call adds a command with its access key and shortcut. Items given a fourth
            // argument show several keys, including keys handled elsewhere, such as Tab in
            // EditorKeyDown and Escape in ProcessCmdKey.
            AddMenu(L.T("&Datoteka", "&File"),
                Item(L.T("&Novo", "&New"), Keys.Control | Keys.N, () => { if (ConfirmDiscard()) NewDocument(); }),
                Item(L.T("&Otvori…", "&Open…"), Keys.Control | Keys.O, ChooseFile),
                Item(L.T("&Spremi", "&Save"), Keys.Control | Keys.S, () => Save()),
                Item(L.T("Spremi &kao…", "Save &as…"), Keys.Control | Keys.Shift | Keys.S, () => SaveAs()),
                new ToolStripSeparator(),
                Item(L.T("&Izlaz", "E&xit"), Keys.Alt | Keys.F4, () => Close()));

            // Edit commands act on whichever text field has focus. Redo works only in the code
            // editor, and Paste into the code editor goes through PastePlain.
            AddMenu(L.T("&Uređivanje", "&Edit"),
                Item(L.T("&Poništi", "&Undo"), Keys.Control | Keys.Z, () =>
                {
                    var box = FocusedText();
                    if (box == editor) editor.Undo();
                    else if (box != null) box.Undo();
                }),
                Item(L.T("Po&novi", "&Redo"), Keys.Control | Keys.Y, () => { if (editor.Focused) editor.Redo(); }),
                new ToolStripSeparator(),
                Item(L.T("&Izreži", "Cu&t"), Keys.Control | Keys.X, () => FocusedText()?.Cut()),
                Item(L.T("&Kopiraj", "&Copy"), Keys.Control | Keys.C, () => FocusedText()?.Copy()),
                Item(L.T("&Zalijepi", "&Paste"), Keys.Control | Keys.V, () =>
                {
                    var box = FocusedText();
                    // The code editor gets the clipboard as plain text.
                    if (box == editor) PastePlain(); else if (box != null) box.Paste();
                }),
                Item(L.T("&Odaberi sve", "Select &all"), Keys.Control | Keys.A, () => FocusedText()?.SelectAll()),
                new ToolStripSeparator(),
                Item(L.T("&Traži…", "&Find…"), Keys.Control | Keys.F, Find),
                Item(L.T("Traži s&ljedeće", "Find ne&xt"), Keys.F3, () => FindNext(true)),
                Item(L.T("Traži pr&ethodno", "Find pre&vious"), Keys.Shift | Keys.F3, () => FindNext(false)),
                Item(L.T("Idi na &redak…", "&Go to line…"), Keys.Control | Keys.G, GoToLinePrompt),
                new ToolStripSeparator(),
                Item(L.T("&Uvuci retke", "&Indent lines"), Keys.Control | Keys.OemCloseBrackets, () => IndentSelection(true), "Tab, Ctrl+]"),
                Item(L.T("Izvu&ci retke", "D&edent lines"), Keys.Control | Keys.OemOpenBrackets, () => IndentSelection(false), "Shift+Tab, Ctrl+["),
                Item(L.T("Ko&mentiraj / odkomentiraj", "Co&mment / uncomment"), Keys.Control | Keys.K, ToggleComment, "Ctrl+K, Ctrl+/"),
                new ToolStripSeparator(),
                Item(L.T("U&vuci sav kod prema pravilima (# kraj)", "Indent all code &by the rules (# end)"),
                     Keys.Control | Keys.Shift | Keys.I, ReindentAll),
                Item(L.T("Izr&avnaj sav kod (dodaj # kraj)", "Flatte&n all code (add # end)"),
                     Keys.Control | Keys.Shift | Keys.R, FlattenAll),
                new ToolStripSeparator(),
                Item(L.T("Pročitaj po&datke o retku", "Read &line information"), Keys.Control | Keys.I, ReadLineInfo));

            AddMenu(L.T("&Pokretanje", "&Run"),
                Item(L.T("&Pokreni (ili nastavi)", "&Run (or continue)"), Keys.F5, RunOrContinue),
                Item(L.T("Pokreni u &konzoli", "Run in &console"), Keys.Control | Keys.F5, RunInConsole),
                Item(L.T("&Zaustavi", "&Stop"), Keys.Shift | Keys.F5, StopAll, "Escape, Shift+F5"),
                new ToolStripSeparator(),
                Item(L.T("Provjeri &sintaksu (kompajliraj)", "Chec&k syntax (compile)"), Keys.F7, CheckSyntax),
                Item(L.T("Prikaži sljedeću &grešku", "Show next &error"), Keys.F8, () => NextError(1)),
                Item(L.T("Prikaži pr&ethodnu grešku", "Show pre&vious error"), Keys.Shift | Keys.F8, () => NextError(-1)),
                Item(L.T("Pop&is svih grešaka", "&List of all errors"), Keys.Control | Keys.F8, ShowAllErrors),
                new ToolStripSeparator(),
                Item(L.T("Prebaci između koda, ispisa i u&nosa", "S&witch between code, output and input"), Keys.F6, SwitchPane));

            AddMenu(L.T("&Otklanjanje grešaka", "&Debug"),
                Item(L.T("&Korak preko", "Step &over"), Keys.F10, () => DebugMove("next")),
                Item(L.T("Korak &u", "Step &into"), Keys.F11, () => DebugMove("step")),
                Item(L.T("Korak &van", "Step o&ut"), Keys.Shift | Keys.F11, () => DebugMove("return")),
                Item(L.T("&Nastavi do točke prekida", "&Continue to breakpoint"), Keys.Control | Keys.D, () => DebugMove("continue"), "Ctrl+D, F5"),
                new ToolStripSeparator(),
                Item(L.T("&Točka prekida uključi / isključi", "Toggle &breakpoint"), Keys.F9, ToggleBreakpoint),
                Item(L.T("&Popis točaka prekida…", "Breakpoint &list…"), Keys.Control | Keys.Shift | Keys.B, ListBreakpoints),
                Item(L.T("Uk&loni sve točke prekida", "Re&move all breakpoints"), Keys.Control | Keys.Shift | Keys.F9, ClearBreakpoints),
                new ToolStripSeparator(),
                Item(L.T("Va&rijable…", "&Variables…"), Keys.Control | Keys.Shift | Keys.V, ShowVariables),
                Item(L.T("&Izračunaj izraz…", "&Evaluate expression…"), Keys.Control | Keys.E, EvaluateExpression),
                Item(L.T("&Stog poziva (gdje sam)…", "Call &stack (where am I)…"), Keys.Control | Keys.L, ShowStack));

            // The submenu has no shortcut of its own, so its accessible name is written by hand;
            // MenuProblems does not require a shortcut on items that have children.
            var indentMenu = new ToolStripMenuItem(L.T("Najava &uvlake", "&Indentation report"));
            indentMenu.AccessibleName = L.T("Najava uvlake, Alt+Shift+1 do 4", "Indentation report, Alt+Shift+1 to 4");
            // Counting from 1 gives Alt+Shift+1 to Alt+Shift+4 in the order listed: Keys.D0 + 1 is
            // D1.
            int number = 1;
            foreach (var choice in new[] {
                Tuple.Create(IndentReport.Off, L.T("&Isključeno", "&Off")),
                Tuple.Create(IndentReport.Speech, L.T("&Govorom", "&Speech")),
                Tuple.Create(IndentReport.Tones, L.T("T&onovima", "&Tones")),
                Tuple.Create(IndentReport.SpeechAndTones, L.T("Govorom i &tonovima", "Speech &and tones")) })
            {
                // Copied into a local, so each item's lambda keeps its own mode.
                var mode = choice.Item1;
                var item = Item(choice.Item2, Keys.Alt | Keys.Shift | (Keys.D0 + number++), () =>
                {
                    settings.Indent = mode;
                    settings.Save();
                    UpdateSettingChecks();
                    // The label is looked up when the item is clicked, when indentItems has
                    // already been filled for every mode.
                    Say(L.T("Najava uvlake: ", "Indentation report: ") + indentItems[mode].Text.Replace("&", ""));
                });
                indentItems[mode] = item;
                indentMenu.DropDownItems.Add(item);
            }

            // lineItem is used inside its own lambda. This works because the lambda runs only on a
            // click, after the assignment. Passing the setting by ref requires these settings
            // members to be fields.
            lineItem = Item(L.T("Čitaj broj &retka pri kretanju", "Read the line &number when moving"), Keys.Alt | Keys.Shift | Keys.L, () => Toggle(ref settings.AnnounceLine, lineItem));
            positionItem = Item(L.T("Čitaj &poziciju u retku pri kretanju", "Read the &position in the line when moving"), Keys.Alt | Keys.Shift | Keys.P, () => Toggle(ref settings.AnnouncePosition, positionItem));
            announceOutputItem = Item(L.T("Pročitaj &ispis na kraju programa", "Read the &output when the program ends"), Keys.Alt | Keys.Shift | Keys.O, () => Toggle(ref settings.AnnounceOutput, announceOutputItem));
            // Dark mode also reapplies the colours right away, including the red error lines
            // through Recolor.
            darkItem = Item(L.T("&Tamni način", "&Dark mode"), Keys.Alt | Keys.Shift | Keys.D, () => { Toggle(ref settings.DarkMode, darkItem); ApplyAppearance(); });
            flatItem = Item(L.T("Pisanje &bez uvlake (Enter na početak retka)", "Writing &without indentation (Enter starts at the beginning)"),
                            Keys.Alt | Keys.Shift | Keys.B, () => Toggle(ref settings.FlatTyping, flatItem));

            AddMenu(L.T("Po&stavke", "&Settings"),
                indentMenu, flatItem, lineItem, positionItem, announceOutputItem,
                new ToolStripSeparator(),
                Item(L.T("&Veća slova", "&Larger text"), Keys.Control | Keys.Oemplus, () => ChangeFont(1), "Ctrl++"),
                Item(L.T("&Manja slova", "&Smaller text"), Keys.Control | Keys.OemMinus, () => ChangeFont(-1), "Ctrl+-"),
                darkItem,
                new ToolStripSeparator(),
                Item(L.T("Odaberi P&ython…", "Choose P&ython…"), Keys.Alt | Keys.Shift | Keys.Y, ChoosePython),
                Item(L.T("&Jezik: hrvatski / English", "Lan&guage: Croatian / English"), Keys.Alt | Keys.Shift | Keys.J, SwitchLanguage));

            AddMenu(L.T("Po&moć", "&Help"),
                Item(L.T("&Tipkovnički prečaci", "&Keyboard shortcuts"), Keys.F1, ShowHelp),
                Item(L.T("&Povijest poruka", "Message &history"), Keys.Control | Keys.M, ShowMessageHistory),
                Item(L.T("&O programu", "&About"), Keys.Control | Keys.F1, () =>
                    Dialogs.ShowText(this, L.T("O programu", "About"), AppInfo.Name + " " + AppInfo.Version + "\n" + AppInfo.Description + "\n\n" + PythonDescription(), settings.FontSize)));

            // Sets the first check marks from the loaded settings.
            UpdateSettingChecks();
        }

        /// <summary>
        /// Flips a boolean setting, saves it, updates the check marks and speaks the item's name
        /// with its new state, for example "Dark mode: on".
        /// </summary>
        private void Toggle(ref bool setting, ToolStripMenuItem item)
        {
            setting = !setting;
            settings.Save();
            UpdateSettingChecks();
            Say(item.Text.Replace("&", "") + ": " + (setting ? L.T("uključeno", "on") : L.T("isključeno", "off")));
        }

        private void UpdateSettingChecks()
        {
            foreach (var pair in indentItems) pair.Value.Checked = pair.Key == settings.Indent;
            lineItem.Checked = settings.AnnounceLine;
            positionItem.Checked = settings.AnnouncePosition;
            announceOutputItem.Checked = settings.AnnounceOutput;
            darkItem.Checked = settings.DarkMode;
            flatItem.Checked = settings.FlatTyping;
        }

        // Text box that currently owns the keyboard, or null if none of the editor's text
        // fields does.
        private TextBoxBase FocusedText()
        {
            if (editor.Focused) return editor;
            if (output.Focused) return output;
            if (input.Focused) return input;
            return null;
        }

        /// <summary>
        /// In high-contrast mode the system window colours win over dark mode; otherwise dark mode
        /// uses near-black and near-white.
        /// </summary>
        private Color TextBack => SystemInformation.HighContrast || !settings.DarkMode ? SystemColors.Window : Color.FromArgb(24, 24, 24);
        private Color TextFore => SystemInformation.HighContrast || !settings.DarkMode ? SystemColors.WindowText : Color.FromArgb(235, 235, 235);
        /// <summary>
        /// Error lines use the system highlight colours in high contrast, and a red tint chosen for
        /// the light or the dark background otherwise.
        /// </summary>
        private Color ErrorBack { get { return SystemInformation.HighContrast ? SystemColors.Highlight : (settings.DarkMode ? Color.FromArgb(110, 20, 20) : Color.FromArgb(255, 210, 210)); } }
        private Color ErrorFore { get { return SystemInformation.HighContrast ? SystemColors.HighlightText : (settings.DarkMode ? Color.FromArgb(255, 170, 170) : Color.FromArgb(180, 0, 0)); } }

        /// <summary>
        /// Applies the font size and theme to all three text fields, then recolours the code. It is
        /// called after the font size, theme or document changes.
        /// </summary>
        private void ApplyAppearance()
        {
            editor.Font = new Font("Consolas", settings.FontSize);
            // Output and input use a font two points smaller than the code, at least 9: size 12
            // gives 10, and size 10 gives 9.
            output.Font = input.Font = new Font("Consolas", Math.Max(9, settings.FontSize - 2));
            // Mono gives the output the height of one line when its font changes after the
            // window is shown, so its panel lays it out again.
            split.Panel2.PerformLayout();
            // Changing the control colours alone leaves the per-character colours of the rich text
            // as they were, so Recolor repaints them for the new theme.
            foreach (Control box in new Control[] { editor, output, input })
            {
                box.BackColor = TextBack;
                box.ForeColor = TextFore;
            }
            Recolor();
        }

        // Recolouring must not end up in the editor's undo history, so the undo of the
        // rich text control's text document is suspended around it.
        private void SuspendUndo(bool suspend)
        {
            try
            {
                // The text document interface belongs to the rich text control, not to its
                // parent panel: asking the panel answers E_NOINTERFACE and the undo then
                // never stops. Ask the editor itself, once, and keep the document.
                if (textDocument == null)
                {
                    IntPtr document;
                    SendMessageOut(editor.Handle, EM_GETOLEINTERFACE, IntPtr.Zero, out document);
                    if (document == IntPtr.Zero) return;
                    textDocument = Marshal.GetObjectForIUnknown(document);
                    Marshal.Release(document);
                }
                // dynamic binds the Undo call on the COM object at run time.
                dynamic doc = textDocument;
                // Given the suspend or resume value, Undo turns undo recording off or on instead
                // of undoing a step. Recolor calls it in pairs around its colour changes.
                doc.Undo(suspend ? UNDO_SUSPEND : UNDO_RESUME);
            }
            catch
            {
                // Clearing the cached document also means the next call asks the editor again.
                textDocument = null;      // If this Windows does not offer the service, leave it.
            }
        }

        // Rebuilds the colours from scratch: default colours over the whole text,
        // then red over the lines that have errors. The caret and scrolling are kept.
        private void Recolor()
        {
            // Before the handle exists, for example during the constructor, nothing is coloured;
            // the next call after the window is shown does it.
            if (!editor.IsHandleCreated) return;
            // loading makes any TextChanged raised while colouring skip the modified flag, and
            // dirty puts the flag back exactly as it was.
            var dirty = modified;
            loading = true;
            int start = editor.SelectionStart, length = editor.SelectionLength;
            var topLeft = Point.Empty;
            // SelectAll and the per-line selections would scroll the editor, so the scroll
            // position is saved here and restored in finally.
            SendMessagePoint(editor.Handle, EM_GETSCROLLPOS, IntPtr.Zero, ref topLeft);
            // Redrawing is turned off while the selection sweeps across the text; the finally
            // block turns it back on and invalidates to repaint once.
            SendMessage(editor.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            SuspendUndo(true);
            try
            {
                editor.SelectAll();
                editor.SelectionColor = TextFore;
                editor.SelectionBackColor = TextBack;
                int lines = LineCount;
                foreach (var error in errors)
                {
                    // Errors from other files and lines outside the current text, for example
                    // after lines were deleted, are not coloured.
                    if (!IsOurFile(error.File) || error.Line < 1 || error.Line > lines) continue;
                    // Math.Max(1, …) colours at least one character, so an empty line with an
                    // error is still marked.
                    editor.Select(LineStart(error.Line - 1), Math.Max(1, LineText(error.Line - 1).Length));
                    editor.SelectionColor = ErrorFore;
                    editor.SelectionBackColor = ErrorBack;
                }
            }
            finally
            {
                // The finally block restores the selection, undo recording, scrolling, redrawing
                // and flags even if colouring throws.
                editor.Select(start, length);
                SuspendUndo(false);
                SendMessagePoint(editor.Handle, EM_SETSCROLLPOS, IntPtr.Zero, ref topLeft);
                SendMessage(editor.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                editor.Invalidate();
                loading = false;
                modified = dirty;
            }
        }

        private void ChangeFont(int step)
        {
            // Changes the size in steps of 2 points, kept between 8 and 48: 12 becomes 14, and 48
            // stays 48.
            settings.FontSize = Math.Max(8, Math.Min(48, settings.FontSize + step * 2));
            settings.Save();
            ApplyAppearance();
            Say(L.T("Veličina slova ", "Text size ") + settings.FontSize);
        }

        private void Remember(string message)
        {
            // Each entry gets a time prefix and its line breaks become spaces, so it fits on one
            // line of the history.
            if (string.IsNullOrWhiteSpace(message)) return;
            messageHistory.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + message.Replace("\r", "").Replace("\n", " "));
            if (messageHistory.Count > 500) messageHistory.RemoveAt(0);
        }

        private void ShowMessageHistory()
        {
            if (messageHistory.Count == 0)
            {
                Say(L.T("Još nema poruka.", "No messages yet."));
                return;
            }
            // The history is reversed in a copy, so the stored list stays oldest-first while the
            // dialog shows the newest first.
            var list = new List<string>(messageHistory);
            list.Reverse();
            Dialogs.ShowText(this, L.T("Povijest poruka", "Message history"),
                L.T("Poruke programa, najnovija prva (", "Program messages, newest first (") + list.Count + "):\n\n" +
                string.Join("\n", list) + "\n\n" +
                L.T("Escape zatvara prozor.", "Escape closes the window."),
                settings.FontSize);
        }

        // Remembers the message and speaks it through the text field that has the focus.
        private void Say(string message)
        {
            Remember(message);
            if (output.Focused) output.Say(message);
            else if (input.Focused) input.Say(message);
            else editor.Say(message);
        }

        // Runs an action once after a pause. Used so that a screen reader's own
        // announcement has finished before the next message is spoken.
        private void Later(int milliseconds, Action action)
        {
            // A one-shot Windows Forms timer ticks on the UI thread. It stops and disposes itself
            // on the first tick and skips the action if the window has closed meanwhile.
            var timer = new System.Windows.Forms.Timer { Interval = milliseconds };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                timer.Dispose();
                if (!IsDisposed) action();
            };
            timer.Start();
        }

        // Worker threads call in here; after the window is closed they must not.
        private void UI(Action action)
        {
            // BeginInvoke posts the action without waiting. If the handle is destroyed between the
            // check and the call, the resulting InvalidOperationException is ignored.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        private void SetState(string text)
        {
            // The accessible name mirrors the text so a screen reader reports the same state as
            // the one shown.
            stateLabel.Text = text;
            stateLabel.AccessibleName = text;
        }

        // ---- Python ------------------------------------------------------------------------

        private void FindPythonInBackground()
        {
            // The preferred path is copied before the task starts, so the worker thread does not
            // read settings.
            var preferred = settings.PythonPath;
            Task.Run(() => PythonLocator.Find(preferred)).ContinueWith(t => UI(() =>
            {
                // A search that throws or is cancelled counts as no Python found.
                python = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                pythonSearchDone = true;
                // A Python found somewhere other than the stored path is saved, so the next start
                // tries it first.
                if (python != null && settings.PythonPath != python.Executable)
                {
                    settings.PythonPath = python.Executable;
                    settings.Save();
                }
                pythonLabel.Text = python != null ? "Python " + python.Version : L.T("Python nije pronađen", "Python not found");
                pythonLabel.AccessibleName = pythonLabel.Text;
            }));
        }

        private string PythonDescription()
        {
            return python == null
                ? L.T("Python nije pronađen.", "Python was not found.")
                : "Python " + python.Version + ": " + python.Executable;
        }

        // Returns true when a working Python is available; otherwise offers to
        // download one or to point at an existing python.exe.
        private bool EnsurePython()
        {
            // Shortcut: once Python is known, no search or dialog happens.
            if (python != null) return true;
            if (!pythonSearchDone)
            {
                // The background search has not answered yet, so this searches synchronously on
                // the UI thread instead of waiting.
                python = PythonLocator.Find(settings.PythonPath);
                pythonSearchDone = true;
                if (python != null) { pythonLabel.Text = pythonLabel.AccessibleName = "Python " + python.Version; return true; }
            }
            var answer = Dialogs.Message(this,
                L.T("Python nije pronađen na ovom računalu. Za pokretanje, provjeru i otklanjanje grešaka potreban je Python 3.\n\n" +
                    "Da: otvori stranicu python.org za preuzimanje (pri instalaciji označi \"Add python.exe to PATH\").\n" +
                    "Ne: ručno odaberi python.exe.\nOdustani: zatvori ovu poruku.",
                    "Python was not found on this computer. Running, checking and debugging need Python 3.\n\n" +
                    "Yes: open python.org to download it (tick \"Add python.exe to PATH\" while installing).\n" +
                    "No: choose python.exe yourself.\nCancel: close this message."),
                AppInfo.Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            // Yes only opens the download page and still returns false; No lets the person pick
            // python.exe; Cancel does nothing.
            if (answer == DialogResult.Yes)
            {
                try { Process.Start(AppInfo.PythonDownload); } catch { }
            }
            else if (answer == DialogResult.No)
            {
                ChoosePython();
            }
            // True only if ChoosePython set a working Python after No.
            return python != null;
        }

        private void ChoosePython()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = L.T("Odaberi python.exe", "Choose python.exe");
                dialog.Filter = "python.exe|python.exe|" + L.T("Programi", "Programs") + " (*.exe)|*.exe";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A file that Probe does not accept is rejected with a message, and the Python in
                // use stays unchanged.
                var chosen = PythonLocator.Probe(dialog.FileName, null);
                if (chosen == null)
                {
                    Dialogs.Message(this, L.T("Odabrana datoteka nije ispravan Python 3.", "The chosen file is not a working Python 3."), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                python = chosen;
                pythonSearchDone = true;
                settings.PythonPath = chosen.Executable;
                settings.Save();
                pythonLabel.Text = pythonLabel.AccessibleName = "Python " + chosen.Version;
                Say(L.T("Odabran Python ", "Using Python ") + chosen.Version);
            }
        }

        private void SwitchLanguage()
        {
            // Only the stored language changes; the message tells the person it takes effect after
            // a restart.
            settings.Language = L.Croatian ? "en" : "hr";
            settings.Save();
            Dialogs.Message(this, settings.Language == "hr"
                ? "Jezik će biti hrvatski nakon ponovnog pokretanja programa."
                : "The language will be English after you restart the program.", AppInfo.Name);
        }

        // ---- Files -------------------------------------------------------------------------

        private void NewDocument()
        {
            // loading is set around Clear so that emptying the editor does not mark the new
            // document as modified.
            loading = true;
            editor.Clear();
            loading = false;
            editor.ClearUndo();                    // a new document has nothing to undo
            currentPath = null;
            modified = false;
            // New documents are saved with CR LF line breaks until a file says otherwise.
            crlf = true;
            breakpoints.Clear();
            errors.Clear();
            errorIndex = -1;
            cachedText = null;
            lineCount = 1;
            UpdateTitle();
            lastLine = -1;
            UpdatePosition();
        }

        // Returns false if the person changes their mind about unsaved changes.
        private bool ConfirmDiscard()
        {
            // Returns true when the changes may be dropped: nothing was modified, the answer was
            // No, or Yes followed by a save that succeeded. A cancelled Save As dialog makes Save
            // return false, so the document stays.
            if (!modified) return true;
            var answer = Dialogs.Message(this, L.T("Spremiti promjene u ", "Save changes to ") + DisplayName + "?", AppInfo.Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return false;
            return answer == DialogResult.No || Save();
        }

        private void ChooseFile()
        {
            if (!ConfirmDiscard()) return;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "Python (*.py;*.pyw)|*.py;*.pyw|" + L.T("Sve datoteke", "All files") + " (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK) OpenFile(dialog.FileName);
            }
        }

        internal void OpenFile(string path)
        {
            try
            {
                // Read as UTF-8; ReadAllText still honours a byte order mark if the file has one.
                var text = File.ReadAllText(path, new UTF8Encoding(false));
                // CR LF is kept if the file contains any, or has no line break at all. A one-line
                // file without a newline therefore saves with CR LF, and a file with only LF keeps
                // LF.
                crlf = text.Contains("\r\n") || !text.Contains("\n");
                loading = true;
                // The editor holds single "\n" breaks, so indices in Code match the editor's
                // character positions used by LineStart and LineText.
                editor.Text = text.Replace("\r\n", "\n").Replace("\r", "\n");
                loading = false;
                currentPath = Path.GetFullPath(path);
                modified = false;
                breakpoints.Clear();
                errors.Clear();
                errorIndex = -1;
                cachedText = null;
                lineCount = LineCount;
                ApplyAppearance();                 // colours the new text
                editor.ClearUndo();                // opening is not something to undo
                editor.Select(0, 0);
                UpdateTitle();
                lastLine = -1;
                UpdatePosition();
                Say(L.T("Otvoreno: ", "Opened: ") + Path.GetFileName(path) + ", " + lineCount + L.T(" redaka", " lines"));
            }
            catch (Exception e)
            {
                // An exception after loading was set would otherwise leave every later edit
                // unmarked.
                loading = false;
                Dialogs.Message(this, e.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private bool Save()
        {
            if (currentPath != null) return SaveTo(currentPath, true);
            return SaveAs();
        }

        private bool SaveAs()
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "Python (*.py)|*.py|" + L.T("Sve datoteke", "All files") + " (*.*)|*.*";
                dialog.DefaultExt = "py";
                dialog.FileName = currentPath != null ? Path.GetFileName(currentPath) : "program.py";
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                return SaveTo(dialog.FileName, true);
            }
        }

        private bool SaveTo(string path, bool announce)
        {
            try
            {
                string text = Code;
                // Breaks are turned back into CR LF when the opened file used them; the file is
                // written as UTF-8 without a byte order mark.
                if (crlf) text = text.Replace("\n", "\r\n");
                File.WriteAllText(path, text, new UTF8Encoding(false));
                // After Save As the document now belongs to the new path.
                currentPath = Path.GetFullPath(path);
                modified = false;
                UpdateTitle();
                if (announce) Say(L.T("Spremljeno", "Saved"));
                return true;
            }
            catch (Exception e)
            {
                Dialogs.Message(this, e.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private string DisplayName { get { return currentPath == null ? L.T("Bez naslova", "Untitled") : Path.GetFileName(currentPath); } }

        private void UpdateTitle()
        {
            Text = (modified ? "*" : "") + DisplayName + " - " + AppInfo.Name;
            editor.Announcer.BaseName = L.T("Kod: ", "Code: ") + DisplayName;
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel keeps the window open when the person backs out of saving.
            if (!ConfirmDiscard()) { e.Cancel = true; return; }
            // true stops a running program or debugger without speaking.
            StopAll(true);
        }

        // ---- Editor: text, lines, positions --------------------------------------------------

        private string Code { get { return cachedText ?? (cachedText = editor.Text); } }
        /// <summary>
        /// 0-based line of the caret.
        /// </summary>
        private int CurrentLine { get { return editor.GetLineFromCharIndex(editor.SelectionStart); } }
        /// <summary>
        /// The line of the last character index plus one, so an empty text has 1 line.
        /// </summary>
        private int LineCount { get { return editor.GetLineFromCharIndex(editor.TextLength) + 1; } }
        /// <summary>
        /// GetFirstCharIndexFromLine gives -1 for a line past the end; that is clamped to 0.
        /// </summary>
        private int LineStart(int line) { return Math.Max(0, editor.GetFirstCharIndexFromLine(line)); }
        /// <summary>
        /// Caret column counted from 1: a caret at the start of a line is position 1.
        /// </summary>
        private int Position { get { return editor.SelectionStart - LineStart(CurrentLine) + 1; } }   // 1-based, in characters
        private string IndentUnit { get { return new string(' ', settings.IndentSize); } }

        private string LineText(int line)
        {
            var code = Code;
            int start = LineStart(line);
            if (start >= code.Length) return "";
            int end = code.IndexOf('\n', start);
            if (end < 0) end = code.Length;
            return code.Substring(start, end - start);
        }

        private static string Leading(string line) => Indenter.Leading(line);

        private string DescribeIndent(string leading)
        {
            // Describes leading whitespace, counting every non-space as a tab: four spaces give
            // "indent 4", two tabs "indent 2 tab", and a space plus a tab is reported as mixed.
            int spaces = leading.Count(c => c == ' '), tabs = leading.Length - spaces;
            if (leading.Length == 0) return L.T("bez uvlake", "no indent");
            if (tabs == 0) return L.T("uvlaka ", "indent ") + spaces;
            if (spaces == 0) return L.T("uvlaka ", "indent ") + tabs + L.T(" tab", " tab");
            return L.T("miješana uvlaka, ", "mixed indent, ") + spaces + L.T(" razmaka i ", " spaces and ") + tabs + L.T(" tab", " tab");
        }

        // ---- Typing -----------------------------------------------------------------------

        private void EditorTextChanged(object sender, EventArgs e)
        {
            // The counts are updated even while loading, so lineCount always matches the text
            // before the next edit. A paste that adds three lines gives delta 3.
            cachedText = null;
            int lines = LineCount, delta = lines - lineCount;
            lineCount = lines;
            if (loading) return;
            if (!modified) { modified = true; UpdateTitle(); }
            if (delta != 0) ShiftMarks(delta);
            UpdatePosition();
        }

        // Breakpoints and recorded errors follow the lines: adding or removing lines before
        // them moves them, and breakpoints on removed lines are dropped.
        private void ShiftMarks(int delta)
        {
            int first = CurrentLine + 1;                       // editing starts on this line
            int from = delta > 0 ? first - delta : first;
            var moved = new List<int>();
            foreach (int line in breakpoints)
            {
                if (line <= from) moved.Add(line);
                else if (delta >= 0 || line > from - delta) moved.Add(line + delta);
            }
            breakpoints.Clear();
            foreach (int line in moved) breakpoints.Add(line);
            foreach (var error in errors)
                if (IsOurFile(error.File) && error.Line > from) error.Line = Math.Max(from, error.Line + delta);
        }

        // ---- Keys that belong to writing ---------------------------------------------------

        // Enter, Tab, Backspace and Shift+Insert get the editor's own handling.
        private void EditorKeyDown(object sender, KeyEventArgs e)
        {
            // Only a plain Enter is taken over; Enter with Ctrl, Alt or Shift keeps the editor's
            // own behaviour.
            if (e.KeyCode == Keys.Enter && !e.Control && !e.Alt && !e.Shift)
            {
                // SuppressKeyPress stops the key's character from also reaching the editor.
                e.Handled = e.SuppressKeyPress = true;
                NewLineWithIndent();
                return;
            }
            if (e.KeyCode == Keys.Tab && !e.Control && !e.Alt)
            {
                e.Handled = e.SuppressKeyPress = true;
                // Shift+Tab, or Tab over a selection that spans lines, indents or dedents whole
                // lines; otherwise Tab inserts spaces.
                if (e.Shift || editor.SelectedText.Contains("\n"))
                {
                    IndentSelection(!e.Shift);
                    return;
                }
                InsertIndent();
                return;
            }
            // Only without a selection; when SmartBackspace returns false, the key goes on to the
            // editor's ordinary backspace.
            if (e.KeyCode == Keys.Back && !e.Control && !e.Alt && editor.SelectionLength == 0 && SmartBackspace())
            {
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // Shift+Insert pastes plain text, like Ctrl+V.
            if (e.KeyCode == Keys.Insert && e.Shift && !e.Control)
            {
                e.Handled = e.SuppressKeyPress = true;
                PastePlain();
            }
        }

        // Pastes the clipboard text as plain text, with every line break made a single newline.
        private void PastePlain()
        {
            try
            {
                // Reading a clipboard that another program holds can throw; the paste is then
                // skipped without a message.
                if (Clipboard.ContainsText())
                    editor.SelectedText = Clipboard.GetText().Replace("\r\n", "\n").Replace("\r", "\n");
            }
            catch { }
        }

        // Reading the line is done here, once the caret has actually moved: the line
        // before, the new line, its indentation, breakpoint and error (like PyCharm).
        private void EditorKeyUp(KeyEventArgs e)
        {
            // A new line gets the full reading; otherwise only the status position is updated.
            if (CurrentLine != lastLine) CheckLine(false);
            else
            {
                UpdatePosition();
                // Moving beside a line does not announce the line, but left and right must
                // still say the position, because column is here all there is.
                bool column = e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Home || e.KeyCode == Keys.End;
                if (column && settings.AnnouncePosition && editor.Focused) editor.Say(L.T("pozicija ", "position ") + Position);
            }
        }

        // Enter: keep the indentation of the line that was left, bump it after a line
        // ending with ':', and when completing an empty indented line, take the
        // indentation away (the way the Python console does when a block ends).
        private void NewLineWithIndent()
        {
            // In flat typing mode Enter inserts a bare newline, so every line starts at column 0.
            if (settings.FlatTyping)
            {
                editor.SelectedText = "\n";          // no indentation, like pisanje bez uvlake
                return;
            }
            bool handled;
            // Indenter works out the indentation of the new line from the text and caret. When it
            // sets handled, the replacement starts at the current line's start instead of at the
            // caret.
            string indent = Indenter.NextIndent(Code, editor.SelectionStart, settings.IndentSize, out handled);
            if (handled)
            {
                // The text from the start of the line to the end of the selection is replaced.
                int lineStart = LineStart(CurrentLine);
                // The selection runs from the line start to the end of the old selection, so that
                // whole span is replaced by the newline and the indent.
                editor.Select(lineStart, editor.SelectionStart + editor.SelectionLength - lineStart);
            }
            editor.SelectedText = "\n" + indent;
        }

        // Tab at the end of leading spaces moves to the next multiple of the indent size,
        // the way the Python shell and PyCharm do, instead of a fixed four characters.
        private void InsertIndent()
        {
            // Pads to the next multiple of the indent size. With size 4, column 6 gets 2 spaces
            // and reaches 8, and column 8 gets 4 spaces.
            int line = CurrentLine, column = editor.SelectionStart - LineStart(line);
            editor.SelectedText = new string(' ', settings.IndentSize - column % settings.IndentSize);
        }

        // Backspace inside the indentation removes a full indent level (to the previous
        // multiple of the indent size) instead of a single character. Returns false when
        // it does not apply, so the editor does ordinary backspace.
        private bool SmartBackspace()
        {
            // Gives up at column 0 and when anything other than spaces comes before the caret.
            int line = CurrentLine, lineStart = LineStart(line);
            int column = editor.SelectionStart - lineStart;
            if (column <= 0) return false;
            string text = LineText(line);
            string before = text.Substring(0, Math.Min(column, text.Length));
            if (before.Length == 0 || before.Trim(' ').Length != 0) return false;
            // Removes back to the previous multiple of the indent size. With size 4, column 8
            // removes 4, column 6 removes 2, and column 1 removes 1.
            int remove = (column - 1) % settings.IndentSize + 1;
            editor.Select(editor.SelectionStart - remove, remove);
            editor.SelectedText = "";
            // Speaks the new indentation of the line, since the width changed by more than one
            // character.
            Say(DescribeIndent(Leading(LineText(CurrentLine))));
            return true;
        }

        // Tab / Shift+Tab over the selection (or the current line) adds/removes the
        // indent size at the start of each selected line, keeping the selection.
        // A line that the selection merely touches at its start is left out.
        private void IndentSelection(bool indent)
        {
            // The menu shortcuts reach here from any pane; only the code editor is changed.
            if (!editor.Focused) return;
            int firstLine = editor.GetLineFromCharIndex(editor.SelectionStart);
            int end = editor.SelectionStart + editor.SelectionLength;
            int lastLine = editor.GetLineFromCharIndex(end);
            // A selection that ends exactly at the start of a line, as Shift+Down from a line
            // start does, leaves that last line out.
            if (lastLine > firstLine && end == LineStart(lastLine)) lastLine--;
            int start = LineStart(firstLine);
            // stop ends before the last line's newline, so the line breaks stay outside the
            // replaced text.
            int stop = LineStart(lastLine) + LineText(lastLine).Length;
            var lines = new List<string>();
            for (int line = firstLine; line <= lastLine; line++)
            {
                string text = LineText(line);
                // When indenting several lines, blank lines stay untouched; a single blank line on
                // its own still gets the indent.
                if (indent)
                {
                    // Indenting an empty line adds spaces that Python then rejects.
                    lines.Add(text.Trim().Length == 0 && lastLine > firstLine ? text : IndentUnit + text);
                }
                else
                {
                    // Dedent takes off up to one indent size of leading spaces, or one tab if the
                    // line starts with a tab. With size 4, "  x" becomes "x".
                    int removed = 0;
                    while (removed < settings.IndentSize && removed < text.Length && text[removed] == ' ') removed++;
                    if (removed == 0 && text.StartsWith("\t")) removed = 1;
                    lines.Add(text.Substring(removed));
                }
            }
            editor.Select(start, stop - start);
            var replaced = string.Join("\n", lines);
            editor.SelectedText = replaced;
            // Several lines are selected again as a block; a single line puts the caret after its
            // indentation.
            if (lastLine > firstLine) editor.Select(start, replaced.Length);
            else editor.Select(start + Leading(lines[0]).Length, 0);
            // Stores the new width so the next CheckLine does not announce the same indentation
            // again.
            lastIndentColumns = Indenter.Columns(Leading(lines[0]));
            Say((lastLine > firstLine ? (lastLine - firstLine + 1) + L.T(" redaka, ", " lines, ") : "") + DescribeIndent(Leading(lines[0])));
        }

        // Indent all code by the rules ("# end" marks a block end, # kraj also works).
        private void ReindentAll()
        {
            // Focus goes to the editor so the Say at the end is spoken there.
            if (!editor.Focused) editor.Focus();
            // Reindent returns the new code with the counts of blocks, of "# end" lines with no
            // open block, and of blocks left open at the end.
            var result = Indenter.Reindent(Code, settings.IndentSize);
            var problems = new List<string>();
            if (result.ExtraEnds.Count > 0)
                problems.Add(L.T("Oznaka # kraj bez otvorenog bloka u retku ", "# end without an open block on line ") + string.Join(", ", result.ExtraEnds) + ".");
            if (result.OpenBlocks > 0)
                problems.Add(L.T("Do kraja datoteke bez oznake # kraj ostalo je blokova: ", "Blocks left open until the end of the file without # end: ") + result.OpenBlocks + ".");
            string message;
            // When nothing changed, the text is left alone, so no empty undo step is added.
            if (result.Code == Code) message = L.T("Uvlaka je već prema pravilima.", "The indentation already follows the rules.");
            else
            {
                // false keeps the breakpoints.
                ReplaceAll(result.Code, false);
                message = L.T("Kod je uvučen. Blokova: ", "The code is indented. Blocks: ") + result.Blocks + ".";
            }
            Say(message + (problems.Count > 0 ? " " + string.Join(" ", problems) : ""));
        }

        // Replaces the whole text as one edit, so Ctrl+Z can bring back what was there
        // before, and puts the caret back on the line where the person was.
        private void ReplaceAll(string code, bool linesMove)
        {
            // Replaces the whole text with code, keeps the caret line where it can, and clears the
            // errors. linesMove says the line numbers no longer match, so the breakpoints are
            // removed, including those set in a running debugger.
            int line = CurrentLine;
            if (linesMove)
            {
                // The lines move, so the breakpoints go, also in the running program.
                if (debug != null)
                    foreach (int oldLine in breakpoints) debug.Silent("clear " + debug.Script + ":" + oldLine);
                // Each removal is sent to the debugger as a pdb "clear file:line" command before
                // the local set is emptied.
                breakpoints.Clear();
            }
            bool previousLoading = loading;
            // loading keeps EditorTextChanged from shifting marks for the whole replacement; the
            // previous value is put back afterwards.
            loading = true;
            editor.Select(0, editor.TextLength);
            editor.SelectedText = code;
            loading = previousLoading;
            cachedText = null;
            lineCount = LineCount;
            // loading suppressed the usual modified marking, so it is done here.
            if (!modified) { modified = true; UpdateTitle(); }
            // The recorded line numbers of errors may no longer fit the new text.
            ClearErrors();
            // If the text got shorter, the caret goes to its last line.
            line = Math.Min(line, LineCount - 1);
            // The caret goes after the indentation of that line, where the code starts.
            editor.Select(LineStart(line) + Leading(LineText(line)).Length, 0);
            lastLine = line;
            lastIndentColumns = Indenter.Columns(Leading(LineText(line)));
            UpdatePosition();
        }

        // Ctrl+Shift+R: flatten the code and add "# kraj" after every block.
        private void FlattenAll()
        {
            if (!editor.Focused) editor.Focus();
            // The end marker is "# kraj" or "# end" depending on the interface language.
            string flat = Indenter.Flatten(Code, L.T("# kraj", "# end"));
            if (flat == Code) { Say(L.T("Kod je već izravnan.", "The code is already flat.")); return; }
            // Counted before ReplaceAll clears the breakpoints, so the message can say whether any
            // were removed.
            int breakpointCount = breakpoints.Count;
            ReplaceAll(flat, true);
            Say(L.T("Kod je izravnan, a kraj svakog bloka označen je s # kraj. Ctrl+Shift+I ga ponovno uvlači.",
                    "The code is flat and the end of every block is marked with # end. Ctrl+Shift+I indents it again.") +
                (breakpointCount > 0 ? L.T(" Točke prekida su uklonjene jer su se retci pomaknuli.", " Breakpoints were removed because the lines moved.") : ""));
        }

        // Ctrl+K or Ctrl+/: comment or uncomment the selected lines (toggles).
        private void ToggleComment()
        {
            if (!editor.Focused) return;
            int firstLine = editor.GetLineFromCharIndex(editor.SelectionStart);
            int end = editor.SelectionStart + editor.SelectionLength;
            int lastLine = editor.GetLineFromCharIndex(end);
            // Same rule as IndentSelection: a selection ending at the start of a line leaves that
            // line out.
            if (lastLine > firstLine && end == LineStart(lastLine)) lastLine--;
            var originals = new List<string>();
            for (int line = firstLine; line <= lastLine; line++) originals.Add(LineText(line));
            // Uncomments only when every non-blank line starts with "#". A selection of blank
            // lines alone also takes this path, and those lines stay unchanged.
            bool uncomment = originals.Where(t => t.Trim().Length > 0).All(t => t.TrimStart().StartsWith("#"));
            var result = new List<string>();
            foreach (var text in originals)
            {
                string leading = Leading(text), rest = text.Substring(leading.Length);
                // Blank lines stay as they are. Uncommenting removes "# " or a bare "#", so "
                // #x" becomes "    x". Commenting turns "    x = 1" into "    # x = 1".
                if (rest.Length == 0) result.Add(text);
                else if (uncomment) result.Add(leading + (rest.StartsWith("# ") ? rest.Substring(2) : rest.Substring(1)));
                else result.Add(leading + "# " + rest);
            }
            int start = LineStart(firstLine);
            int stop = LineStart(lastLine) + LineText(lastLine).Length;
            editor.Select(start, stop - start);
            var replaced = string.Join("\n", result);
            editor.SelectedText = replaced;
            // The whole changed block stays selected, so the command can be repeated to switch it
            // back.
            editor.Select(start, replaced.Length);
            Say(uncomment ? L.T("Komentar uklonjen", "Uncommented") : L.T("Zakomentirano", "Commented"));
        }

        private void UpdatePosition()
        {
            var text = L.T("Redak ", "Line ") + (CurrentLine + 1) + L.T(", pozicija ", ", position ") + Position;
            positionLabel.Text = text;
            positionLabel.AccessibleName = text;
        }

        // Line changes: line, position, indentation, breakpoint, current execution
        // position and error (like PyCharm reading the caret line).
        private void CheckLine(bool force)
        {
            // The status bar is updated on every call, even when nothing is spoken.
            UpdatePosition();
            int line = CurrentLine;
            // Without force, a caret that stays on the same line is not read again.
            if (line == lastLine && !force) return;
            lastLine = line;
            string leadingText = Leading(LineText(line));
            int columns = Indenter.Columns(leadingText);
            var parts = new List<string>();
            // ErrorOnLine takes a 1-based number. "error" is added first, so it is heard before
            // the line number.
            var error = ErrorOnLine(line + 1);
            if (error != null) parts.Add(L.T("greška", "error"));
            if (settings.AnnounceLine) parts.Add(L.T("redak ", "line ") + (line + 1));
            if (settings.AnnouncePosition) parts.Add(L.T("pozicija ", "position ") + Position);
            if (debugLine == line) parts.Add(L.T("ovdje je izvršavanje", "execution is here"));
            if (breakpoints.Contains(line + 1)) parts.Add(L.T("točka prekida", "breakpoint"));
            bool speech = settings.Indent == IndentReport.Speech || settings.Indent == IndentReport.SpeechAndTones;
            bool tones = settings.Indent == IndentReport.Tones || settings.Indent == IndentReport.SpeechAndTones;
            if (speech)
            {
                // Indentation is spoken only when its width changed since the last reading, or
                // when force asks for it.
                if (columns != lastIndentColumns || force) parts.Add(DescribeIndent(leadingText));
            }
            // The first argument rises by 90 per indentation level from 260 and stops at level 20:
            // with indent size 4, eight columns is level 2 and gives 440. The second argument is
            // 45.
            if (tones) Tones.Play(260 + Math.Min(20, columns / Math.Max(1, settings.IndentSize)) * 90, 45);
            if (error != null) parts.Add(error.Message);
            // Stored even when speech is off, so turning speech on compares against the current
            // line.
            lastIndentColumns = columns;
            // Nothing is spoken when focus has left the editor, for example after a debugger stop
            // moved it.
            if (parts.Count > 0 && editor.Focused) editor.Say(string.Join(", ", parts));
        }

        // Ctrl+I: read the line information on demand.
        private void ReadLineInfo()
        {
            int line = CurrentLine;
            var parts = new List<string>
            {
                L.T("Redak ", "Line ") + (line + 1) + L.T(" od ", " of ") + LineCount,
                L.T("pozicija ", "position ") + Position,
                DescribeIndent(Leading(LineText(line)))
            };
            if (breakpoints.Contains(line + 1)) parts.Add(L.T("točka prekida", "breakpoint"));
            if (debugLine == line) parts.Add(L.T("ovdje je izvršavanje", "execution is here"));
            var error = ErrorOnLine(line + 1);
            if (error != null) parts.Add(L.T("greška: ", "error: ") + error.Message);
            Say(string.Join(", ", parts));
        }

        private void GoToLine(int line, int column, bool focus)
        {
            // line is 1-based and kept within the document; column is 0-based and kept within that
            // line's length.
            line = Math.Max(1, Math.Min(LineCount, line));
            int start = LineStart(line - 1), length = LineText(line - 1).Length;
            editor.Select(start + Math.Max(0, Math.Min(length, column)), 0);
            editor.ScrollToCaret();
            if (focus && !editor.Focused) editor.Focus();
            // The caller announces the place itself, so lastLine and the width are set here to
            // stop the next key-up from reading it again.
            lastLine = line - 1;
            lastIndentColumns = Indenter.Columns(Leading(LineText(line - 1)));
            UpdatePosition();
        }

        private void GoToLinePrompt()
        {
            var answer = Dialogs.Ask(this, L.T("Idi na redak", "Go to line"),
                L.T("Broj retka (1 – ", "Line number (1 – ") + LineCount + "):", (CurrentLine + 1).ToString());
            int line;
            // A cancel or text that is not a number does nothing.
            if (answer == null || !int.TryParse(answer.Trim(), out line)) return;
            // The caret goes after the indentation of the target line.
            GoToLine(line, Leading(LineText(Math.Max(0, Math.Min(LineCount, line) - 1))).Length, true);
            Later(150, () => Say(L.T("Redak ", "Line ") + (CurrentLine + 1) + ": " + LineText(CurrentLine).Trim()));
        }

        private void Find()
        {
            // The previous search text, or else the current selection, is offered as the default.
            var answer = Dialogs.Ask(this, L.T("Traži", "Find"), L.T("Traži tekst:", "Find text:"),
                findText ?? editor.SelectedText);
            if (string.IsNullOrEmpty(answer)) return;
            findText = answer;
            FindNext(true);
        }

        private void FindNext(bool forward)
        {
            // With nothing to search for yet, F3 opens the Find prompt first.
            if (string.IsNullOrEmpty(findText)) { Find(); return; }
            var code = Code;
            int index;
            bool wrapped = false;
            if (forward)
            {
                // The search starts after the current match, or one past the caret when nothing is
                // selected, so repeated F3 moves on. A selection at 10 of length 3 searches from
                // 13.
                int from = Math.Min(code.Length, editor.SelectionStart + Math.Max(1, editor.SelectionLength));
                index = code.IndexOf(findText, from, StringComparison.CurrentCultureIgnoreCase);
                // Nothing after the caret wraps around to the start of the text, which the
                // announcement mentions.
                if (index < 0) { index = code.IndexOf(findText, 0, StringComparison.CurrentCultureIgnoreCase); wrapped = true; }
            }
            else
            {
                // Backwards search looks at text before the selection start, wrapping to the end
                // of the text when nothing is found there.
                int until = editor.SelectionStart - 1;
                index = until >= 0 ? code.LastIndexOf(findText, until, StringComparison.CurrentCultureIgnoreCase) : -1;
                if (index < 0 && code.Length > 0) { index = code.LastIndexOf(findText, code.Length - 1, StringComparison.CurrentCultureIgnoreCase); wrapped = true; }
            }
            // Matching ignores case in the current culture; when there is no match anywhere, the
            // message is spoken after 100 ms.
            if (index < 0) { Later(100, () => Say(L.T("Nije pronađeno: ", "Not found: ") + findText)); return; }
            editor.Focus();
            editor.Select(index, findText.Length);
            editor.ScrollToCaret();
            int line = editor.GetLineFromCharIndex(index);
            // Marks the found line as read, since the delayed message reads it.
            lastLine = line;
            UpdatePosition();
            Later(150, () => Say((wrapped ? (forward ? L.T("Od početka. ", "From the top. ") : L.T("Od kraja. ", "From the end. ")) : "") + L.T("Redak ", "Line ") + (line + 1) + ": " + LineText(line).Trim()));
        }

        // ---- Program input and output ---------------------------------------------------------

        // Appends program output with Windows line breaks, keeping the reader's place
        // when the output has the focus.
        private void AppendOutput(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Breaks become CR LF because a multiline TextBox shows only CR LF as a line break.
            text = text.Replace("\r", "").Replace("\n", "\r\n");
            bool focused = output.Focused;
            int selection = output.SelectionStart, selectionLength = output.SelectionLength;
            // Past 3,000,000 characters only the last 2,000,000 are kept, so trimming happens in
            // steps of about a million, not on every append.
            if (output.TextLength > 3000000)
            {
                // Keep only the end of very long output.
                output.Text = output.Text.Substring(output.TextLength - 2000000);
                // After trimming, the old caret offset no longer points to the same text, so the
                // reader goes to the start.
                selection = 0; selectionLength = 0;
            }
            output.AppendText(text);
            // The reader's own caret and selection are put back, so new output does not move
            // someone who is reading.
            if (focused) { output.Select(selection, selectionLength); output.ScrollToCaret(); }
            lastOutputTime = DateTime.UtcNow;
            // Tracks the unfinished last line across chunks. "Name: " gives "Name: ". A following
            // "x" without a newline gives "Name: x". A chunk ending in a newline clears it.
            lastOutputPartial = !text.EndsWith("\n");
            int newline = text.LastIndexOf('\n');
            lastPartialLine = lastOutputPartial
                ? (newline >= 0 ? text.Substring(newline + 1) : lastPartialLine + text)
                : "";
            // New output re-arms the input prompt announcement.
            waitingAnnounced = false;
        }

        // Collects what the program prints (errors apart) and shows it in the output.
        private void ProgramText(string text, bool error)
        {
            // stderr and stdout are kept apart for the traceback and the summary, but both are
            // shown in the output.
            if (error) runErrors.Append(text); else programOutput.Append(text);
            AppendOutput(text);
        }

        // Timer tick: when the running program sits on a partial output line (the usual
        // "input()" prompt) and nothing new arrives for a short while, move to the input
        // field and say what is waiting.
        private void IdleTick()
        {
            if (debug != null) debug.FlushIdle(TimeSpan.FromMilliseconds(450));
            // Counts as running when the plain program is alive, or when the debug session is
            // neither at its prompt nor ended.
            bool running = (runProcess != null && runProcess.Running) || (debug != null && !debug.AtPrompt && !debug.HasEnded);
            // For example, a program that prints "Age? " and waits: once 600 ms pass without
            // output, the next tick, at most 250 ms later, moves focus to the input field once.
            if (running && lastOutputPartial && !waitingAnnounced && DateTime.UtcNow - lastOutputTime > TimeSpan.FromMilliseconds(600))
            {
                waitingAnnounced = true;
                // The unfinished line, trimmed, is read as the question the program asked.
                var prompt = lastPartialLine.Trim();
                // Someone reading the output when input is needed goes back there once
                // the answer has been sent.
                if (output.Focused) { returnToOutput = true; outputCaret = output.SelectionStart; }
                // Focus moves before the message, which is delayed so the screen reader's
                // announcement of the input field comes first.
                input.Focus();
                string waiting = L.T("Program čeka unos", "The program is waiting for input") +
                    (prompt.Length > 0 ? ": " + prompt : "") + ". " + L.T("Upiši i pritisni Enter.", "Type and press Enter.");
                Remember(waiting);
                Later(350, () => input.Say(waiting));
            }
        }

        // Sends the text of the input field to whatever is waiting for it (program or debugger).
        private void SendInput()
        {
            var answer = input.Text;
            // The answer goes to the plain program's input, or else to the debug session; with
            // neither running, it is not sent.
            if (runProcess != null && runProcess.Running) runProcess.WriteLine(answer);
            else if (debug != null && !debug.HasEnded) debug.SendInput(answer);
            else { Say(L.T("Nijedan program ne radi.", "No program is running.")); return; }
            // The answer is echoed into the output, so the transcript shows what was typed after
            // the prompt.
            AppendOutput(answer + "\n");
            input.Clear();
            waitingAnnounced = false;
            // The prompt line has been answered, so IdleTick waits for new partial output before
            // announcing again.
            lastOutputPartial = false;
            // Focus returns to the output only if IdleTick took it from there, and the caret goes
            // back to where the reader was.
            if (returnToOutput)
            {
                returnToOutput = false;
                output.Focus();
                output.Select(Math.Min(outputCaret, output.TextLength), 0);
                output.ScrollToCaret();
            }
        }

        private void InputKeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends the line; Escape returns to the code.
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = e.SuppressKeyPress = true;
                SendInput();
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = e.SuppressKeyPress = true;
                editor.Focus();
            }
        }

        // Enter on a program output line that names the file and line jumps there.
        private void OutputKeyDown(object sender, KeyEventArgs e)
        {
            // Escape in the output returns to the code; other keys except Enter keep the text
            // box's own behaviour.
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = e.SuppressKeyPress = true;
                editor.Focus();
                return;
            }
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = e.SuppressKeyPress = true;
            // The caret's line in the output is used; a caret past the last line gives an empty
            // text.
            int lineNumber = output.GetLineFromCharIndex(output.SelectionStart);
            string text = lineNumber < output.Lines.Length ? output.Lines[lineNumber] : "";
            var match = Regex.Match(text, "File \"(?<file>[^\"]+)\", line (?<line>\\d+)");
            // Otherwise it matches the pdb location lines such as "> C:\x\a.py(12)<module>()".
            if (!match.Success) match = Regex.Match(text, "^> (?<file>.+?)\\((?<line>\\d+)\\)");
            if (!match.Success) { Say(L.T("U ovom retku nema mjesta u kodu.", "This line does not point to the code.")); return; }
            int target = int.Parse(match.Groups["line"].Value);
            // Only lines in the open document move the caret; a line in another file is just
            // named.
            if (IsOurFile(match.Groups["file"].Value))
            {
                GoToLine(target, Leading(LineText(Math.Max(0, target - 1))).Length, true);
                Later(150, () => Say(L.T("Redak ", "Line ") + target + ": " + LineText(target - 1).Trim()));
            }
            else Say(Path.GetFileName(match.Groups["file"].Value) + L.T(", redak ", ", line ") + target + L.T(" (druga datoteka)", " (another file)"));
        }

        // Cycles focus: code → output → input → code.
        private void SwitchPane()
        {
            // Any other focus, such as the Send button, goes back to the code.
            if (editor.Focused) output.Focus();
            else if (output.Focused) input.Focus();
            else editor.Focus();
        }

        // ---- Errors ---------------------------------------------------------------------

        private void ClearErrors()
        {
            // Recolours only if red lines were shown, which avoids an edit pass when there was
            // nothing to clear.
            bool wasThere = errors.Count > 0;
            errors.Clear();
            errorIndex = -1;
            // errorIndex goes back to -1, so the next F8 starts at the first error.
            if (wasThere) Recolor();
        }

        private void SetErrors(IEnumerable<CodeError> list)
        {
            // Replaces the list, resets the F8 position and recolours at once.
            errors.Clear();
            errors.AddRange(list);
            errorIndex = -1;
            Recolor();
        }

        private CodeError ErrorOnLine(int line)
        {
            // Finds the first error of the open document on a 1-based line.
            return errors.FirstOrDefault(e => e.Line == line && IsOurFile(e.File));
        }

        /// <summary>
        /// Matches the script being run, which for an unsaved document is the temporary copy, or
        /// the open file itself.
        /// </summary>
        private bool IsOurFile(string file) => PythonTools.SamePath(file, runScript ?? currentPath) || PythonTools.SamePath(file, currentPath);

        private string ErrorKind(CodeError error)
        {
            // "syntax" and "debug" get their own titles; any other Kind is described as a run-time
            // error.
            switch (error.Kind)
            {
                case "syntax": return L.T("Sintaksna greška (pronađena pri provjeri, prije pokretanja)", "Syntax error (found by the check, before running)");
                case "debug": return L.T("Iznimka tijekom otklanjanja grešaka", "Exception while debugging");
                default: return L.T("Greška pri izvođenju programa", "Error while the program ran");
            }
        }

        private string DescribeError(CodeError error)
        {
            var text = new StringBuilder();
            text.AppendLine(ErrorKind(error));
            // Errors in the open document show its display name instead of the path of the file
            // that ran, such as a temporary copy.
            text.AppendLine(L.T("Datoteka: ", "File: ") + (IsOurFile(error.File) ? DisplayName : error.File));
            text.AppendLine(L.T("Redak: ", "Line: ") + error.Line + (error.Column > 0 ? L.T(", pozicija: ", ", position: ") + error.Column : ""));
            text.AppendLine(L.T("Poruka: ", "Message: ") + error.Message);
            // The code line is quoted only when it belongs to the open document and still exists.
            if (IsOurFile(error.File) && error.Line >= 1 && error.Line <= LineCount)
            {
                string line = LineText(error.Line - 1);
                text.AppendLine();
                text.AppendLine(L.T("Kod u retku ", "Code on line ") + error.Line + ":");
                text.AppendLine(line);
                if (error.Column > 0)
                {
                    // Mark the column with a pointer under the line, keeping its tabs.
                    var pointer = new StringBuilder();
                    // The pointer copies tabs from the code line so the caret lines up under the
                    // 1-based column. Column 5 in "\tx = (" gives a tab, three spaces and "^".
                    for (int i = 0; i < Math.Min(error.Column - 1, line.Length); i++) pointer.Append(line[i] == '\t' ? '\t' : ' ');
                    text.AppendLine(pointer + "^ " + L.T("(pozicija ", "(position ") + error.Column + ")");
                }
            }
            // Details holds Python's full report when there is one.
            if (!string.IsNullOrEmpty(error.Details))
            {
                text.AppendLine();
                text.AppendLine(L.T("Cijeli ispis Pythona:", "Python's full report:"));
                text.AppendLine(error.Details);
            }
            return text.ToString();
        }

        // Shows one error (or the whole list) as a document, then puts the caret on the
        // chosen one of them in the code so closing the window drops the person at the
        // error.
        private void ShowErrors(IList<CodeError> list, int focusIndex)
        {
            // Builds one text for the dialog, numbering the errors when there is more than one.
            if (list.Count == 0) return;
            var text = new StringBuilder();
            if (list.Count > 1) text.AppendLine(L.T("Pronađeno grešaka: ", "Errors found: ") + list.Count).AppendLine();
            for (int i = 0; i < list.Count; i++)
            {
                if (list.Count > 1) text.AppendLine(L.T("Greška ", "Error ") + (i + 1) + L.T(" od ", " of ") + list.Count);
                text.AppendLine(DescribeError(list[i]));
            }
            text.Append(L.T("Escape zatvara ovaj prozor i vraća te u kod, na redak greške.", "Escape closes this window and returns you to the code, on the line with the error."));
            // The dialog is modal, so the caret move below happens only after it closes.
            Dialogs.ShowText(this, list.Count > 1 ? L.T("Popis grešaka", "Error list") : L.T("Greška u retku ", "Error on line ") + list[0].Line, text.ToString(), settings.FontSize);
            // focusIndex is clamped to the list, so a stale index still picks a real error.
            var target = list[Math.Max(0, Math.Min(focusIndex, list.Count - 1))];
            if (IsOurFile(target.File))
            {
                // A known 1-based column becomes a 0-based caret offset; without a column the
                // caret goes after the indentation.
                GoToLine(target.Line, target.Column > 0 ? target.Column - 1 : Leading(LineText(Math.Max(0, target.Line - 1))).Length, true);
                Later(250, () => Say(L.T("Greška, redak ", "Error, line ") + target.Line + L.T(", pozicija ", ", position ") + Position + ": " + LineText(target.Line - 1).Trim()));
            }
            else editor.Focus();
        }

        private void NextError(int step)
        {
            if (errors.Count == 0) { Say(L.T("Nema grešaka.", "No errors.")); return; }
            // Wraps in both directions: with 3 errors, step 1 from -1 gives 0, from 2 gives 0, and
            // step -1 from 0 gives 2.
            errorIndex = ((errorIndex + step) % errors.Count + errors.Count) % errors.Count;
            ShowErrors(new[] { errors[errorIndex] }, 0);
        }

        private void ShowAllErrors()
        {
            if (errors.Count == 0) { Say(L.T("Nema grešaka.", "No errors.")); return; }
            // The list opens with the caret placed on the error F8 last showed, or on the first
            // one.
            ShowErrors(errors, Math.Max(0, errorIndex));
        }

        // ---- Running and debugging --------------------------------------------------------------

        private bool Busy => (runProcess != null && runProcess.Running) || debug != null;

        // Saves the document and returns the script to run. Unsaved documents go to a
        // temporary folder so nothing extra appears next to the person's own files.
        private string PrepareScript()
        {
            // A saved document is saved silently before running; if that save fails, null means
            // nothing runs.
            if (currentPath != null)
            {
                if (modified && !SaveTo(currentPath, false)) return null;
                return runScript = currentPath;
            }
            // An unsaved document goes to "unsaved\program.py" under the data folder, overwritten
            // on every run.
            string folder = Path.Combine(AppInfo.DataFolder, "unsaved");
            Directory.CreateDirectory(folder);
            var script = Path.Combine(folder, "program.py");
            File.WriteAllText(script, Code, new UTF8Encoding(false));
            // runScript is remembered so IsOurFile also matches tracebacks that name the temporary
            // file.
            return runScript = script;
        }

        private void RunOrContinue()
        {
            // F5 during debugging means continue, not a second run.
            if (debug != null) { DebugMove("continue"); return; }
            if (Busy) { Say(L.T("Program već radi. Escape ga zaustavlja.", "The program is already running. Escape stops it.")); return; }
            // Every check happens before the output is cleared, so a refused run leaves the
            // previous output in place.
            if (!EnsurePython()) return;
            string script = PrepareScript();
            if (script == null) return;
            ClearErrors();
            output.Clear();
            runErrors.Clear();
            programOutput.Clear();
            stopping = false;
            lastOutputPartial = false;
            returnToOutput = false;
            // Focus goes to the output so the person hears the program from its first line.
            output.Focus();                    // start of the output, where the program begins
            AppendOutput(L.T("Pokrećem ", "Running ") + Path.GetFileName(script) + "\n");
            output.Select(0, 0);
            var process = new PythonProcess();
            // The handlers are attached before Start so early output is not missed; they run off
            // the UI thread and go through UI.
            process.Output += (text, error) => UI(() => ProgramText(text, error));
            process.Exited += code => UI(() => OnRunExited(process, code, script));
            try
            {
                // -u turns off Python's output buffering, so prompts appear as soon as they are
                // printed. The script's folder is the working directory, so relative file names
                // resolve next to it.
                process.Start(python.Executable, "-u " + PythonTools.Quote(script), Path.GetDirectoryName(script));
            }
            catch (Exception e)
            {
                Dialogs.Message(this, e.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Set only after a successful Start, so a failed start leaves no run recorded.
            runProcess = process;
            SetState(L.T("Program radi", "Program running"));
            // The reminder is spoken only if this same run is still going, so a program that ends
            // within 300 ms gets only its end message.
            Later(300, () =>
            {
                if (runProcess == process) Say(L.T("Program radi. Escape ga zaustavlja.", "The program is running. Escape stops it."));
            });
        }

        private void OnRunExited(PythonProcess process, int code, string script)
        {
            // An exit from a run that is no longer the current one is ignored.
            if (runProcess != process) return;
            runProcess = null;
            SetState(L.T("Spremno", "Ready"));
            AppendOutput("\n--- " + L.T("Završeno, izlazni kod ", "Finished, exit code ") + code + " ---\n");
            // The traceback is parsed only for a nonzero exit that was not caused by Stop.
            var error = code != 0 && !stopping ? PythonTools.ParseTraceback(runErrors.ToString(), script) : null;
            string message;
            if (stopping) message = L.T("Program je zaustavljen.", "The program was stopped.");
            else if (error != null)
            {
                SetErrors(new[] { error });
                message = L.T("Program je završio s greškom ", "The program ended with an error ") +
                    (IsOurFile(error.File) ? L.T("u retku ", "on line ") + error.Line : L.T("u datoteci ", "in file ") + Path.GetFileName(error.File) + L.T(", redak ", ", line ") + error.Line) +
                    ": " + error.Message + ". " + L.T("F8 prikazuje grešku.", "F8 shows the error.");
            }
            else message = code == 0 ? L.T("Program je završio.", "The program finished.") : L.T("Program je završio s kodom ", "The program ended with code ") + code + ".";
            // The output summary is added only for a clean finish and when that setting is on.
            if (settings.AnnounceOutput && error == null && !stopping) message += " " + SummarizeOutput();
            message += " " + L.T("Escape vraća u kod.", "Escape returns to the code.");
            stopping = false;
            Later(100, () => Say(message));
        }

        // Everything the program printed for this run, without the marker lines.
        private string SummarizeOutput()
        {
            // Reads only what the program printed: error text, start and end markers and echoed
            // input are not in programOutput.
            string text = programOutput.ToString().Replace("\r", "").TrimEnd('\n');
            string[] lines = text.Split('\n').Where(l => l.Length > 0).ToArray();
            if (lines.Length == 0) return L.T("Nema ispisa.", "No output.");
            string joined = string.Join("; ", lines);
            // Up to three non-empty lines totalling at most 200 characters are read in full, for
            // example "Output: 1; 2."; anything longer is reported as a line count.
            return joined.Length <= 200 && lines.Length <= 3
                ? L.T("Ispis: ", "Output: ") + joined + "."
                : lines.Length + L.T(" redaka ispisa.", " lines of output.");
        }

        // Run in a separate console window, input() works there.
        private void RunInConsole()
        {
            if (!EnsurePython()) return;
            string script = PrepareScript();
            if (script == null) return;
            // cmd /c runs Python, then echo and pause keep the console open until a key is
            // pressed; the whole command is in outer quotes.
            var arguments = "/c \"" + PythonTools.Quote(python.Executable) + " " + PythonTools.Quote(script) + " & echo. & pause\"";
            try
            {
                // The console process is not kept in runProcess, so Escape and Stop do not act on
                // it.
                Process.Start(new ProcessStartInfo("cmd.exe", arguments) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(script) });
            }
            catch (Exception e)
            {
                Dialogs.Message(this, e.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void StopAll()
        {
            StopAll(false);
        }

        private void StopAll(bool closing)
        {
            // Stops the plain run and the debugger. closing silences the messages while the window
            // closes.
            bool stopped = false;
            if (runProcess != null && runProcess.Running)
            {
                // stopping is set before Kill so OnRunExited reports a stop instead of parsing an
                // error.
                stopping = true;
                runProcess.Kill();
                stopped = true;
            }
            if (debug != null)
            {
                EndDebug();
                stopped = true;
                if (!closing) Say(L.T("Otklanjanje grešaka je zaustavljeno.", "Debugging stopped."));
            }
            else if (!stopped && !closing) Say(L.T("Nijedan program ne radi.", "No program is running."));
        }

        private void CheckSyntax()
        {
            if (!EnsurePython()) return;
            string script = PrepareScript();
            if (script == null) return;
            // The path is copied before the task starts, so the worker does not read the python
            // field.
            string pythonPath = python.Executable;
            SetState(L.T("Provjeravam…", "Checking…"));
            Task.Run(() => PythonTools.CheckSyntax(pythonPath, script)).ContinueWith(t => UI(() =>
            {
                SetState(L.T("Spremno", "Ready"));
                // A check that throws is reported by its innermost exception message.
                if (t.IsFaulted) { Say(L.T("Provjera nije uspjela: ", "The check failed: ") + t.Exception.GetBaseException().Message); return; }
                var error = t.Result;
                if (error == null) { ClearErrors(); Say(L.T("Nema sintaksnih grešaka.", "No syntax errors.")); return; }
                // Without a line number nothing can be placed on a line to read.
                if (error.Line < 1) error.Line = 1;
                // The error index is set to 0 so F8 after this moves on from the error just shown.
                SetErrors(new[] { error });
                errorIndex = 0;
                ShowErrors(errors, 0);
            }));
        }

        // F10 / F11: start debugging at the first line, or step one line.
        private void StartDebug(bool runToBreakpoint)
        {
            // Starts a pdb session on the saved script. runToBreakpoint runs on to the first
            // breakpoint; otherwise it stops at the first line.
            if (runProcess != null && runProcess.Running) { Say(L.T("Program već radi. Escape ga zaustavlja.", "The program is already running. Escape stops it.")); return; }
            if (!EnsurePython()) return;
            string script = PrepareScript();
            if (script == null) return;
            ClearErrors();
            output.Clear();
            runErrors.Clear();
            programOutput.Clear();
            lastOutputPartial = false;
            postMortem = false;
            debugEndAnnounced = false;
            AppendOutput(L.T("Otklanjanje grešaka: ", "Debugging: ") + Path.GetFileName(script) + "\n");
            var session = new PdbSession(script);
            // Each handler checks debug == session, so events from a session that has already
            // ended or been replaced are ignored.
            session.ProgramOutput += text => UI(() => { if (debug == session) ProgramText(text, false); });
            session.Stopped += stop => UI(() => { if (debug == session) OnDebugStop(stop); });
            session.Ended += code => UI(() => { if (debug == session) { EndDebug(); if (!debugEndAnnounced) Say(L.T("Otklanjanje grešaka je završilo.", "Debugging ended.")); } });
            // Assigned before Start, so events arriving during Start already pass the check; it is
            // reset to null if Start throws.
            debug = session;
            try
            {
                // The session gets a copy of the current breakpoint lines.
                session.Start(python.Executable, breakpoints.ToList(), runToBreakpoint);
            }
            catch (Exception e)
            {
                debug = null;
                Dialogs.Message(this, e.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            SetState(L.T("Otklanjanje grešaka", "Debugging"));
            Say(runToBreakpoint ? L.T("Pokrećem do točke prekida.", "Running to a breakpoint.") : L.T("Otklanjanje grešaka pokrenuto.", "Debugging started."));
        }

        private void DebugMove(string command)
        {
            // Without a session, "continue" starts a run to a breakpoint, "next" and "step" start
            // at the first line, and "return" only says debugging is off.
            if (debug == null)
            {
                if (command == "return") Say(L.T("Otklanjanje grešaka nije pokrenuto. F10 ga pokreće.", "Debugging is not running. F10 starts it."));
                else StartDebug(command == "continue");
                return;
            }
            // After an exception, only continue does something: it starts a fresh debug run.
            if (postMortem)
            {
                // After an exception, continuing starts a new run under the debugger,
                // this time stopping at breakpoints.
                if (command == "continue") { EndDebug(); StartDebug(true); return; }
                Say(L.T("Program je stao zbog iznimke. Pregledaj varijable (Ctrl+Shift+V) ili zaustavi (Shift+F5).", "The program stopped on an exception. Inspect variables (Ctrl+Shift+V) or stop (Shift+F5)."));
                return;
            }
            // Move refuses while the program is still running between stops.
            if (!debug.Move(command)) { Say(L.T("Program radi; pričekaj ili zaustavi sa Shift+F5.", "The program is running; wait or stop it with Shift+F5.")); return; }
            // The execution line is cleared until the next stop, so CheckLine does not report a
            // stale place.
            debugLine = -1;
            SetState(L.T("Program radi", "Program running"));
        }

        private void OnDebugStop(DebugStop stop)
        {
            // A finished program ends the session with its exit status and, if that setting is on,
            // the output summary.
            if (stop.Finished)
            {
                debugEndAnnounced = true;
                var message = L.T("Program je završio", "The program finished") + (stop.ExitStatus != 0 ? L.T(", izlazni kod ", ", exit code ") + stop.ExitStatus : "") + ". " + (settings.AnnounceOutput ? SummarizeOutput() : "");
                EndDebug();
                Later(100, () => Say(message));
                return;
            }
            SetState(L.T("Zaustavljeno", "Paused"));
            // Stops inside other files, such as library code, are reported but do not move the
            // caret.
            bool ours = IsOurFile(stop.File);
            if (stop.Exception)
            {
                // The exception is recorded as an error, so the line turns red and F8 can show it.
                postMortem = true;
                SetErrors(new[] { new CodeError { File = stop.File, Line = stop.Line, Kind = "debug", Message = stop.ExceptionText ?? L.T("iznimka", "exception") } });
            }
            if (ours)
            {
                debugLine = stop.Line - 1;
                GoToLine(stop.Line, Leading(LineText(Math.Max(0, stop.Line - 1))).Length, true);
            }
            string location = ours ? L.T("Redak ", "Line ") + stop.Line
                                   : Path.GetFileName(stop.File) + L.T(", redak ", ", line ") + stop.Line;
            // Module-level code names no function.
            string function = string.IsNullOrEmpty(stop.Function) || stop.Function == "<module>" ? "" : L.T(", funkcija ", ", function ") + stop.Function;
            string text;
            if (stop.Exception) text = L.T("Iznimka: ", "Exception: ") + (stop.ExceptionText ?? "") + ". " + location + function + ". " + L.T("F8 prikazuje grešku, Ctrl+Shift+V varijable, Shift+F5 zaustavlja.", "F8 shows the error, Ctrl+Shift+V variables, Shift+F5 stops.");
            else if (stop.Returning) text = L.T("Povratak iz funkcije ", "Returning from ") + stop.Function + (stop.ReturnValue != null ? L.T(", vrijednost ", ", value ") + stop.ReturnValue : "") + ". " + location;
            else text = location + function + ": " + (stop.Code ?? "").Trim();
            // Stops outside the document end with a hint that Shift+F11 steps back out.
            if (!ours) text += ". " + L.T("To nije tvoja datoteka; Shift+F11 vraća natrag.", "This is not your file; Shift+F11 returns.");
            // The caret move above already announced the line itself; speak the reason.
            Later(80, () => Say(text));
        }

        private void EndDebug()
        {
            // debug is cleared before Stop, so any Ended event that Stop causes fails the debug ==
            // session check and is not announced twice.
            var gone = debug;
            debug = null;
            if (gone != null) gone.Stop();
            debugLine = -1;
            postMortem = false;
            SetState(L.T("Spremno", "Ready"));
        }

        private bool RequirePause()
        {
            // Debugger queries need a session stopped at its prompt; each case is explained aloud.
            if (debug == null) { Say(L.T("Otklanjanje grešaka nije pokrenuto. F10 ga pokreće.", "Debugging is not running. F10 starts it.")); return false; }
            if (!debug.AtPrompt) { Say(L.T("Program radi; pričekaj da stane.", "The program is running; wait until it stops.")); return false; }
            return true;
        }

        private void ToggleBreakpoint()
        {
            int line = CurrentLine + 1;
            bool set = !breakpoints.Contains(line);
            if (set) breakpoints.Add(line); else breakpoints.Remove(line);
            // In a live session the change is also sent to pdb as "break" or "clear" with
            // script:line.
            if (debug != null) debug.Silent((set ? "break " : "clear ") + debug.Script + ":" + line);
            Say((set ? L.T("Točka prekida postavljena, redak ", "Breakpoint set, line ") : L.T("Točka prekida uklonjena, redak ", "Breakpoint removed, line ")) + line);
        }

        private void ClearBreakpoints()
        {
            // Each breakpoint is cleared in the live session before the local set is emptied.
            if (debug != null) foreach (int line in breakpoints) debug.Silent("clear " + debug.Script + ":" + line);
            int count = breakpoints.Count;
            breakpoints.Clear();
            Say(L.T("Uklonjeno točaka prekida: ", "Breakpoints removed: ") + count);
        }

        private void ListBreakpoints()
        {
            if (breakpoints.Count == 0) { Say(L.T("Nema točaka prekida.", "No breakpoints.")); return; }
            // The list dialog shows each line's trimmed code; Enter moves the caret to the chosen
            // line.
            var lines = breakpoints.ToList();
            int choice = Dialogs.Choose(this, L.T("Točke prekida", "Breakpoints"),
                L.T("Točke prekida (Enter vodi na redak):", "Breakpoints (Enter goes to the line):"),
                lines.Select(l => L.T("Redak ", "Line ") + l + ": " + LineText(l - 1).Trim()).ToList(), 0);
            if (choice >= 0) GoToLine(lines[choice], Leading(LineText(lines[choice] - 1)).Length, true);
        }

        private void ShowVariables()
        {
            if (!RequirePause()) return;
            // One print per variable keeps multi-line values (lists, dicts) in one field;
            // each value is limited so a huge structure cannot flood the window.
            debug.Query(PdbSession.LocalsCommand, answer => UI(() =>
            {
                // Each non-empty line of the answer is one variable.
                var lines = answer.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
                // A single "-" line counts as no variables.
                if (lines.Count == 0 || (lines.Count == 1 && lines[0] == "-")) { Say(L.T("Nema varijabli.", "No variables.")); return; }
                int choice = Dialogs.Choose(this, L.T("Varijable", "Variables"), L.T("Varijable (Enter kopira redak):", "Variables (Enter copies the line):"), lines, 0);
                if (choice >= 0)
                {
                    try { Clipboard.SetText(lines[choice]); Say(L.T("Kopirano", "Copied")); } catch { }
                }
            }));
        }

        private void EvaluateExpression()
        {
            if (!RequirePause()) return;
            var expression = Dialogs.Ask(this, L.T("Izračunaj izraz", "Evaluate expression"), L.T("Izraz:", "Expression:"), "");
            // The session may have ended while the prompt was open.
            if (string.IsNullOrWhiteSpace(expression) || debug == null) return;
            // pdb's "p" prints the value. Line breaks become spaces because each pdb command is
            // one line. The result goes to the output and is spoken.
            if (!debug.Query("p " + expression.Replace("\n", " "), answer => UI(() =>
            {
                var value = answer.Trim();
                AppendOutput(expression + " = " + value + "\n");
                Later(100, () => Say(expression + " = " + value));
            }))) Say(L.T("Program radi; pričekaj da stane.", "The program is running; wait until it stops."));
        }

        private void ShowStack()
        {
            if (!RequirePause()) return;
            debug.Query("where", answer => UI(() =>
            {
                // Frames run from the first call to the current one.
                var frames = PdbSession.ParseStack(answer);
                if (frames.Count == 0) { Say(L.T("Stog je prazan.", "The stack is empty.")); return; }
                // The list starts on the current frame, or on the first if none is marked.
                int active = Math.Max(0, frames.FindIndex(f => f.Current));
                var lines = frames.Select(f => (f.Function == "<module>" ? L.T("glavni program", "main program") : L.T("funkcija ", "function ") + f.Function) +
                    L.T(", redak ", ", line ") + f.Line + (IsOurFile(f.File) ? "" : " (" + Path.GetFileName(f.File) + ")") + (f.Current ? L.T(" – ovdje", " – here") : "")).ToList();
                // Choosing a frame moves the caret only when it is in the open document.
                int choice = Dialogs.Choose(this, L.T("Stog poziva", "Call stack"), L.T("Pozivi, od prvog do trenutnog (Enter vodi na redak):", "Calls, first to current (Enter goes to the line):"), lines, active);
                if (choice >= 0 && IsOurFile(frames[choice].File))
                    GoToLine(frames[choice].Line, Leading(LineText(frames[choice].Line - 1)).Length, true);
            }));
        }

        /// <summary>
        /// Rich edit and window messages used by SuspendUndo and Recolor to get the text document,
        /// save and restore scrolling, and pause redrawing.
        /// </summary>
        private const int EM_GETOLEINTERFACE = 0x043C;
        private const int EM_GETSCROLLPOS = 0x04DD;
        private const int EM_SETSCROLLPOS = 0x04DE;
        private const int WM_SETREDRAW = 0x000B;
        /// <summary>
        /// Values passed to the text document's Undo to switch undo recording off and back on.
        /// </summary>
        private const int UNDO_SUSPEND = -9999995;
        private const int UNDO_RESUME = -9999994;

        /// <summary>
        /// Three imports of SendMessage that differ in the lParam type: an out pointer for the
        /// interface, a Point for the scroll position, and a plain value.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessageOut(IntPtr window, int message, IntPtr wParam, out IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessagePoint(IntPtr window, int message, IntPtr wParam, ref Point lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        // ---- Help -----------------------------------------------------------------------

        private void ShowHelp()
        {
            // The help text is chosen by interface language; each version lists the shortcuts set
            // in BuildMenu and the keys handled in the key handlers.
            string help = L.T(
@"PYTHON EDITOR 1.0 – TIPKOVNIČKI PREČACI

Svaka naredba iz izbornika ima prečac; prečac piše i uz naredbu u izborniku.

Datoteka
  Ctrl+N  novo            Ctrl+O  otvori
  Ctrl+S  spremi          Ctrl+Shift+S  spremi kao
  Alt+F4  izlaz

Uređivanje
  Ctrl+Z / Ctrl+Y  poništi / ponovi
  Ctrl+X / Ctrl+C / Ctrl+V  izreži / kopiraj / zalijepi, Ctrl+A  odaberi sve
  Ctrl+F  traži, F3 / Shift+F3  traži sljedeće / prethodno
  Ctrl+G  idi na redak
  Tab ili Ctrl+]  uvuci, Shift+Tab ili Ctrl+[  izvuci retke
  Ctrl+K ili Ctrl+/  komentiraj / odkomentiraj retke
  Ctrl+I  pročitaj redak, poziciju, uvlaku, točku prekida i grešku

Uvlačenje kao u Python konzoli
  Enter zadržava uvlaku naredbe. Nakon retka koji završava dvotočkom (if,
  for, while, def, class, try, else...) uvlaka se poveća. Nakon return,
  pass, break, continue i raise smanji se. Unutar otvorene zagrade novi
  redak se poravna iza zagrade. Enter u praznom uvučenom retku završava
  blok i vraća uvlaku za jednu razinu, kao prazan redak u konzoli.

Pisanje bez uvlake
  Sav kod možeš pisati od početka retka, a kraj svakog bloka označiti
  retkom # kraj. Ctrl+Shift+I zatim uvuče sav kod prema pravilima
  Pythona: nakon dvotočke blok počinje, a # kraj ga završava. Retci elif,
  else, except i finally sami završavaju blok prije sebe, pa ispred njih
  ne piši # kraj. Retci # kraj ostaju u kodu kao komentari, pa se naredba
  može ponoviti.
  Ctrl+Shift+R radi obrnuto: makne uvlaku i doda # kraj na kraj svakog
  bloka. Alt+Shift+B: Enter uvijek počinje na početku retka.
  Primjer:
    for i in range(3):
    if i == 1:
    print(""jedan"")
    else:
    print(i)
    # kraj
    # kraj
    print(""gotovo"")

Čitanje redak po redak
  Kad prijeđeš u drugi redak (strelicama, tipkom Enter, Page Up/Down),
  čitač pročita redak, a program kaže broj retka, promjenu uvlake, točku
  prekida i redak koji se izvršava. U retku s greškom najprije kaže
  ""greška"", a redak je obojen crveno.
  Postavke: Alt+Shift+L  čitaj broj retka, Alt+Shift+P  čitaj poziciju
  (i pri kretanju lijevo-desno), Alt+Shift+1 do 4  najava uvlake
  (isključeno, govor, tonovi, govor i tonovi).

Pokretanje
  F5  pokreni. Fokus prelazi na početak ispisa programa i tu ostaje dok
      program radi i kad završi; čuje se da je program završio.
  Escape  zaustavlja program dok radi; kad je program završio, Escape
      vraća u kod (odlučuješ ti kada).
  Kad program čeka unos (input), fokus prelazi u polje Unos za program;
      upiši odgovor i pritisni Enter, fokus se vraća u ispis.
  Ctrl+F5  pokreni u zasebnoj konzoli, Shift+F5  zaustavi
  F6  prebacuje između koda, ispisa i unosa
  U ispisu Enter na retku greške (File ..., line N) vodi na taj redak.

Greške
  F7  provjeri sintaksu (kompajliraj). Greška se otvara u zasebnom
      prozoru koji se čita kao dokument; Escape zatvara prozor i stavlja
      te na redak i poziciju greške.
  F8 / Shift+F8  prikaži sljedeću / prethodnu grešku u prozoru
  Ctrl+F8  popis svih grešaka u prozoru

Otklanjanje grešaka (debugger)
  F10  korak preko (ako nije pokrenuto, pokreće i staje na prvom retku)
  F11  korak u funkciju, Shift+F11  korak van iz funkcije
  Ctrl+D ili F5  nastavi do sljedeće točke prekida
  F9  točka prekida, Ctrl+Shift+F9  ukloni sve, Ctrl+Shift+B  popis
  Ctrl+Shift+V  varijable, Ctrl+E  izračunaj izraz, Ctrl+L  stog poziva
  Shift+F5  zaustavi otklanjanje grešaka

Postavke i pomoć
  Ctrl++ / Ctrl+-  veća / manja slova, Alt+Shift+D  tamni način
  Alt+Shift+O  pročitaj ispis na kraju programa
  Alt+Shift+Y  odaberi Python, Alt+Shift+J  jezik
  F1  ovi prečaci, Ctrl+M  povijest poruka, Ctrl+F1  o programu

Poruke
  Svaka poruka programa otvara se u polju samo za čitanje koje se čita
  strelicama (redak po redak, slovo po slovo) i može kopirati; Tab vodi
  do gumba, Enter bira prvi gumb, Escape zatvara. Sve izgovorene poruke
  pamte se: Ctrl+M ih otvara, najnovija je prva.",

@"PYTHON EDITOR 1.0 – KEYBOARD SHORTCUTS

Every menu command has a shortcut; it is also shown next to the command.

File
  Ctrl+N  new            Ctrl+O  open
  Ctrl+S  save           Ctrl+Shift+S  save as
  Alt+F4  exit

Edit
  Ctrl+Z / Ctrl+Y  undo / redo
  Ctrl+X / Ctrl+C / Ctrl+V  cut / copy / paste, Ctrl+A  select all
  Ctrl+F  find, F3 / Shift+F3  find next / previous
  Ctrl+G  go to line
  Tab or Ctrl+]  indent, Shift+Tab or Ctrl+[  dedent lines
  Ctrl+K or Ctrl+/  comment / uncomment lines
  Ctrl+I  read line, position, indentation, breakpoint and error

Indentation as in the Python console
  Enter keeps the indentation of the statement. After a line ending in a
  colon (if, for, while, def, class, try, else...) it goes one level
  deeper; after return, pass, break, continue and raise one level back.
  Inside an open bracket the new line lines up after the bracket. Enter
  on an empty indented line ends the block, like an empty console line.

Writing without indentation
  You can write all code from the start of the line and mark the end of
  every block with a line # end (# kraj also works). Ctrl+Shift+I then
  indents all code by Python's rules: a colon starts a block and # end
  ends it. elif, else, except and finally end the block before them by
  themselves, so do not write # end before them. The # end lines stay in
  the code as comments, so the command can be repeated.
  Ctrl+Shift+R does the opposite: removes the indentation and adds # end
  at the end of every block. Alt+Shift+B: Enter always starts at the
  beginning of the line.

Reading line by line
  When you move to another line (arrows, Enter, Page Up/Down) the screen
  reader reads it and the program says the line number, indentation
  change, breakpoint and the line being executed. On a line with an
  error it first says ""error""; the line is shown in red.
  Settings: Alt+Shift+L  read line numbers, Alt+Shift+P  read the
  position (also when moving left and right), Alt+Shift+1 to 4
  indentation report (off, speech, tones, speech and tones).

Running
  F5  run. The focus goes to the start of the program output and stays
      there while the program runs and after it ends; you hear the end.
  Escape  stops the program while it runs; after it has ended, Escape
      returns to the code (you decide when).
  When the program waits for input, focus moves to Program input; type
      and press Enter, then the focus returns to the output.
  Ctrl+F5  run in a separate console, Shift+F5  stop
  F6  switches between code, output and input
  In the output, Enter on an error line (File ..., line N) goes there.

Errors
  F7  check syntax (compile). An error opens in a window of its own,
      read like a document; Escape closes it and puts you on the line
      and position of the error.
  F8 / Shift+F8  show the next / previous error in the window
  Ctrl+F8  list of all errors in the window

Debugging
  F10  step over (starts debugging at the first line if needed)
  F11  step into, Shift+F11  step out
  Ctrl+D or F5  continue to the next breakpoint
  F9  breakpoint, Ctrl+Shift+F9  remove all, Ctrl+Shift+B  list
  Ctrl+Shift+V  variables, Ctrl+E  evaluate, Ctrl+L  call stack
  Shift+F5  stop debugging

Settings and help
  Ctrl++ / Ctrl+-  larger / smaller text, Alt+Shift+D  dark mode
  Alt+Shift+O  read the output when the program ends
  Alt+Shift+Y  choose Python, Alt+Shift+J  language
  F1  these shortcuts, Ctrl+M  message history, Ctrl+F1  about

Messages
  Every message of the program opens in a read-only field that is read
  with the arrow keys (line by line, letter by letter) and can be copied;
  Tab reaches the buttons, Enter chooses the first, Escape closes. All
  spoken messages are kept: Ctrl+M opens them, newest first.");
            // Shown in the read-only text dialog at the current font size.
            Dialogs.ShowText(this, L.T("Tipkovnički prečaci", "Keyboard shortcuts"), help, settings.FontSize);
        }
    }
}
