/*
 * Writes timestamped lines to a shared log file under the common application data folder; every
 * instance method reaches the file through the static AddLine, adding only marker text.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace teltelor
{
    /// <summary>
    /// class to log service events by writing lines to the server log file
    /// </summary>
    public class service_logger
    {
        static string mLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"talvitec\talvitec-pte-svc.log");
        /// <summary>
        /// Static initializers run in textual order, so mLogFile is set before this listener is
        /// created.
        /// </summary>
        static TextWriterTraceListener log = new TextWriterTraceListener(mLogFile, "ServiceLog");

        public service_logger()
        {
            MajorAdd("Begin TALVITEC 8 PTE Activation service logging");
        }

        ~service_logger()
        {
        }

        public static void AddLine(string aText)
        {
            // The prefix is yyyyMMdd,HHmmss plus two spaces; flushing makes each line reach the
            // file before returning.
            log.WriteLine(DateTime.Now.ToString("yyyyMMdd,HHmmss  ") + aText);
            log.Flush();
        }

        public void Add(string aText)
        {
            AddLine(aText);
        }

        public void MajorAdd(string aText)
        {
            // The trailing CRLF plus WriteLine's own line end leaves a blank line after the
            // marker.
            Add("### " + aText + " ###\r\n");
        }

        public void Warn(string aText)
        {
            Add("! Warning:" + aText + " !");
        }
        
        public void Error(string aText)
        {
            Add("!!! Error:" + aText + " !!!");
        }
        
        public void MinorAdd(string aText)
        {
            Add("# " + aText + " #\r\n");
        }
    }
}
