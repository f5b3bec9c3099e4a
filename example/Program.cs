using System;
using System.Windows.Forms;
using PeldaLin.IEDP.BackUpWorkControl;

namespace Example
{
    /// <summary>
    /// Does the host program's part: opens the backup or the restore form, chosen by the one
    /// argument (backup or restore), as a dialog, so that its 取消 button closes it.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string form = args.Length == 1 ? args[0] : string.Empty;
            if (form == "backup") { new SqlServer_backUp().ShowDialog(); }
            else if (form == "restore") { new SqlServer_Restore().ShowDialog(); }
            else { Console.Error.WriteLine("usage: Example.exe backup|restore"); return 2; }
            return 0;
        }
    }
}
