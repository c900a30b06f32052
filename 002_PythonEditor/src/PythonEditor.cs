using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PythonEditor
{
	internal static class Localization
	{
		/// <summary>
		/// Evaluated once per process, so a later UI culture change is not picked up.
		/// </summary>
		internal static bool Croatian = IsCroatian(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
		/// <summary>
		/// Serbian and Bosnian users also get the Croatian strings.
		/// </summary>
		internal static bool IsCroatian(string language) { return language == "hr" || language == "sr" || language == "bs"; }
		internal static string Translate(string croatian, string english) { return Croatian ? croatian : english; }
	}

	internal static class AppInfo
	{
		internal const string Name = "Python Editor";
		internal const string Version = "1.0";
		internal const string ExeName = "PythonEditor.exe";
		internal const string Publisher = "Talmeno";
		internal const string PythonDownload = "https://www.python.org/downloads/windows/";
		internal static string Description { get { return Localization.Translate("Pristupačan uređivač za Python", "Accessible Python editor"); } }
		internal static string DataFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PythonEditor"); } }
	}

	internal sealed class PythonInstallation
	{
		public string Executable;
		public string Version;
	}

	internal static class PythonLocator
	{
		internal static PythonInstallation Find(string preferred)
		{
			PythonInstallation found;
			// An explicit path is probed only if it exists as a file. After that come the
			// launcher, then PATH, then known locations.
			if (!string.IsNullOrEmpty(preferred) && File.Exists(preferred) && (found = Probe(preferred, null)) != null) return found;
			if ((found = Probe("py", "-3")) != null) return found;
			if ((found = Probe("python", null)) != null) return found;
			foreach (string candidate in Candidates())
				if ((found = Probe(candidate, null)) != null) return found;
			return null;
		}

		internal static PythonInstallation Probe(string fileName, string prefixArguments)
		{
			try
			{
				// With no prefix the arguments begin with a space, which the child ignores. "-3"
				// makes the launcher pick a Python 3.
				ProcessStartInfo info = new ProcessStartInfo(fileName, (prefixArguments ?? "") + " -c \"import sys;print(sys.executable);print(sys.version.split()[0])\"")
				{
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true,
					StandardOutputEncoding = Encoding.UTF8
				};
				// Forces Python's output to UTF-8 to match StandardOutputEncoding, so non-ASCII
				// install paths decode intact.
				info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
				using (Process process = Process.Start(info))
				{
					// Reading stdout must start before WaitForExit, or a child that fills the pipe
					// would block until the timeout.
					Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
					// Stderr is drained and discarded so a full error pipe cannot stall the child
					// either.
					process.StandardError.ReadToEndAsync();
					// After 15 seconds the probe is abandoned. Kill failures are ignored because
					// the result is null either way.
					if (!process.WaitForExit(15000))
					{
						try { process.Kill(); } catch {}
						return null;
					}
					string[] lines = outputTask.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (process.ExitCode != 0 || lines.Length < 2) return null;
					string executable = lines[0].Trim();
					string version = lines[1].Trim();
					// Python reports the real interpreter path, so "py" and "python" resolve to a
					// concrete file. Only major version 3 is accepted, so "3.12.1" passes and
					// "2.7.18" does not.
					return File.Exists(executable) && version.StartsWith("3") ? new PythonInstallation { Executable = executable, Version = version } : null;
				}
			}
			catch { return null; }
		}

		private static IEnumerable<string> Candidates()
		{
			List<string> paths = new List<string>();
			foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
			{
				foreach (string path in new[] { @"Software\Python\PythonCore", @"Software\WOW6432Node\Python\PythonCore" })
				{
					try
					{
						using (RegistryKey root = hive.OpenSubKey(path))
						{
							if (root == null) continue;
							// Subkeys are sorted descending as plain strings.
							foreach (string version in root.GetSubKeyNames().OrderByDescending(v => v))
							{
								using (RegistryKey install = root.OpenSubKey(version + @"\InstallPath"))
								{
									if (install == null) continue;
									string exe = install.GetValue("ExecutablePath") as string;
									// An empty name reads the key's default value, the install
									// directory, which is used when ExecutablePath is absent.
									string dir = install.GetValue("") as string;
									if (string.IsNullOrEmpty(exe) && !string.IsNullOrEmpty(dir)) exe = Path.Combine(dir, "python.exe");
									if (!string.IsNullOrEmpty(exe) && File.Exists(exe)) paths.Add(exe);
								}
							}
						}
					}
					catch {}
				}
			}
			foreach (string root in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
			{
				try
				{
					if (!Directory.Exists(root)) continue;
					foreach (string side in Directory.GetDirectories(root, "Python3*").OrderByDescending(f => f))
					{
						string exe = Path.Combine(side, "python.exe");
						if (File.Exists(exe)) paths.Add(exe);
					}
				}
				catch {}
			}
			// The same exe can come from both hives, both registry views and the folder scan.
			// Case-insensitive Distinct keeps the first hit, so registry entries are probed before
			// folder entries.
			return paths.Distinct(StringComparer.OrdinalIgnoreCase);
		}
	}

	internal static class Dialogs
	{
		private static Form NewForm(string title, int width, int height)
		{
			return new Form { Text = title, ClientSize = new Size(width, height), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, Font = SystemFonts.MessageBoxFont, AutoScaleMode = AutoScaleMode.Font, KeyPreview = true };
		}

		public static string Ask(IWin32Window owner, string title, string label, string initial)
		{
			using (Form form = NewForm(title, 460, 140))
			{
				Label l = new Label { Text = label, AutoSize = true, Location = new Point(12, 14) };
				// The label minus its trailing colon becomes the screen-reader name.
				TextBox box = new TextBox { Text = initial ?? "", Location = new Point(12, 40), Width = 436, AccessibleName = label.TrimEnd(':') };
				Button ok = new Button { Text = Localization.Translate("U redu", "OK"), DialogResult = DialogResult.OK, Location = new Point(276, 92), Width = 84 };
				Button cancel = new Button { Text = Localization.Translate("Odustani", "Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(364, 92), Width = 84 };
				form.Controls.AddRange(new Control[] { l, box, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				form.Shown += delegate { box.SelectAll(); box.Focus(); };
				// Returns null on cancel, which is distinct from an empty entry.
				return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
			}
		}

		public static int Choose(IWin32Window owner, string title, string label, IList<string> items, int selected)
		{
			using (Form form = NewForm(title, 640, 420))
			{
				form.FormBorderStyle = FormBorderStyle.Sizable;
				form.MinimumSize = new Size(360, 240);
				Label l = new Label { Text = label, AutoSize = true, Location = new Point(12, 12) };
				ListBox list = new ListBox { Location = new Point(12, 36), Size = new Size(616, 328), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AccessibleName = label.TrimEnd(':'), IntegralHeight = false, HorizontalScrollbar = true };
				foreach (string item in items) list.Items.Add(item);
				// Clamps the requested index, so -1 selects the first item and a too-large index
				// selects the last. An empty list keeps no selection.
				if (list.Items.Count > 0) list.SelectedIndex = Math.Max(0, Math.Min(selected, list.Items.Count - 1));
				Button ok = new Button { Text = Localization.Translate("U redu", "OK"), DialogResult = DialogResult.OK, Location = new Point(456, 378), Width = 84, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
				Button cancel = new Button { Text = Localization.Translate("Zatvori", "Close"), DialogResult = DialogResult.Cancel, Location = new Point(544, 378), Width = 84, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
				form.Controls.AddRange(new Control[] { l, list, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				list.DoubleClick += delegate { form.DialogResult = DialogResult.OK; };
				form.Shown += delegate { list.Focus(); };
				// Returns -1 on Close, or when OK is pressed with nothing selected.
				return form.ShowDialog(owner) == DialogResult.OK ? list.SelectedIndex : -1;
			}
		}

		public static DialogResult Message(IWin32Window owner, string text, string caption)
		{
			return Message(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
		}

		public static DialogResult Message(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return Message(null, text, caption, buttons, icon);
		}

		public static event Action<string> Logged;

		public static DialogResult Message(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			Action<string> log = Logged;
			// Logs every message before it is shown, as "caption: text".
			if (log != null) log(caption + ": " + text);
			using (Form form = NewForm(caption, 560, 260))
			{
				if (owner == null)
				{
					form.StartPosition = FormStartPosition.CenterScreen;
					form.ShowInTaskbar = true;
				}
				form.FormBorderStyle = FormBorderStyle.Sizable;
				form.MinimumSize = new Size(360, 200);
				// Collapses CRLF first so the second Replace doesn't produce "\r\r\n". A multiline
				// TextBox breaks lines only on CRLF.
				TextBox box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, TabIndex = 0, Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"), Location = new Point(12, 12), Size = new Size(536, 190), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AccessibleName = caption, BackColor = SystemColors.Window, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11f) };
				form.Controls.Add(box);
				List<Tuple<string, DialogResult>> items = new List<Tuple<string, DialogResult>>();
				switch (buttons)
				{
					case MessageBoxButtons.YesNo:
						items.Add(Tuple.Create(Localization.Translate("&Da", "&Yes"), DialogResult.Yes));
						items.Add(Tuple.Create(Localization.Translate("&Ne", "&No"), DialogResult.No));
						break;
					case MessageBoxButtons.YesNoCancel:
						items.Add(Tuple.Create(Localization.Translate("&Da", "&Yes"), DialogResult.Yes));
						items.Add(Tuple.Create(Localization.Translate("&Ne", "&No"), DialogResult.No));
						items.Add(Tuple.Create(Localization.Translate("&Odustani", "&Cancel"), DialogResult.Cancel));
						break;
					case MessageBoxButtons.OKCancel:
						items.Add(Tuple.Create(Localization.Translate("U &redu", "&OK"), DialogResult.OK));
						items.Add(Tuple.Create(Localization.Translate("&Odustani", "&Cancel"), DialogResult.Cancel));
						break;
					default:
						items.Add(Tuple.Create(Localization.Translate("U &redu", "&OK"), DialogResult.OK));
						break;
				}
				// Right-aligns the buttons with a 12 px margin: each slot is 104 = 96 width + 8
				// gap. One button starts at 452, three at 244, and the last always ends at 548.
				int x = 548 - items.Count * 104 + 8;
				Button first = null, cancelButton = null;
				for (int i = 0; i < items.Count; i++)
				{
					Button button = new Button { Text = items[i].Item1, DialogResult = items[i].Item2, Location = new Point(x + i * 104, 214), Size = new Size(96, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, TabIndex = i + 1 };
					form.Controls.Add(button);
					if (first == null) first = button;
					// Cancel always wins as the Escape button. No is used only when there is no
					// Cancel, and OK-only dialogs fall back to OK.
					if (items[i].Item2 == DialogResult.Cancel || (cancelButton == null && items[i].Item2 == DialogResult.No)) cancelButton = button;
				}
				form.AcceptButton = first;
				form.CancelButton = cancelButton ?? first;
				// Focus starts in the read-only text so a screen reader reads the message, with
				// the caret at the start and nothing selected.
				form.Shown += delegate { box.Focus(); box.Select(0, 0); };
				if (icon == MessageBoxIcon.Hand) SystemSounds.Hand.Play();
				else if (icon == MessageBoxIcon.Exclamation) SystemSounds.Exclamation.Play();
				else if (icon == MessageBoxIcon.Question) SystemSounds.Question.Play();
				DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
				// Maps a None result to the Escape button's answer, so callers only ever get one
				// of the offered results.
				return result == DialogResult.None ? (cancelButton ?? first).DialogResult : result;
			}
		}

		public static void ShowText(IWin32Window owner, string title, string text, float fontSize = 12f)
		{
			using (Form form = NewForm(title, 760, 540))
			{
				form.FormBorderStyle = FormBorderStyle.Sizable;
				form.MinimumSize = new Size(360, 240);
				// Uses 2 pt below the requested size but never under 9: 12 gives 10, 10 gives 9.
				TextBox box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"), Location = new Point(12, 12), Size = new Size(736, 476), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AccessibleName = title, BackColor = SystemColors.Window, Font = new Font("Consolas", Math.Max(9f, fontSize - 2f)) };
				Button close = new Button { Text = Localization.Translate("Zatvori", "Close"), DialogResult = DialogResult.Cancel, Location = new Point(664, 500), Width = 84, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
				form.Controls.AddRange(new Control[] { box, close });
				form.CancelButton = close;
				// Enter and Escape both close the viewer.
				form.AcceptButton = close;
				form.Shown += delegate { box.SelectionStart = 0; box.SelectionLength = 0; box.Focus(); };
				form.ShowDialog(owner);
			}
		}
	}
}
