/*
 * Starts the editor: an --uninstall switch or a two-argument --self-test switch returns an exit
 * code without opening a window. Otherwise it loads settings, picks the interface language, sends
 * unhandled exceptions from the UI thread and the app domain to Report, and runs the main form,
 * returning 0 once it closes. Report appends the error to error.log and then shows it in a message
 * box.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PythonEditor
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length > 0 && args[0] == "--uninstall")
                return Setup.Uninstall(args.Length > 1 && args[1] == "--quiet");
            if (args.Length >= 2 && args[0] == "--self-test") return SelfTests.Run(args[1]);

            Settings settings = Settings.Load();
            // Only a stored "hr" or "en" sets L.Croatian; any other value leaves it unchanged.
            if (settings.Language == "hr" || settings.Language == "en")
                L.Croatian = settings.Language == "hr";

            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e)
            {
                Report(e.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                Report(e.ExceptionObject as Exception);
            };

            // Any other first argument goes to the form, including --self-test given without a
            // folder.
            Application.Run(new MainForm(settings, args.Length > 0 ? args[0] : null));
            return 0;
        }

        static void Report(Exception error)
        {
            // The domain handler passes ExceptionObject through an 'as' cast, which yields null
            // when the object is not an Exception.
            if (error == null) return;
            try
            {
                Directory.CreateDirectory(AppInfo.DataFolder);
                File.AppendAllText(Path.Combine(AppInfo.DataFolder, "error.log"),
                    DateTime.Now + " " + AppInfo.Version + Environment.NewLine
                    + error.ToString() + Environment.NewLine + Environment.NewLine);
            }
            catch { }
            // Any failure while logging is swallowed, so the message box still appears.
            Dialogs.Message(L.T("Dogodila se neočekivana greška; zapisana je u error.log.\n\n",
                    "An unexpected error occurred; it was written to error.log.\n\n") + error.Message,
                AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
