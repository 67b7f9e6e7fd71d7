using System;
using System.IO;
using cyrorex;
using System.Diagnostics;

namespace teltelor
{
    /// <summary>
    /// Writes update messages to the shared install log.
    /// </summary>
    public class UpdaterLogger
    {
        /// <summary>
        /// One log file and one listener per process, shared by every instance through these static
        /// fields.
        /// </summary>
        private static String mLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALVITEC\\talvitec_8_install.log");
        private static TextWriterTraceListener log = new TextWriterTraceListener(mLogFile, "UpdateLog");

        public UpdaterLogger() : this("Begin T.O.V.A. 8 PTE Activation service logging") { }
        public UpdaterLogger(String title)
        {
            // Every construction writes a header, e.g. "### Started install at ... ###".
            MajorAdd(title);
        }
        ~UpdaterLogger()
        {
        }
        public static void AddLine(String aText)
        {
            // The actual adding of text to the log
            UpdaterLogger.log.WriteLine(aText);
            // Flushing each line keeps the log complete even when the process exits right after,
            // as ReturnToJUI does.
            UpdaterLogger.log.Flush();
        }
        public void Add(String aText)
        {
            // Add a general line
            AddLine(aText);
        }
        public void MajorAdd(String aText)
        {
            // A major section separator
            Add("### " + aText + " ###");
        }

        /// <summary>
        /// For example, MinorAdd("UPDATER ERROR") writes "# UPDATER ERROR #".
        /// </summary>
        public void MinorAdd(String aText)
        {
            // A minor section separator
            Add("# " + aText + " #");
        }
    }
}
