using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace PythonEditor
{
    // What the person chose in the Settings menu, kept between runs in a plain text file,
    // one Name=value a line. Fields, not properties: MainForm.Toggle takes the bools by ref.
    internal sealed class Settings
    {
        /// <summary>Null: the UI culture decides. "hr" or "en" once chosen in the menu.</summary>
        public string Language;
        public IndentReport Indent = IndentReport.Speech;
        public bool AnnounceLine = true;
        public bool AnnouncePosition;
        public bool AnnounceOutput = true;
        public bool DarkMode;
        public bool FlatTyping;
        public int FontSize = 12;
        public int IndentSize = 4;
        public string PythonPath;

        /// <summary>When set, the settings file is kept here (the self-test never touches the
        /// person's own settings).</summary>
        internal static string FolderOverride;

        private static string FilePath
        {
            get { return Path.Combine(FolderOverride ?? AppInfo.DataFolder, "settings.txt"); }
        }

        internal static Settings Load()
        {
            var settings = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return settings;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int equals = line.IndexOf('=');
                    if (equals <= 0) continue;
                    var field = typeof(Settings).GetField(line.Substring(0, equals).Trim(), BindingFlags.Public | BindingFlags.Instance);
                    if (field == null) continue;
                    string value = line.Substring(equals + 1);
                    // A value that does not read as the field's type leaves the default.
                    try
                    {
                        if (field.FieldType == typeof(string)) field.SetValue(settings, value.Length > 0 ? value : null);
                        else if (field.FieldType.IsEnum) field.SetValue(settings, Enum.Parse(field.FieldType, value, true));
                        else field.SetValue(settings, Convert.ChangeType(value, field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch (Exception) { }
                }
            }
            catch (IOException) { }
            return settings;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var field in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                text.Append(field.Name).Append('=').Append(Convert.ToString(field.GetValue(this), System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, text.ToString(), new UTF8Encoding(false));
        }
    }
}
