/*
 * Verifies an update and then waits for its installer to finish, driven by the file path given as
 * the first command-line argument. After Load, verifyUpdateTimer fires once: it takes a process
 * name from the path and sends the path to a local TCP service on port 26000. If that step reports
 * an error, the Return button is shown. Otherwise watchForInstallTimer calls CheckProcesses every
 * 3000 ms; it waits for the process to appear, then for it to disappear, and then returns to the
 * main program. The four fields are state shared by the timer handlers and the label click.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;

namespace teltelor
{
    public partial class updater_form : Form
    {
        /// <summary>
        /// Set in verifyUpdateTimer_Tick to the file name with the folder and the last four
        /// characters removed.
        /// </summary>
        private string ProcessToWatch;
        /// <summary>
        /// Milliseconds added by watchForInstallTimer ticks, reset to 0 just before watching
        /// starts.
        /// </summary>
        private long TimeElapsed;
        /// <summary>
        /// Stays false until the process has been seen; after that, finding no such process means
        /// the install has finished.
        /// </summary>
        private bool WatchingProcess;
        /// <summary>
        /// Toggled by clicking the label; it only decides whether the status text includes the
        /// process name.
        /// </summary>
        private bool ShowDetails;

        public updater_form()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes "--updated" to cyrorex.cyrorex.RunTALVITEC and then ends this application.
        /// </summary>
        private void ReturnToJUI()
        {
            cyrorex.cyrorex.RunTALVITEC("--updated");
            Application.Exit();
        }

        private void CheckProcesses()
        {
            // The 3-minute limit is 180000 ms, so with the 3000 ms interval it trips on the 61st
            // tick. The notice then stays, and the Return button is the way back.
            if (TimeElapsed > (1000 * 60 * 3))   // If more than 3 minutes has gone by...
            {
                watchForInstallTimer.Enabled = false;
                label1.Text = "The update should have ended by now. You can return to the T.O.V.A., but if the install was not complete, you may encounter problems.\n\nPlease contact T.O.V.A. Tech Support for more assistance.";

                btnReturn.Visible = true;
                return;
            }

            var ProcList = Process.GetProcessesByName(ProcessToWatch);
            
            if (WatchingProcess)
            {
                if (ShowDetails)
                {
                    label1.Text = "Waiting for install process '" + ProcessToWatch + "' to complete.";
                }
                else
                {
                    label1.Text = "Waiting for install to complete.";
                }

                // The timer is stopped before ReturnToJUI, so no later tick overwrites "All done!"
                // or runs this check again.
                if (ProcList.GetLength(0) == 0)
                {
                    watchForInstallTimer.Enabled = false;
                    label1.Text = "All done!";

                    ReturnToJUI();
                }
            }
            else
            {
                if (ShowDetails)
                {
                    label1.Text = "Waiting for install process '" + ProcessToWatch + "' to start.";
                }
                else
                {
                    label1.Text = "Waiting for install to start.";
                }

                // Once the process is active, watch it until it completes.
                WatchingProcess = !(ProcList.GetLength(0) == 0);
            }
        }

        private void watchForInstallTimer_Tick(object sender, EventArgs e)
        {
            // This counts intervals, not wall-clock time; label clicks add nothing.
            TimeElapsed += watchForInstallTimer.Interval;
            CheckProcesses();
        }

        /// <summary>
        /// Sends "UPDATE" plus the full path as ASCII to the loopback address and returns what a
        /// single Read received. Any exception becomes a string starting with "ERROR:", so the
        /// caller only has to check Contains("ERROR").
        /// </summary>
        private string SendUpdateCommand(string file)
        {
            int port = 26000;
            const string localhostIP = "127.0.0.1";
            string sReturnString = "";

            try
            {
                label1.Text = "Verifying update - '" + file + "'...";

                TcpClient client = new TcpClient(localhostIP, port);

                Byte[] data = System.Text.Encoding.ASCII.GetBytes("UPDATE" + file);

                NetworkStream stream = client.GetStream();

                stream.Write(data, 0, data.Length);
                Byte[] readingData = new Byte[client.ReceiveBufferSize];

                // Read the first batch of the TcpServer response bytes.
                var iResponse = stream.Read(readingData, 0, client.ReceiveBufferSize);
                sReturnString = System.Text.Encoding.ASCII.GetString(readingData, 0, iResponse);

                if (sReturnString.Contains("ERROR"))
                {
                    string DetailedError = "The update could not be verified. Instead, this updater received this response from the service:\n\n";
                    // Drops the reply's final character before showing it; an empty reply can't
                    // reach here because it doesn't contain "ERROR".
                    DetailedError += sReturnString.Remove(sReturnString.Length - 1);
                    DetailedError += "\n\nWhen you return to the T.O.V.A., the T.O.V.A. can try to update again.";

                    label1.Text = DetailedError;
                }
                else
                {
                    label1.Text = "Update verified...";
                }

                client.Close();
            }
            catch (Exception e)
            {
                sReturnString = "ERROR:\n\nThere was an error contacting the PTE Activation service.\n\n" + e.Message;
                label1.Text = sReturnString;
            }

            return (sReturnString);
        }

        private void updater_form_Load(object sender, EventArgs e)
        {
            WatchingProcess = false;
            
            // This process should receive only one parameter
            if (System.Environment.GetCommandLineArgs().GetLength(0) < 2)
            {
                // With no argument after the program path there is nothing to verify, so the form
                // closes before the verify timer is started.
                Close();
                return;
            }

            // Verification then runs on the timer's first tick, 500 ms later, instead of inside
            // Load.
            verifyUpdateTimer.Enabled = true;
        }

        private void label1_Click(object sender, EventArgs e)
        {
            // Clicks matter only while the watch timer runs; they refresh the text at once without
            // adding to TimeElapsed.
            if (watchForInstallTimer.Enabled == true)
            {
                ShowDetails = !ShowDetails;
                CheckProcesses();
            }
        }

        private void verifyUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Disabled first, so verification happens only once.
            verifyUpdateTimer.Enabled = false;

            // Parameter is a full file name -- extract the last part, removing .exe
            var UpdatePath = System.Environment.GetCommandLineArgs()[1];
            // LastIndexOf gives -1 when there is no backslash, which makes offset 0.
            int offset = UpdatePath.LastIndexOf('\\') + 1;

            if (offset <= 0)    // If file name does not contain a slash...
            {
                Close();
                return;
            }

            ProcessToWatch = UpdatePath.Substring(offset, UpdatePath.Length - offset - ".exe".Length);

            var resp = SendUpdateCommand(UpdatePath);
            // The label already shows the message from SendUpdateCommand; watching never starts,
            // and the Return button is the way out.
            if (resp.Contains("ERROR"))
            {
                // The update was not verified, but we will try to re-run it later.
                btnReturn.Visible = true;
                return;
            }

            var ProcList = Process.GetProcessesByName(ProcessToWatch);
            // The installer may already be running at this point; if so, CheckProcesses begins by
            // waiting for it to exit.
            WatchingProcess = !(ProcList.GetLength(0) == 0);

            TimeElapsed = 0;

            watchForInstallTimer.Enabled = true;
        }


        private void btnReturn_Click(object sender, EventArgs e)
        {
            // The button is shown only after a timeout or a verification error, and it uses the
            // same return path as a completed install.
            ReturnToJUI();
        }
    }
}
