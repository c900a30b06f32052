using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PythonEditor.Tests
{
    // The program's window as Program.Main makes it, with its settings in a folder of the
    // test's own, driven by the keys a user presses and read back from its fields.
    internal sealed class TestWindow : IDisposable
    {
        public readonly string Folder = NewFolder();
        public readonly Settings Settings;
        public readonly MainForm Form;
        /// <summary>Title and text of every dialog the window showed, in order.</summary>
        public readonly List<string> Dialogs = new List<string>();
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        private readonly HashSet<Form> answered = new HashSet<Form>();
        private readonly System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };

        // Mono's thread pool grows slowly, and each window's Python search holds a worker while
        // two more read the probe's output; the tests run many windows in one process.
        static TestWindow()
        {
            ThreadPool.SetMinThreads(32, 32);
        }

        public TestWindow(string code = null, Action<Settings> setup = null)
        {
            Isolate();
            Settings.FolderOverride = Folder;
            Settings = Settings.Load();
            Settings.PythonPath = Python;
            setup?.Invoke(Settings);
            Form = new MainForm(Settings, code == null ? null : Write("program.py", code));
            dialogTimer.Tick += (s, e) => AnswerDialog();
            dialogTimer.Start();
            Form.Show();
            Pump(200);
            Editor.Focus();
            Pump(50);
        }

        public static string Python => Environment.GetEnvironmentVariable("PYTHONEDITOR_PYTHON");

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pe-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public CodeEditor Editor => Field<CodeEditor>("editor");
        public SpeakingTextBox Output => Field<SpeakingTextBox>("output");
        public SpeakingTextBox Input => Field<SpeakingTextBox>("input");
        public string Code => Editor.Text;

        public T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>Every spoken message, oldest first, without its time.</summary>
        public List<string> Spoken => Field<List<string>>("messageHistory").Select(m => m.Substring(10)).ToList();
        public string Said => Spoken.LastOrDefault();

        // A key as the window gets it: a menu shortcut clicks its item, as the menu does;
        // other keys go through the window's own key handling.
        public void Press(Keys keys)
        {
            var item = MenuItems(Form.MainMenuStrip.Items).SingleOrDefault(i => i.ShortcutKeys == keys);
            object[] arguments = { new Message(), keys };
            if (item != null) item.PerformClick();
            else Assert.True((bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, arguments), "no command for " + keys);
            Pump(50);
        }

        private static IEnumerable<ToolStripMenuItem> MenuItems(ToolStripItemCollection items)
        {
            foreach (var item in items.OfType<ToolStripMenuItem>())
            {
                yield return item;
                foreach (var inner in MenuItems(item.DropDownItems)) yield return inner;
            }
        }

        // A key pressed in a text field; true when the program handled it itself.
        public bool Key(Control field, Keys keys)
        {
            var down = new KeyEventArgs(keys);
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(field, new object[] { down });
            typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(field, new object[] { new KeyEventArgs(keys) });
            Pump(50);
            return down.Handled;
        }

        // Puts the caret on a 1-based line and column, as the arrow keys would.
        public void MoveTo(int line, int column = 1)
        {
            Editor.Select(Editor.GetFirstCharIndexFromLine(line - 1) + column - 1, 0);
            Key(Editor, Keys.Down);
        }

        public void Type(string text)
        {
            Editor.SelectedText = text;
            Pump(20);
        }

        // The next dialog that opens gets this answer: the text goes into its field, then the
        // button is clicked; a null button closes it.
        public void Answer(string button, string text = null, int choice = -1)
        {
            answers.Enqueue(form =>
            {
                var combo = All<ComboBox>(form).Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).FirstOrDefault();
                var box = All<TextBox>(form).FirstOrDefault(t => !t.ReadOnly);
                if (text != null && combo != null) combo.Text = text;
                else if (text != null) box.Text = text;
                if (choice >= 0) All<ListBox>(form).First().SelectedIndex = choice;
                if (button == null) form.Close();
                else All<Button>(form).First(b => b.Text.Replace("&", "") == button).PerformClick();
            });
        }

        private void AnswerDialog()
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible && f.Modal && !answered.Contains(f));
            if (dialog == null) return;
            answered.Add(dialog);
            Dialogs.Add(dialog.Text + ": " + string.Join("\n", All<TextBox>(dialog).Select(t => t.Text)) + string.Join("\n", All<ListBox>(dialog).SelectMany(l => l.Items.Cast<object>())));
            Assert.True(answers.Count > 0, "unexpected dialog " + Dialogs.Last());
            answers.Dequeue()(dialog);
        }

        private static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T) yield return (T)child;
                foreach (var grandchild in All<T>(child)) yield return grandchild;
            }
        }

        public static void Pump(int milliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.UtcNow < until);
        }

        public void WaitFor(Func<bool> condition, string what, int milliseconds = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting for " + what + "; said: " + Said);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Where the program keeps its data: a fresh folder for each test, never the user's own.
        public static string Isolate()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
            return AppInfo.DataFolder;
        }

        // The repository folder, where stubs/ is.
        public static string Repository()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
            {
                typeof(MainForm).GetField("modified", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, false);
                Form.Close();
                Form.Dispose();
            }
            dialogTimer.Dispose();
            Settings.FolderOverride = null;
        }
    }
}
