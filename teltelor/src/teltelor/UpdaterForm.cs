/*
 * Takes an installer path as the first command-line argument, asks a local service to verify it,
 * then waits for a process named after the installer to appear and exit before handing control
 * back to the front end. Load enables verifyUpdateTimer, whose single tick sends the verify
 * command and, on success, starts watchForInstallTimer. Each tick of that timer adds its interval
 * to TimeElapsed and calls CheckProcesses, which moves from waiting-to-start to waiting-to-finish
 * through WatchingProcess. Errors are logged through UpdaterLogger and reveal the return button.
 * ReturnToJUI blocks until the front end exits and then quits the updater.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using cyrorex;
using teltelor;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.IO;

namespace teltelor
{
    public class UpdaterForm : Form
    {
        public UpdaterForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The installer's file name without its last four characters, because GetProcessesByName
        /// takes names without the extension.
        /// </summary>
        private string ProcessToWatch;
        /// <summary>
        /// Milliseconds summed from watch timer ticks; reset to 0 just before watching begins.
        /// </summary>
        private long TimeElapsed = 0;
        /// <summary>
        /// Completion is only detected after this becomes true, so an installer that starts and
        /// ends between two ticks is never seen, and only the timeout ends the wait.
        /// </summary>
        private bool WatchingProcess;
        private bool ShowDetails = false;

        private IContainer components = null;
        private Label label1;
        private System.Windows.Forms.Timer watchForInstallTimer;
        private System.Windows.Forms.Timer verifyUpdateTimer;
        private Button btnReturn;

        /// <summary>
        /// Return to the front end.
        /// </summary>
        /// 
        private void ReturnToJUI()
        {
            // RunTALVITEC waits for the front end to exit, so this thread blocks and Exit runs only
            // after that process ends.
            cyrorex.cyrorex.RunTALVITEC("--updated");
            Application.Exit();
        }
        private void CheckProcesses()
        {
            // 900000 ms is 15 minutes, or 300 ticks of 3000 ms.
            if(TimeElapsed > 900000)
            {
                watchForInstallTimer.Enabled = false;
                label1.Text = "The update should have ended by now. You can return to the T.O.V.A., but if the install was not complete, you may encounter problems." +  
                    "\n\nPlease contact T.O.V.A. Tech Support for more assistance.";
                flagError("There was a timeout waiting for update to end.");
                return;
            }
            Process[] processes = Process.GetProcessesByName(ProcessToWatch);
            if (WatchingProcess)
            {
                if(ShowDetails)
                    label1.Text = "Waiting for install process '" + ProcessToWatch + "' to complete.";
                else
                    label1.Text = "Waiting for install to complete.";
                label1.Text += "\n\nThis could take a while if additional components need to be downloaded.";
                // Once watching, no matching process means the installer has exited.
                if (processes.GetLength(0) == 0)
                {
                    watchForInstallTimer.Enabled = false;
                    label1.Text = "All done!";
                    ReturnToJUI();
                }
            }
            else
            {
                if(ShowDetails)
                    label1.Text = "Waiting for install process '" + ProcessToWatch + "' to start.";
                else
                    label1.Text = "Waiting for install to start.";
                    
                // Going from not watching to watching only changes state here; completion is
                // checked on a later tick.
                if(processes.GetLength(0) != 0)
                    WatchingProcess = true;
                else
                    WatchingProcess = false;
            }
        }

        private void watchForInstallTimer_Tick(object sender, EventArgs e)
        {
            // The interval is 3000 ms from InitializeComponent, so each tick adds 3000.
            TimeElapsed += watchForInstallTimer.Interval;
            CheckProcesses();
        }

        private string SendUpdateCommand(string file)
        {
            int servPort = 26000;
            string servIP = "127.0.0.1";
            string reply;
            try
            {
                label1.Text = "Verifying update - '" + file + "'...";

                // Create a TCPClient object at the IP and port no.
                TcpClient client = new TcpClient(servIP, servPort);
                
                // Ask the service to verify the update at this path
                byte[] data = System.Text.Encoding.ASCII.GetBytes("UPDATE" + file);
                
                // The reply is taken from a single Read of at most ReceiveBufferSize bytes.
                client.GetStream().Write(data, 0, data.Length);
                byte[] bytes = new byte[client.ReceiveBufferSize];
                int bytesRead = client.GetStream().Read(bytes, 0, client.ReceiveBufferSize);
                reply = System.Text.Encoding.ASCII.GetString(bytes, 0, bytesRead);
                
                // Any reply containing "ERROR" counts as a failed verification.
                if (reply.Contains("ERROR"))
                {
                    flagError(reply);
                    int pathBreak = file.LastIndexOf('\\');
                    foreach (string downloaded in Directory.GetFiles(file.Substring(0, pathBreak), file.Substring(pathBreak + 1) + "*.*"))
                        File.Delete(downloaded);
                    string replyMessage = "The update could not be verified. Instead, this updater received this response from the service:\n\n"
                        + reply.Remove(reply.Length - 1);
                    replyMessage += "\n\nWhen you return to the T.O.V.A., the T.O.V.A. can try to update again.";
                    label1.Text = replyMessage;
                }
                else
                {
                    label1.Text = "Update verified...";
                }
                
                client.Close();
            }
            catch (Exception ex)
            {
                // Starting with "ERROR" makes connection failures pass the caller's Contains check
                // the same way a service refusal does.
                reply = "ERROR:\n\nThere was an error contacting the PTE Activation service.\n\n" + ex.Message;
                label1.Text = reply;
            }
            return reply;
        }
        private void UpdaterForm_Load(object sender, EventArgs e)
        {
            WatchingProcess = false;
            // Index 0 is the updater's own executable, so fewer than two entries means no
            // installer path was given.
            if (Environment.GetCommandLineArgs().GetLength(0) < 2)
            {
                Close();
                return;
            }
            // Verification runs on the timer's first tick, 500 ms later, after Load has returned.
            verifyUpdateTimer.Enabled = true;
        }

        private void label1_Click(object sender, EventArgs e)
       {
            // The toggle only works while the watch timer runs. This call does not add to
            // TimeElapsed, but it can still detect completion and return.
            if (watchForInstallTimer.Enabled)
            {
                ShowDetails = !ShowDetails;
                // Refreshes the text at once.
                CheckProcesses();
            }
        }

        private void verifyUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Disabled first so verification runs only once.
            verifyUpdateTimer.Enabled = false;
            string path = Environment.GetCommandLineArgs()[1];
            int slash = path.LastIndexOf('\\') + 1;
            if (slash <= 0)
            {
                Close();
                return;
            }
            ProcessToWatch = path.Substring(slash, (path.Length - slash) - ".exe".Length);
            string result = SendUpdateCommand(path);
            // On failure the watch timer is never started, and the button shown by flagError is
            // the way out.
            if (result.Contains("ERROR"))
            {
                flagError(result);
                return;
            }
            // An installer that is already running is treated as watched from the first tick.
            Process[] processes = Process.GetProcessesByName(ProcessToWatch);
            if (processes.GetLength(0) != 0)
                WatchingProcess = true;
            else
                WatchingProcess = false;
            TimeElapsed = 0;
            watchForInstallTimer.Enabled = true;
        }

        private void flagError(string error)
        {
            // Each call writes a new "### Started install at … ###" header, then a "# UPDATER
            // ERROR #" marker and the message, all to the one static log listener.
            UpdaterLogger logger = new UpdaterLogger("Started install at " + DateTime.Now.ToString());
            logger.MinorAdd("UPDATER ERROR");
            logger.Add(error);
            btnReturn.Visible = true;
        }

        private void btnReturn_Click(object sender, EventArgs e)
        {
            ReturnToJUI();
        }

        private void UpdaterForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(e.KeyChar == (char)Keys.Escape)
            {
                ReturnToJUI();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UpdaterForm));
            this.label1 = new Label();
            this.watchForInstallTimer = new System.Windows.Forms.Timer(this.components);
            this.verifyUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.btnReturn = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new Font("Microsoft Sans Serif", 7.8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(20, 18);
            this.label1.Name = "label1";
            this.label1.Size = new Size(442, 162);
            this.label1.TabIndex = 0;
            this.label1.Text = "Installing a T.O.V.A. 8 update...";
            this.label1.TextAlign = ContentAlignment.TopCenter;
            this.label1.Click += new EventHandler(this.label1_Click);
            // 
            // watchForInstallTimer
            // 
            this.watchForInstallTimer.Interval = 3000;
            this.watchForInstallTimer.Tick += new EventHandler(this.watchForInstallTimer_Tick);
            // 
            // verifyUpdateTimer
            // 
            this.verifyUpdateTimer.Interval = 500;
            this.verifyUpdateTimer.Tick += new EventHandler(this.verifyUpdateTimer_Tick);
            // 
            // btnReturn
            // 
            this.btnReturn.Location = new Point(178, 193);
            this.btnReturn.Margin = new Padding(2);
            this.btnReturn.Name = "btnReturn";
            this.btnReturn.Size = new Size(128, 28);
            this.btnReturn.TabIndex = 1;
            this.btnReturn.Text = "&Return to the T.O.V.A.";
            this.btnReturn.UseVisualStyleBackColor = true;
            this.btnReturn.Visible = false;
            this.btnReturn.Click += new EventHandler(this.btnReturn_Click);
            // 
            // UpdaterForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(484, 232);
            this.Controls.Add(this.btnReturn);
            this.Controls.Add(this.label1);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "UpdaterForm";
            this.Text = "T.O.V.A. Update Manager";
            this.Load += new EventHandler(this.UpdaterForm_Load);
            this.KeyPress += new KeyPressEventHandler(this.UpdaterForm_KeyPress);
            this.ResumeLayout(false);
        }
    }
}
