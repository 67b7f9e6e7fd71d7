/*
 * Each test writes ini lines or registry values into a fresh StandInPC, starts the service, and
 * sends one text command per TCP connection through Send. Replies are "DONE", "TRUE" or "FALSE",
 * or the Error prefix followed by a message. Some tests also check the files the service leaves on
 * the drive. Tests run one at a time because they share port 26000.
 */
using System.IO;
using System.Diagnostics;
using Xunit;
using static Tests.StandInPC;

namespace Tests
{
    /// <summary>The PTE Activation service, started under mono-service and asked over TCP.</summary>
    public class ServiceTests
    {
        [Fact]
        public void FirstStartWritesEveryIniFieldAndComposesBareFileNames()
        {
            using (StandInPC pc = new StandInPC())
            {
                pc.WriteIni("LogFile=defrag-test.log", "BootTimeout=7");
                pc.StartService();
                string ini = File.ReadAllText(pc.C + "/PTE/bin/EvbeRio.ini");
                // The ini held only two lines, yet after the first start every one of these fields
                // is present.
                foreach (string field in new[] { "IPAddress", "Port", "BootINIFile", "BootAltFile", "InstallDir",
                    "TALVITECBootPath", "LastBootINIBackup", "BackedUpFlagFile", "BootMenuTitle", "Mode",
                    "UpdateArgs", "GPGExe", "GPGFirstArgs", "SignatureExt" })
                    Assert.Contains("\r\n" + field + "=", ini);
                // A bare LogFile name is turned into a full path inside PTE/bin, written with
                // backslashes as WinPath gives it.
                Assert.Contains("\r\nLogFile=" + pc.WinPath("PTE/bin/defrag-test.log") + "\r\n", ini);
                Assert.Contains("\r\nBootTimeout=7\r\n", ini);
            }
        }

        [Fact]
        public void PrepareRewritesBootIniAndCleanUpRestoresIt()
        {
            using (StandInPC pc = new StandInPC())
            {
                pc.WriteIni("BootTimeout=7");
                pc.StartService();
                string original = File.ReadAllText(pc.C + "/BOOT.INI");

                Assert.Equal("DONE", Send("PREPARE"));
                // PREPARED reports the state that PREPARE left behind; later, after CLEANUP, it
                // reports FALSE.
                Assert.Equal("TRUE", Send("PREPARED"));
                string bootIni = File.ReadAllText(pc.C + "/BOOT.INI");
                // The rewritten BOOT.INI is padded to exactly 5000 characters. The backup checked
                // below is the original, trimmed and padded to the same length, so both files keep
                // one size.
                Assert.Equal(5000, bootIni.Length);
                // The timeout comes from BootTimeout=7, and the default entry becomes C:/GRLDR.
                Assert.StartsWith("; File adjusted to boot TALVITEC 8 PTE\r\n[boot loader]\r\ntimeout=7\r\ndefault=C:/GRLDR\r\n", bootIni);
                // TrimEnd removes the padding so the check can see the last real entry, which is
                // the added boot menu line.
                Assert.EndsWith("\\WINDOWS=\"Microsoft Windows XP Professional\" /fastdetect\r\nC:/GRLDR=\"T.O.V.A. 8 Precision Test Environment\"", bootIni.TrimEnd());
                Assert.Equal(original.Trim().PadRight(5000), File.ReadAllText(pc.C + "/TALVITEC8BT.ALT"));
                foreach (string file in new[] { "GRLDR", "TALVITEC8KRN.IMG", "TALVITEC8RT.IMG", "menu.lst" })
                    Assert.True(File.Exists(pc.C + "/" + file), file);
                // DefragOperation appends one line per file it is given, so both boot files appear
                // in this log.
                string defragLog = File.ReadAllText(pc.C + "/PTE/bin/Defrag.log");
                Assert.Contains("'C:/BOOT.INI'", defragLog);
                Assert.Contains("'C:/TALVITEC8BT.ALT'", defragLog);

                Assert.Equal("DONE", Send("CLEANUP"));
                Assert.Equal("FALSE", Send("PREPARED"));
                // CLEANUP puts the original BOOT.INI back character for character and removes the
                // RT image.
                Assert.Equal(original, File.ReadAllText(pc.C + "/BOOT.INI"));
                Assert.False(File.Exists(pc.C + "/TALVITEC8RT.IMG"));
            }
        }

        [Fact]
        public void PrepareRefusesBesideAnOlderVersionInTestModeOrWithoutBootIni()
        {
            using (StandInPC pc = new StandInPC())
            {
                Directory.CreateDirectory(pc.C + "/T7/Boot");
                File.WriteAllText(pc.C + "/T7/Boot/TestPath.dat", "C:\\TEST\\");
                // The 7.3 key gives its folder under "Installed Where". TestPath.dat in that
                // folder's Boot directory makes the service treat version 7 as entering Test mode.
                pc.WriteRegistry("T.O.V.A. 7.3", "Installed Where", pc.C + "/T7");
                pc.StartService();

                // A BOOT.ALT at the drive root is refused on its own, before TestPath.dat is
                // looked at.
                File.WriteAllText(pc.C + "/BOOT.ALT", "");
                Assert.Equal(Error + "'BOOT.ALT' found. TALVITEC 7 likely has a Test mode in progress. TALVITEC 8 Test mode aborted.", Send("PREPARE"));
                File.Delete(pc.C + "/BOOT.ALT");
                Assert.Equal(Error + "Installed TALVITEC 7 is entering Test mode. TALVITEC 8 'PREPARE' must abort.", Send("PREPARE"));
                // 7.4 names its install folder, and is looked for before 7.3.
                Directory.Move(pc.C + "/T7", pc.C + "/T74");
                // After the move, the 7.3 key points at a folder that no longer exists, so the
                // refusal that follows can only come from the 7.4 key.
                pc.WriteRegistry("T.O.V.A. 7.4", "Path", pc.C + "/T74");
                Assert.Equal(Error + "Installed TALVITEC 7 is entering Test mode. TALVITEC 8 'PREPARE' must abort.", Send("PREPARE"));
                File.Delete(pc.C + "/BOOT.INI");
                // Without BOOT.INI, the refusal names the missing file, and none of these refusals
                // leaves the PC prepared.
                Assert.StartsWith(Error + "'C:/BOOT.INI' could not be found.", Send("PREPARE"));
                Assert.Equal("FALSE", Send("PREPARED"));
            }
        }

        [Fact]
        public void UpdateRunsASignedInstallerWithUpdateArgs()
        {
            using (StandInPC pc = new StandInPC())
            {
                pc.WriteIni("UpdateArgs=/S /quiet");
                pc.StartService();
                // MACHINE reaches the script because Start sets it for the service, which the
                // installer runs under. Since echo joins "$@" with spaces, the check below cannot
                // tell one argument from two.
                File.WriteAllText(pc.Dir + "/installer.sh", "#!/bin/sh\necho \"$@\" > \"$MACHINE/installer.log\"\n");
                string installer = pc.SignedInstaller(pc.Dir + "/installer.sh");

                // The path follows "UPDATE" with no space between them. Because "DONE" may come
                // before the installer has written its log, the test waits for that file.
                Assert.Equal("DONE", Send("UPDATE" + installer));
                WaitFor(() => File.Exists(pc.Dir + "/installer.log"));
                Assert.Equal("/S /quiet\n", File.ReadAllText(pc.Dir + "/installer.log"));
            }
        }

        [Fact]
        public void UpdateDeletesATamperedInstaller()
        {
            using (StandInPC pc = new StandInPC())
            {
                pc.StartService();
                string installer = pc.SignedInstaller("/bin/sleep");
                File.AppendAllText(pc.C + "/dl/setup.exe", "tampered");

                Assert.Equal(Error + "Signature verification failed!", Send("UPDATE" + installer));
                // After a failed verification, both setup.exe and its .sig are deleted.
                Assert.Empty(Directory.GetFiles(pc.C + "/dl"));
            }
        }

        [Fact]
        public void BadCommandsAnswerErrorAndTheEventLogKeepsThemToTheStop()
        {
            using (StandInPC pc = new StandInPC())
            {
                pc.StartService();
                // Each error echoes the request and its length: "PREPARE NOW" is 11 characters and
                // "UP" is 2.
                Assert.Equal(Error + "Received bad command from client - 'PREPARE NOW',11", Send("PREPARE NOW"));
                Assert.Equal(Error + "Received bad command from client - 'UP',2", Send("UP"));
                // Only the service's own stop ends its requests.
                Assert.Equal("", Send("STOP"));

                // GETLOG refuses a path outside the PTE folder and writes nothing there.
                Assert.Equal(Error + "'" + pc.WinPath("events.txt") + "' is not inside '" + pc.WinPath("PTE/") + "'", Send("GETLOG" + pc.WinPath("events.txt")));
                Assert.False(File.Exists(pc.C + "/events.txt"));
                // GETLOG writes the service's events to the file it is given, including each
                // received request and each error text.
                Assert.Equal("DONE", Send("GETLOG" + pc.WinPath("PTE/events.txt")));
                string events = File.ReadAllText(pc.C + "/PTE/events.txt");
                Assert.Contains("Received request: 'PREPARE NOW'", events);
                Assert.Contains("Error: Received bad command from client - 'UP',2", events);

                // After SIGTERM, one of the event log files under the PC's eventlog folder records
                // that the service stopped.
                pc.StopService();
                Assert.Contains(Directory.GetFiles(pc.Dir + "/eventlog", "*.log", SearchOption.AllDirectories),
                    file => File.ReadAllText(file).Contains("TALVITEC 8 PTE Activation stopped!"));
            }
        }

        [Fact]
        public void InstallRunsTheServiceInstaller()
        {
            using (StandInPC pc = new StandInPC())
            {
                Process install = pc.Start("install");
                string output = install.StandardOutput.ReadToEnd();
                install.WaitForExit();
                Assert.Equal(0, install.ExitCode);
                // "OnCommitted" in the installer's output shows its commit step ran.
                Assert.Contains("OnCommitted", output);
            }
        }
    }
}
