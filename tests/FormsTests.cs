/*
 * These tests run the launcher and the updater as child processes through StandInPC.Start. Each
 * test uses a fresh StandInPC that is disposed at its end. They judge the programs by what they
 * leave behind: the front end's log file, the shared install log, exit codes, and whether a
 * process is still running.
 */
using System.Diagnostics;
using System.IO;
using Xunit;
using static Tests.StandInPC;

namespace Tests
{
    /// <summary>The launcher and the updater, run under Xvfb with the stand-in front end.</summary>
    public class FormsTests
    {
        [Fact]
        public void LauncherStartsTheFrontEndInExtWithEachArgument()
        {
            using (StandInPC pc = new StandInPC())
            {
                // With no registry values written, the expected command is PTE/ext with -jar
                // frontend.jar. Every argument is logged in its own brackets, so the spaced
                // argument arriving as one bracket shows it was passed whole.
                Process launcher = pc.Start("launcher", "--user", "Jane Doe");
                Assert.True(launcher.WaitForExit(30000));
                Assert.Equal(pc.C + "/PTE/ext [-jar] [frontend.jar] [--user] [Jane Doe]\n", File.ReadAllText(pc.FrontEndLog));
            }
        }

        [Fact]
        public void LauncherStaysOnErrorWindowWithoutTheFrontEnd()
        {
            using (StandInPC pc = new StandInPC())
            {
                pc.WriteRegistry("T.O.V.A. 8", "JavaExe", pc.Dir + "/missing/java", "Install Path", pc.C + "/PTE", "Java Args", "-jar frontend.jar");
                Process launcher = pc.Start("launcher");
                // A launcher still running after eight seconds is waiting on its error window,
                // which closes only through OK, so the test kills it.
                Assert.False(launcher.WaitForExit(8000));
                launcher.Kill();
            }
        }

        [Fact]
        public void UpdaterWatchesTheInstallerThenReturnsToTheFrontEnd()
        {
            using (StandInPC pc = new StandInPC())
            {
                // The service passes UpdateArgs to the installer, which is sleep here, so there is
                // an installer process for the updater to watch for about five seconds.
                pc.WriteIni("UpdateArgs=5");
                pc.StartService();
                Process updater = pc.Start("updater", pc.SignedInstaller("/bin/sleep"));
                Assert.True(updater.WaitForExit(60000));
                Assert.Equal(0, updater.ExitCode);
                // No process named setup remains, so the watched installer ended before the
                // updater exited.
                Assert.Empty(Process.GetProcessesByName("setup"));
                Assert.Equal(pc.C + "/PTE/ext [-jar] [frontend.jar] [--updated]\n", File.ReadAllText(pc.FrontEndLog));
            }
        }

        [Fact]
        public void UpdaterErrorsAreLoggedAndDoNotReturnToTheFrontEnd()
        {
            using (StandInPC pc = new StandInPC())
            {
                pc.StartService();
                string installer = pc.SignedInstaller("/bin/sleep");
                // Appending to the signed file stops its detached signature from matching.
                File.AppendAllText(pc.C + "/dl/setup.exe", "tampered");
                // InstallLog is a fixed path shared by every run, so only text written after its
                // current length is read.
                long logStart = File.Exists(InstallLog) ? new FileInfo(InstallLog).Length : 0;
                string log = "";
                Process updater = pc.Start("updater", installer);
                // WaitFor polls up to 100 times at 200 ms and never fails by itself; the Matches
                // assertion that follows is what fails the test.
                WaitFor(() => (log = ReadFrom(InstallLog, logStart)).Contains("failed!"));
                Assert.Matches("### Started install at .* ###\n# UPDATER ERROR #\n" + Error + "Signature verification failed!\n", log);
                Assert.False(updater.HasExited);
                updater.Kill();

                // With no argument, or with a bare file name that has no folder, the updater exits
                // within 30 seconds. Because the front end log is never created, the front end was
                // not started.
                Assert.True(pc.Start("updater").WaitForExit(30000));
                Assert.True(pc.Start("updater", "setup.exe").WaitForExit(30000));
                Assert.False(File.Exists(pc.FrontEndLog));
            }
        }

        static string ReadFrom(string file, long start)
        {
            // FileShare.ReadWrite lets this read go ahead while the updater still has the log open
            // for writing.
            using (FileStream stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
