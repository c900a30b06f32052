using System;
using System.IO;
using System.Windows.Forms;

namespace PythonEditor
{
    // PythonEditor.exe --uninstall [--quiet]: removes what the program keeps on this
    // computer, the data folder with the settings, error.log and the unsaved program.
    internal static class Setup
    {
        // 0 when removed or when nothing was there, 1 when cancelled or when it failed.
        internal static int Uninstall(bool quiet)
        {
            string folder = AppInfo.DataFolder;
            if (!Directory.Exists(folder)) return 0;
            if (!quiet && Dialogs.Message(L.T("Ukloniti postavke i podatke programa Python Editor s ovog računala?\n\n",
                        "Remove the settings and data of Python Editor from this computer?\n\n") + folder,
                    AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception e)
            {
                if (!quiet) Dialogs.Message(L.T("Uklanjanje nije uspjelo: ", "The removal failed: ") + e.Message,
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            if (!quiet) Dialogs.Message(L.T("Podaci programa su uklonjeni.", "The program's data was removed."),
                AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
    }
}
