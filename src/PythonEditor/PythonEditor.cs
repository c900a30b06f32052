/*
 * Chooses interface text by UI language and locates a Python 3 interpreter on Windows.
 * PythonLocator.Find tries a preferred path first, then the py launcher, then python on the search
 * path, then candidates from the registry and common install folders. It returns the first one
 * that Probe confirms. Probe runs the interpreter to print its real executable path and version,
 * so any returned PythonInstallation names an existing file whose reported version starts with
 * "3".
 */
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
	internal static class L
	{
		/// <summary>
		/// Computed once from the current UI culture when the class is first used. Croatian,
		/// Serbian and Bosnian all select the Croatian text.
		/// </summary>
		internal static bool Croatian = IsCroatian(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
		internal static bool IsCroatian(string language) { return language == "hr" || language == "sr" || language == "bs"; }
		/// <summary>
		/// For example, T("Datoteka", "File") gives "File" under an English culture.
		/// </summary>
		internal static string T(string croatian, string english) { return Croatian ? croatian : english; }
	}

	internal static class AppInfo
	{
		internal const string Name = "Python Editor";
		internal const string Version = "1.0";
		internal const string ExeName = "PythonEditor.exe";
		internal const string Publisher = "Talmeno";
		internal const string PythonDownload = "https://www.python.org/downloads/windows/";
		internal static string Description { get { return L.T("Pristupačan uređivač za Python", "Accessible Python editor"); } }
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
			// The preferred path is probed only when the file exists. If that probe fails, the
			// search falls through to the other sources instead of returning null.
			if (!string.IsNullOrEmpty(preferred) && File.Exists(preferred) && (found = Probe(preferred, null)) != null) return found;
			// The "-3" argument asks the py launcher for a Python 3 interpreter.
			if ((found = Probe("py", "-3")) != null) return found;
			if ((found = Probe("python", null)) != null) return found;
			foreach (string candidate in Candidates())
				if ((found = Probe(candidate, null)) != null) return found;
			return null;
		}

		internal static PythonInstallation Probe(string fileName, string prefixArguments)
		{
			// Any exception, such as a file name that cannot be started, makes the probe return
			// null.
			try
			{
				ProcessStartInfo info = new ProcessStartInfo(fileName, (prefixArguments ?? "") + " -c \"import sys;print(sys.executable);print(sys.version.split()[0])\"")
				{
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true,
					StandardOutputEncoding = Encoding.UTF8
				};
				// Sets Python's output encoding to UTF-8 to match StandardOutputEncoding, so paths
				// with non-ASCII characters decode correctly.
				info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
				using (Process process = Process.Start(info))
				{
					Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
					// Standard error is also read asynchronously, so a full error pipe cannot
					// stall the child before it exits.
					process.StandardError.ReadToEndAsync();
					// Waits at most 15 seconds. A process still running after that is killed and
					// treated as not found.
					if (!process.WaitForExit(15000))
					{
						try { process.Kill(); } catch {}
						return null;
					}
					string[] lines = outputTask.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					if (process.ExitCode != 0 || lines.Length < 2) return null;
					string executable = lines[0].Trim();
					string version = lines[1].Trim();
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
							// Version subkeys are sorted descending as strings, so "3.9" comes
							// before "3.12". This affects only the order in which candidates are
							// probed.
							foreach (string version in root.GetSubKeyNames().OrderByDescending(v => v))
							{
								using (RegistryKey install = root.OpenSubKey(version + @"\InstallPath"))
								{
									if (install == null) continue;
									string exe = install.GetValue("ExecutablePath") as string;
									string dir = install.GetValue("") as string;
									// When ExecutablePath is missing, falls back to the key's
									// default value (the install folder) plus python.exe.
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
					// Matches folders such as Python312 under the per-user Programs\Python folder
					// or under Program Files, newest name first by string order.
					foreach (string folder in Directory.GetDirectories(root, "Python3*").OrderByDescending(f => f))
					{
						string exe = Path.Combine(folder, "python.exe");
						if (File.Exists(exe)) paths.Add(exe);
					}
				}
				catch {}
			}
			// The registry and folder scans can yield the same path. Duplicates are dropped
			// ignoring case, and the first occurrence keeps its place in the order.
			return paths.Distinct(StringComparer.OrdinalIgnoreCase);
		}
	}
}
