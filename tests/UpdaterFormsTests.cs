/*
 * These tests create UpdaterForm and updater_form in this process without ever showing them. They
 * use reflection to set private fields and call the private methods that the forms' timers would
 * call. Both forms are held to the same label text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using teltelor;
using Xunit;
using static Tests.StandInPC;

namespace Tests
{
    /// <summary>
    /// The updater's form and its older twin, driven in this process through the handlers and
    /// methods that their timers call.
    /// </summary>
    public class UpdaterFormsTests
    {
        /// <summary>
        /// Looks up a non-public instance method by name and invokes it on the form. Set below does
        /// the same for a field.
        /// </summary>
        static object Call(Form form, string method, params object[] args)
        {
            return form.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        static void Set(Form form, string field, object value)
        {
            form.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, value);
        }

        [Fact]
        public void TheTimeoutNoticeStaysOnTheForm()
        {
            // No StandInPC is needed here, because the watched name matches no process and no
            // service is contacted.
            foreach (Form form in new Form[] { new UpdaterForm(), new updater_form() })
            {
                Set(form, "ProcessToWatch", "no-such-installer");
                // Each form gets its own elapsed value of type long. One tick with nothing to
                // watch then shows the timeout notice.
                Set(form, "TimeElapsed", form is UpdaterForm ? 900000L : 180000L);
                Call(form, "watchForInstallTimer_Tick", null, EventArgs.Empty);
                Assert.StartsWith("The update should have ended by now.", form.Controls["label1"].Text);
                form.Dispose();
            }
        }

        [Fact]
        public void TheFormShowsTheServiceReplyOrThatTheServiceIsNotThere()
        {
            using (StandInPC pc = new StandInPC())
            {
                string installer = pc.WinPath("dl/setup.exe");
                Form[] forms = { new UpdaterForm(), new updater_form() };
                foreach (Form form in forms)
                {
                    // The service has not started yet, so nothing listens on its port and each
                    // form shows the contact error.
                    Call(form, "SendUpdateCommand", installer);
                    Assert.StartsWith("ERROR:\n\nThere was an error contacting the PTE Activation service.", form.Controls["label1"].Text);
                }

                // With GPGExe pointing at a file that does not exist, verification fails with a
                // file-not-found error. The empty setup.exe and .sig files give the service
                // something to verify.
                pc.WriteIni("GPGExe=missing.exe");
                pc.StartService();
                File.WriteAllText(pc.C + "/dl/setup.exe", "");
                File.WriteAllText(pc.C + "/dl/setup.exe.sig", "");
                foreach (Form form in forms)
                {
                    Call(form, "SendUpdateCommand", installer);
                    // Each form places the service's error reply between its own opening sentence
                    // and a closing line about trying again.
                    Assert.StartsWith("The update could not be verified. Instead, this updater received this response from the service:\n\n" + Error, form.Controls["label1"].Text);
                    Assert.EndsWith("Cannot find the specified file\n\nWhen you return to the T.O.V.A., the T.O.V.A. can try to update again.", form.Controls["label1"].Text);
                    form.Dispose();
                }
                // The updater deletes the download that could not be verified.
                Assert.Empty(Directory.GetFiles(pc.C + "/dl"));
            }
        }
    }
}
