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
            // The key and all three values must exist; a null from OpenSubKey or GetValue throws
            // here, outside the try that shows ErrorWindow.
            string javaFilepath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyPath).GetValue("JavaExe").ToString();   // Java path
            string installPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyPath).GetValue("Install Path").ToString();   // Install path
            string javaArgs = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyPath).GetValue("Java Args").ToString();   // Java args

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
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Application.Run blocks until ErrorWindow closes.
                Application.Run(new ErrorWindow());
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
