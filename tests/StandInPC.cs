using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Every test talks to the service's one port, 26000, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A new stand-in PC in a temporary folder, whose programs run through stubs/windows.sh as
    /// the README runs them.
    /// </summary>
    public sealed class StandInPC : IDisposable
    {
        public const string Error = "ERROR - PTE Activation service failed - ";
        public const string InstallLog = "/usr/share/TALVITEC/talvitec_8_install.log";
        static readonly string Repo = FindRepo();

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pte-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        private Process service;

        public StandInPC()
        {
            Directory.CreateDirectory(C + "/PTE/bin");
            Directory.CreateDirectory(C + "/dl");
            Directory.CreateDirectory(Dir + "/gnupg");
        }

        /// <summary>The system drive, C:\ to the programs.</summary>
        public string C
        {
            get { return Dir + "/C:"; }
        }

        public string FrontEndLog
        {
            get { return Dir + "/frontend.log"; }
        }

        static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(dir + "/stubs/windows.sh"))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>A file on the drive as the programs name it: "dl/a.exe" gives ".../C:\dl\a.exe".</summary>
        public string WinPath(string onDrive)
        {
            return C + "\\" + onDrive.Replace('/', '\\');
        }

        public void WriteIni(params string[] lines)
        {
            File.WriteAllText(C + "/PTE/bin/EvbeRio.ini", string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>Writes string values under HKEY_LOCAL_MACHINE\Software\The TALVITEC Company\KEY.</summary>
        public void WriteRegistry(string key, params string[] namesAndValues)
        {
            string dir = Dir + "/registry/LocalMachine/software/the talvitec company/" + key.ToLower();
            Directory.CreateDirectory(dir);
            string values = "";
            for (int i = 0; i < namesAndValues.Length; i += 2)
                values += "<value name=\"" + namesAndValues[i] + "\" type=\"string\">" + namesAndValues[i + 1] + "</value>\n";
            File.WriteAllText(dir + "/values.xml", "<values>\n" + values + "</values>\n");
        }

        static ProcessStartInfo Command(string file, string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            return info;
        }

        /// <summary>Runs "stubs/windows.sh PROGRAM ARGS..." on this PC.</summary>
        public Process Start(string program, params string[] args)
        {
            ProcessStartInfo info = Command("bash", new[] { Repo + "/stubs/windows.sh", program }.Concat(args).ToArray());
            info.EnvironmentVariables["MACHINE"] = Dir;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        /// <summary>Runs a command to its end with this PC's keyring; it must succeed.</summary>
        public void Run(string file, params string[] args)
        {
            ProcessStartInfo info = Command(file, args);
            info.EnvironmentVariables["GNUPGHOME"] = Dir + "/gnupg";
            Process process = Process.Start(info);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(200);
        }

        public void StartService()
        {
            service = Start("service");
            WaitFor(() => { try { return Send("PREPARED") != null; } catch (SocketException) { return false; } });
        }

        public void StopService()
        {
            Run("kill", "-TERM", service.Id.ToString());
            Assert.True(service.WaitForExit(20000));
        }

        /// <summary>
        /// One request on its own connection, as every client sends it; gives all that the service
        /// sends before it closes the connection, less the last newline.
        /// </summary>
        public static string Send(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 26000))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                client.ReceiveTimeout = 10000;
                string reply = new StreamReader(client.GetStream()).ReadToEnd();
                return reply.EndsWith("\n") ? reply.Remove(reply.Length - 1) : reply;
            }
        }

        /// <summary>Copies SOURCE to C:\dl\setup.exe and signs it with a new key; gives its path.</summary>
        public string SignedInstaller(string source)
        {
            string installer = C + "/dl/setup.exe";
            File.Copy(source, installer);
            Run("chmod", "+x", installer);
            Run("gpg", "--batch", "--passphrase", "", "--quick-gen-key", "pte-test", "ed25519");
            Run("gpg", "--batch", "--detach-sign", "-o", installer + ".sig", installer);
            return WinPath("dl/setup.exe");
        }

        public void Dispose()
        {
            if (service != null && !service.HasExited)
            {
                service.Kill();
                service.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }
    }
}
