using System.ServiceProcess;
using System.Net.Sockets;
using System.Net;
using System;
using System.Text;
using System.Diagnostics;

namespace teltelor
{
  /// <summary>
  /// Summary description for TimeServerService.
  /// </summary>
  public class TimeServerService : ServiceBase
  {
    private System.ComponentModel.Container components;
    private TcpListener listener;
    private AdminServant teltelor;
    private System.Threading.Thread t; 
    private volatile bool stopping; // set by OnStop: only its own STOP ends the thread
    public service_logger log;

    public TimeServerService()
    {
      InitializeComponent();
    }

    // The main entry point for the process
    static void Main()
    {
      System.ServiceProcess.ServiceBase.Run(new TimeServerService());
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
      this.log = new service_logger();
      try
      {
        this.teltelor = new AdminServant(this.log);
        this.listener = new TcpListener(IPAddress.Parse(this.teltelor.mIPAddress), int.Parse(this.teltelor.mPort));
        this.listener.Start();
      }
      catch (Exception e)
      {
        this.log.Post("Error: " + e.Message, System.Diagnostics.EventLogEntryType.Error);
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
      TcpClient tc = new TcpClient(this.teltelor.mIPAddress, int.Parse(this.teltelor.mPort));
      byte[] s = System.Text.Encoding.ASCII.GetBytes("STOP");
      tc.GetStream().Write(s,0,s.Length);
      tc.Close();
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
          byte[] b = new byte[100];
          int k = s.Receive(b);
          string temp = System.Text.Encoding.ASCII.GetString(b, 0, k);
          temp = temp.Trim("\r\n".ToCharArray());
          this.log.EventType = System.Diagnostics.EventLogEntryType.SuccessAudit;
          this.log.Add("Received request: '" + temp + "'");
          exe = "";
          try
          {
            switch(temp)
            {
              case "EDID":
                this.dumpEDID();
                break;
              case "PREPARED":
                s.Send(Encoding.ASCII.GetBytes((this.teltelor.IsPrepared().ToUpper() + "\n").ToCharArray()));
                this.log.Post("Success!");
                continue;
              case "PREBOOT":
              case "PREPARE":
                this.teltelor.PTEPrepare();
                break;
              case "CLEANUP":
                this.teltelor.PTECleanUp();
                break;
              case "STOP":
                done = this.stopping;
                continue;
              default:
                if(temp.StartsWith("UPDATE", StringComparison.Ordinal))
                {
                  exe = temp.Substring(6);
                  if(!this.teltelor.UpdateLock(exe))
                  {
                    throw new Exception("Update exe would not unlock!");
                  }
                  if(!this.teltelor.UpdateVerify(exe))
                  {
                    throw new Exception("Signature verification failed!");
                  }
                }
                else if(temp.StartsWith("GETLOG", StringComparison.Ordinal))
                {
                  string filename = temp.Substring(6);
                  this.log.Add("Exporting event log to '" + filename + "'");
                  string folder = System.IO.Path.GetFullPath(this.teltelor.mInstallDir.Replace('\\', '/'));
                  if(!System.IO.Path.GetFullPath(filename.Replace('\\', '/')).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                  {
                    throw new Exception("'" + filename + "' is not inside '" + this.teltelor.mInstallDir + "'");
                  }
                  this.log.Export(filename);
                }
                else
                {
                  throw new Exception("Received bad command from client - '" + temp + "'," + temp.Length);
                }
                break;
              case "REBOOT":
                break;
            }
            switch(temp)
            {
              case "REBOOT":
              case "PREBOOT":
                s.Send(Encoding.ASCII.GetBytes("DONE\n".ToCharArray()));
                this.teltelor.PTEReboot();
                done = true;
                break;
            }
            this.log.Post("Success!");
            if(!done)
            {
              s.Send(Encoding.ASCII.GetBytes("DONE\n".ToCharArray()));
            }
            if(exe != "")
            {
              this.log.Add("Continuing request: 'UPDATE','" + exe + "'");
              this.teltelor.UpdateRun(exe);
              this.log.Post("Success!", EventLogEntryType.SuccessAudit);
            }
          }
          catch (Exception e) 
          {
            s.Send(System.Text.Encoding.ASCII.GetBytes(("ERROR - PTE Activation service failed - " + e.Message + "\n").ToCharArray()));
            throw e;
          }
          finally
          {
            s.Close();
          }
        } 
        catch (Exception e)
        {  
          this.log.Post("Error: " + e.Message + "\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
        }
      }
    }
  }
}
