/*
 * Runs a Windows service that listens on a TCP address and port taken from an AdminServant and
 * handles one short ASCII command per connection. OnStart creates the logger, servant and
 * listener, then starts a worker thread on Start. That thread accepts sockets in a loop, passes
 * each command to the servant or logger, replies with DONE, a status or an ERROR line, and then
 * closes the socket. OnStop wakes the blocked accept by sending STOP to its own listener, then
 * joins the thread.
 */
using System.ServiceProcess;
using System.Net.Sockets;
using System.Net;
using System;
using System.Text;
using System.Diagnostics;

namespace teltelor
{
  /// <summary>
  /// Summary description for EvbeRioService.
  /// </summary>
  public class EvbeRioService : ServiceBase
  {
    private System.ComponentModel.Container components;
    private TcpListener listener;
    private AdminServant servant;
    private System.Threading.Thread t; 
    private volatile bool stopping; // set by OnStop: only its own STOP ends the thread
    public service_logger log;

    public EvbeRioService()
    {
      InitializeComponent();
    }

    // The main entry point for the process
    static void Main()
    {
      System.ServiceProcess.ServiceBase.Run(new EvbeRioService());
    }

    private void InitializeComponent()
    {
      this.CanShutdown = true;
      this.ServiceName = "TALVITEC 8 PTE Activation";
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if(components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    protected override void OnStart(string[] args)
    {
      // The log is created before the try so that the catch can post a startup failure.
      this.log = new service_logger();
      try
      {
        this.servant = new AdminServant(this.log);
        // mIPAddress and mPort are strings parsed here, so a malformed value throws into the catch
        // below.
        this.listener = new TcpListener(IPAddress.Parse(this.servant.mIPAddress), int.Parse(this.servant.mPort));
        this.listener.Start();
      }
      catch (Exception e)
      {
        this.log.Post("Error: " + e.Message, System.Diagnostics.EventLogEntryType.Error);
        // Rethrowing makes OnStart fail, so the service does not report itself as started.
        throw e;
      }
      
      this.log.Add(this.ServiceName + " starting");
      this.t = new System.Threading.Thread(new System.Threading.ThreadStart(this.Start));
      t.Start();
    }

    protected override void OnStop()
    {
      this.log.Add(this.ServiceName + " stopping");
      this.log.EventType = EventLogEntryType.SuccessAudit;
      this.stopping = true;
      // AcceptSocket blocks until a client connects, so this self-connection wakes the worker.
      // stopping is set first so that the worker's STOP case ends its loop.
      TcpClient tc = new TcpClient(this.servant.mIPAddress, int.Parse(this.servant.mPort));
      byte[] bytes = System.Text.Encoding.ASCII.GetBytes("STOP");
      tc.GetStream().Write(bytes,0,bytes.Length);
      tc.Close();
      // Waits for the worker to leave its loop before the listener is stopped.
      this.t.Join();
      this.listener.Stop();
      this.log.Add("Socket closed.");
      this.log.Post(this.ServiceName + " stopped!");
      this.log.Close();
    }

    private void dumpEDID()
    {
      this.log.Add("Testing dumpedid");
      Process cmd = new Process();
      cmd.StartInfo.UseShellExecute = false;
      cmd.StartInfo.FileName = @"c:\download\dumpedid\dumpedid.exe";
      cmd.StartInfo.RedirectStandardOutput = true;
      cmd.Start();
      // Reading all output before WaitForExit means the 30-second wait begins only once the
      // process has closed its output.
      this.log.Add(cmd.StandardOutput.ReadToEnd());
      cmd.WaitForExit(30000);
      cmd.Close();
    }

    public void Start()
    {
      bool done = false;
      string exe=""; // the update exe to run once this request's reply is sent
      this.log.Post(this.ServiceName + " started!", EventLogEntryType.SuccessAudit);
      while (!done)
      { 
        try
        {
          Socket s = listener.AcceptSocket();
          // A single Receive of at most 100 bytes is taken as the whole command, so a longer or
          // split message is cut off.
          byte[] request = new byte[100];
          int received = s.Receive(request);
          string req = System.Text.Encoding.ASCII.GetString(request, 0, received);
          // Only CR and LF are removed, from both ends, so "STOP\r\n" becomes "STOP".
          req = req.Trim("\r\n".ToCharArray());
          this.log.EventType = System.Diagnostics.EventLogEntryType.SuccessAudit;
          this.log.Add("Received request: '" + req + "'");
          exe = "";
          try
          {
            switch(req)
            {
              case "EDID":
                this.dumpEDID();
                break;
              case "PREPARED":
                s.Send(Encoding.ASCII.GetBytes(this.servant.IsPrepared().ToUpper() + "\n"));
                this.log.Post("Success!");
                // continue skips the shared DONE reply below, but finally still closes the socket.
                continue;
              case "PREBOOT":
              case "PREPARE":
                this.servant.PTEPrepare();
                break;
              case "CLEANUP":
                this.servant.PTECleanUp();
                break;
              case "STOP":
                // A STOP arriving while stopping is false only closes that connection, and the
                // loop keeps running.
                done = this.stopping;
                continue;
              default:
                if(req.StartsWith("UPDATE", StringComparison.Ordinal))
                {
                  // Keeps everything after the six-letter prefix, so "UPDATEa.exe" gives "a.exe".
                  // That exe runs only after DONE has been sent.
                  exe = req.Substring(6);
                  if(!this.servant.UpdateLock(exe))
                  {
                    throw new Exception("Update exe would not unlock!");
                  }
                  if(!this.servant.UpdateVerify(exe))
                  {
                    throw new Exception("Signature verification failed!");
                  }
                }
                else if(req.StartsWith("GETLOG", StringComparison.Ordinal))
                {
                  string filename = req.Substring(6);
                  this.log.Add("Exporting event log to '" + filename + "'");
                  // Both paths get slashes for backslashes and are made full before a
                  // case-insensitive prefix comparison against the install folder.
                  string folder = System.IO.Path.GetFullPath(this.servant.mInstallDir.Replace('\\', '/'));
                  if(!System.IO.Path.GetFullPath(filename.Replace('\\', '/')).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                  {
                    throw new Exception("'" + filename + "' is not inside '" + this.servant.mInstallDir + "'");
                  }
                  this.log.Export(filename);
                }
                else
                {
                  throw new Exception("Received bad command from client - '" + req + "'," + req.Length);
                }
                break;
              case "REBOOT":
                break;
            }
            // REBOOT and PREBOOT send DONE before PTEReboot and set done. This skips the later
            // DONE and ends the loop.
            switch(req)
            {
              case "REBOOT":
              case "PREBOOT":
                s.Send(Encoding.ASCII.GetBytes("DONE\n"));
                this.servant.PTEReboot();
                done = true;
                break;
            }
            this.log.Post("Success!");
            if(!done)
            {
              s.Send(Encoding.ASCII.GetBytes("DONE\n"));
            }
            if(exe != "")
            {
              this.log.Add("Continuing request: 'UPDATE','" + exe + "'");
              this.servant.UpdateRun(exe);
              this.log.Post("Success!", EventLogEntryType.SuccessAudit);
            }
          }
          catch (Exception e) 
          {
            // The client gets the error text, then the exception is passed to the outer catch for
            // logging.
            s.Send(System.Text.Encoding.ASCII.GetBytes("ERROR - PTE Activation service failed - " + e.Message + "\n"));
            throw e;
          }
          finally
          {
            s.Close();
          }
        } 
        catch (Exception e)
        {  
          // A failed request is logged, and the loop goes on to accept the next connection.
          this.log.Post("Error: " + e.Message + "\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
        }
      }
    }
  }
}
