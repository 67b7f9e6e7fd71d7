using System;
using System.Windows.Forms;

namespace teltelor
{
    static class Program
    {
        /// <summary>
        /// The updater's entry point: the installer's path is the first argument, read by
        /// UpdaterForm.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterForm());
        }
    }
}
