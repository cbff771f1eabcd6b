/*
 * Starts the Windows Forms app and runs a LauncherForm, given the executable's folder, until that
 * form closes.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace VeldeMex
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(Path.GetDirectoryName(Application.ExecutablePath)));
        }
    }
}
