/*
 * Tests that each settings shortcut takes effect in a TestWindow and is also saved, by reading it
 * back through Settings.Load after the key press. Most tests press a shortcut, check the
 * announcement in window.Said, and then check the reloaded setting. Answer queues the reply for a
 * dialog, so it is always called before the key press that opens that dialog. The language test
 * starts the program a second time through CommandLineTests.StartAndRead against the same settings
 * folder.
 */
using System.Windows.Forms;
using Xunit;

namespace PythonEditor.Tests
{
    public class SettingsMenuTests
    {
        [Fact]
        public void IndentationReportIsKept()
        {
            using (var window = new TestWindow("a\n        b\n"))
            {
                // Alt+Shift+3 chooses the tones report, and Alt+Shift+1 below switches it back to
                // Off.
                window.Press(Keys.Alt | Keys.Shift | Keys.D3);
                Assert.Equal("Indentation report: Tones", window.Said);
                window.MoveTo(2);
                Assert.Equal("line 2", window.Editor.AccessibleName);
                Assert.Equal(IndentReport.Tones, Settings.Load().Indent);
                window.Press(Keys.Alt | Keys.Shift | Keys.D1);
                Assert.Equal(IndentReport.Off, Settings.Load().Indent);
            }
        }

        [Fact]
        public void TogglesAreKept()
        {
            using (var window = new TestWindow())
            {
                window.Press(Keys.Alt | Keys.Shift | Keys.B);
                Assert.Equal("Writing without indentation (Enter starts at the beginning): on", window.Said);
                // These three presses leave AnnounceLine off, AnnouncePosition on and
                // AnnounceOutput off, as the assertions below check.
                window.Press(Keys.Alt | Keys.Shift | Keys.L);
                window.Press(Keys.Alt | Keys.Shift | Keys.P);
                window.Press(Keys.Alt | Keys.Shift | Keys.O);
                var kept = Settings.Load();
                Assert.True(kept.FlatTyping);
                Assert.False(kept.AnnounceLine);
                Assert.True(kept.AnnouncePosition);
                Assert.False(kept.AnnounceOutput);
                window.Type("if x:");
                window.Key(window.Editor, Keys.Enter);
                // With flat typing on, Enter after a colon adds no indentation, where normal
                // typing would give "if x:\n    ".
                Assert.Equal("if x:\n", window.Code);
            }
        }

        [Fact]
        public void TextSizeChangesAndIsKept()
        {
            using (var window = new TestWindow())
            {
                // Ctrl+= takes the editor text from 12 to 14 and Ctrl+- brings it back to 12,
                // while the output pane stays at 12.
                window.Press(Keys.Control | Keys.Oemplus);
                Assert.Equal("Text size 14", window.Said);
                Assert.Equal(14f, window.Editor.Font.Size);
                Assert.Equal(12f, window.Output.Font.Size);
                Assert.Equal(14, Settings.Load().FontSize);
                window.Press(Keys.Control | Keys.OemMinus);
                Assert.Equal(12, Settings.Load().FontSize);
            }
        }

        [Fact]
        public void DarkModeIsKept()
        {
            using (var window = new TestWindow())
            {
                window.Press(Keys.Alt | Keys.Shift | Keys.D);
                Assert.Equal("Dark mode: on", window.Said);
                // Dark mode gives the editor an RGB 24,24,24 background.
                Assert.Equal(System.Drawing.Color.FromArgb(24, 24, 24), window.Editor.BackColor);
                Assert.True(Settings.Load().DarkMode);
            }
        }

        [Fact]
        public void ChoosePythonIsKept()
        {
            using (var window = new TestWindow())
            {
                var python = PythonLocator.Find(TestWindow.Python);
                window.Answer("Open", python.Executable);
                window.Press(Keys.Alt | Keys.Shift | Keys.Y);
                Assert.Equal("Using Python " + python.Version, window.Said);
                Assert.Equal(python.Executable, Settings.Load().PythonPath);
                // An empty text file is offered as the interpreter, and OK dismisses the error
                // that follows; that error is the third dialog after the two Open dialogs.
                window.Answer("Open", window.Write("not-python.txt", ""));
                window.Answer("OK");
                window.Press(Keys.Alt | Keys.Shift | Keys.Y);
                Assert.Contains("The chosen file is not a working Python 3.", window.Dialogs[2]);
                // A rejected file leaves the earlier working path saved.
                Assert.Equal(python.Executable, Settings.Load().PythonPath);

                // Another version: the status bar's name for the screen reader names it too.
                string other = window.Write("python3.99", "#!/bin/sh\necho \"$0\"\necho 3.99.0\n");
                // The script has to be executable before it can be run; it prints its own path and
                // then 3.99.0, which the status label reports as the version.
                System.Diagnostics.Process.Start("chmod", "+x " + other).WaitForExit();
                window.Answer("Open", other);
                window.Press(Keys.Alt | Keys.Shift | Keys.Y);
                Assert.Equal("Python 3.99.0", window.Field<ToolStripStatusLabel>("pythonLabel").AccessibleName);
            }
        }

        [Fact]
        public void LanguageAppliesAfterARestart()
        {
            try
            {
                string folder;
                using (var window = new TestWindow())
                {
                    folder = window.Folder;
                    // OK answers the notice that the language changes only after a restart.
                    window.Answer("OK");
                    window.Press(Keys.Alt | Keys.Shift | Keys.J);
                    Assert.Contains("Jezik će biti hrvatski nakon ponovnog pokretanja programa.", window.Dialogs[0]);
                    Assert.Equal("hr", Settings.Load().Language);
                }
                // The second start reads the same settings folder, so it picks up the saved "hr".
                Settings.FolderOverride = folder;
                var menu = CommandLineTests.StartAndRead(new string[0], form => form.MainMenuStrip.Items[0].Text);
                Assert.Equal("&Datoteka", menu);
            }
            finally
            {
                // Both are reset even when an assertion fails, so the Croatian texts and the
                // folder override stay out of other tests.
                L.Croatian = false;
                Settings.FolderOverride = null;
            }
        }
    }
}
