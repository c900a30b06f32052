/*
 * Drives the program's real entry point through reflection, on an STA thread of its own, to check
 * start-up with a file argument, with --self-test and with --uninstall. It also runs the built
 * assembly as a separate process to check that a start-up failure is logged. StartAndRead and
 * Click create Windows Forms timers on the program's thread before Main runs. Their ticks arrive
 * only once the message loop there is running: one reads the main window and closes it, the other
 * answers a message box by its button text. Settings.FolderOverride is static and shared with
 * later tests, so tests that set it put it back to null.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;

namespace PythonEditor.Tests
{
    public class CommandLineTests
    {
        // Program.Main with these arguments, on a thread of its own as a new program would be;
        // before runs there first, and while the window is up, read reads it and closes it.
        internal static T StartAndRead<T>(string[] arguments, Func<MainForm, T> read, Action before = null)
        {
            // Written by the timer tick on the program's thread; Main joins that thread before
            // returning, so the value is in place by the time it is returned here.
            T result = default(T);
            // Main must return 0; a nonzero exit code fails the assertion before the result is
            // used.
            Assert.Equal(0, Main(() =>
            {
                before?.Invoke();
                // A Windows Forms timer ticks on the thread that created it, so these ticks come
                // only after Program.Main has started the message loop on this thread.
                var timer = new Timer { Interval = 300 };
                timer.Tick += (s, e) =>
                {
                    // Stopped before anything else so a later tick cannot read or close the window
                    // a second time.
                    timer.Stop();
                    // Single fails unless exactly one MainForm is open.
                    var form = Application.OpenForms.OfType<MainForm>().Single();
                    result = read(form);
                    // Closing the main form lets the program finish, so Program.Main can return
                    // its exit code.
                    form.Close();
                };
                timer.Start();
            }, arguments));
            return result;
        }

        private static int Main(Action before, params string[] arguments)
        {
            int code = -1;
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    before?.Invoke();
                    // Program.Main is not public, so it is looked up with NonPublic and Static.
                    // The string array is wrapped in an object array so it is passed as the one
                    // parameter rather than spread out as the argument list.
                    code = (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { arguments });
                }
                catch (Exception e) { error = e; }
            });
            // Windows Forms and the clipboard need a single-threaded apartment; a new thread would
            // otherwise be MTA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // An exception from the program's thread is raised again on the test thread so the
            // test fails with it.
            if (error != null) throw error;
            return code;
        }

        // Clicks a button of the next message box.
        private static void Click(string button)
        {
            // Polls every 100 ms because the box appears only after Main has run for a while; it
            // has to be set up on the program's thread before Main, as the before action does.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The box is the newest modal form that has a button with this text; ampersands
                // are removed so a button whose text carries an access-key marker still matches.
                var box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Controls.OfType<Button>().Any(b => b.Text.Replace("&", "") == button));
                // Not open yet: the next tick looks again.
                if (box == null) return;
                timer.Stop();
                box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
            };
            timer.Start();
        }

        [Fact]
        public void StartOpensTheFile()
        {
            // Isolate and a new settings folder keep this run's files apart from other tests.
            TestWindow.Isolate();
            Settings.FolderOverride = TestWindow.NewFolder();
            string file = Path.Combine(Settings.FolderOverride, "hello.py");
            File.WriteAllText(file, "print('hi')\n");
            // The editor is read from MainForm's private field editor; the title and the text are
            // joined so one assertion checks both.
            Func<MainForm, string> read = form => form.Text + "|" + ((TextBoxBase)typeof(MainForm).GetField("editor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
            Assert.Equal("hello.py - Python Editor|print('hi')\n", StartAndRead(new[] { file }, read));
            // A file that is not there leaves a new document, with no message.
            Assert.Equal("Untitled - Python Editor|", StartAndRead(new[] { file + ".missing" }, read));
            Settings.FolderOverride = null;
        }

        [Fact]
        public void SelfTestPassesAndWritesItsLog()
        {
            string folder = TestWindow.NewFolder();
            // --self-test writes self-test.txt into the given folder and must exit 0.
            Assert.Equal(0, Main(null, "--self-test", folder));
            Assert.EndsWith("ALL PASSED", File.ReadAllText(Path.Combine(folder, "self-test.txt")).TrimEnd());
            Settings.FolderOverride = null;
        }

        [Fact]
        public void UninstallRemovesTheDataFolder()
        {
            // Isolate returns the data folder the program uses. With --quiet no message box has to
            // be answered, and the run still returns 0.
            string data = TestWindow.Isolate();
            Assert.Equal(0, Main(null, "--uninstall", "--quiet"));
            Directory.CreateDirectory(Path.Combine(data, "unsaved"));
            File.WriteAllText(Path.Combine(data, "settings.txt"), "DarkMode=True\n");
            // Answering No to the question keeps the files and makes Main return 1.
            Assert.Equal(1, Main(() => Click("No"), "--uninstall"));
            Assert.True(File.Exists(Path.Combine(data, "settings.txt")));
            // Yes confirms and OK closes the message that follows; both pollers start before Main,
            // and each waits for its own button.
            Assert.Equal(0, Main(() => { Click("Yes"); Click("OK"); }, "--uninstall"));
            Assert.False(Directory.Exists(data));
        }

        [Fact]
        public void AnUnhandledErrorIsLogged()
        {
            // A text size of 0 makes no font, so the window cannot be built.
            string config = TestWindow.NewFolder(), data = Path.Combine(config, "PythonEditor");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "settings.txt"), "FontSize=0\n");
            // The built assembly runs under mono in a process of its own, so a start-up failure is
            // handled as it would be for a user. XDG_CONFIG_HOME points the program's
            // configuration at the new folder, where PythonEditor/settings.txt was written.
            var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
            string log = Path.Combine(data, "error.log");
            using (var program = System.Diagnostics.Process.Start(start))
            {
                try
                {
                    // The message that follows waits for an answer, so the program is ended.
                    for (int i = 0; i < 300 && !File.Exists(log); i++) Thread.Sleep(100);
                    // Gives the program time to finish writing the log before it is read.
                    Thread.Sleep(300);
                    Assert.Contains("System.ArgumentException", File.ReadAllText(log));
                }
                finally { program.Kill(); }
            }
        }
    }
}
