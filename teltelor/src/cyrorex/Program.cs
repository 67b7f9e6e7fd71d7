using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace cyrorex
{
    static class cyrorex
    {
        /// <summary>
        /// Starts the Java front end with the registry's Java arguments followed by args, and
        /// blocks until it exits.
        /// </summary>
        public static void RunTALVITEC(string args)
        {
            // Use .NET to start the Java front end
            Process process = new Process();

            process.EnableRaisingEvents = false;

            // Set up the path to start the JVM, obtained from the Windows Registry [HKEY_LOCAL_MACHINE\Software](32bit) or [HKEY_LOCAL_MACHINE\Software\Wow6432Node](64bit)
            string regKeyPath = "Software\\The TALVITEC Company\\T.O.V.A. 8";
            // A missing key or value reads as "", so the start below fails and shows ErrorWindow.
            string javaFilepath = Convert.ToString(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyPath)?.GetValue("JavaExe"));   // Java path
            string installPath = Convert.ToString(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyPath)?.GetValue("Install Path"));   // Install path
            string javaArgs = Convert.ToString(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyPath)?.GetValue("Java Args"));   // Java args

            // Set up the path and args
            process.StartInfo.FileName = javaFilepath;
            process.StartInfo.Arguments = javaArgs + " " + args;
            // Java runs from the ext folder under the install path, e.g. "C:\App" gives
            // "C:\App\ext".
            process.StartInfo.WorkingDirectory = installPath + "\\ext";

            try
            {
                process.Start();
                process.WaitForExit();
            }
            catch
            {
                // The updater calls this from its running message loop, where these can no longer be set.
                if (!Application.MessageLoop)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                }
                // ShowDialog blocks until ErrorWindow closes, with or without a running message loop.
                new ErrorWindow().ShowDialog();
            }
        }


        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Wraps each argument in quotes so ones with spaces survive: {a, b c} becomes "a" "b
            // c".
            RunTALVITEC("\"" + string.Join("\" \"", args) + "\"");
        }
    }
}
