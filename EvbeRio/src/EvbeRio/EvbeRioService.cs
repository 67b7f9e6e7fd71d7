using CSToCPPBridge;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace EvbeRio
{

/// <summary>
/// Special logging class for events
/// </summary>
public class TALVITECLog
{

	/// <summary>
	/// The application to log events to
	/// </summary>
	private EventLog mEventLog;
	
	/// <summary>
	/// The event
	/// </summary>
	private string mEventText;
	
	/// <summary>
	/// The event type
	/// </summary>
	private EventLogEntryType mEventType;
	
	/// <summary>
	/// The event source
	/// </summary>
	private string mEventSource = "TALVITEC 8 PTE Activation";
	
	
	/// <summary>
	/// Constructor
	/// </summary>
	public TALVITECLog()
	{
		// New event
		mEventText = "";
		
		// Create the event source if it does not exists
		if (!EventLog.SourceExists(mEventSource))
		{
			EventLog.CreateEventSource(mEventSource, mEventSource);
			Add("Event log created");
		}
		
		// Set the event type for general information
		mEventType = EventLogEntryType.Information;
		
		// Create the event log object
		mEventLog = new EventLog();
		mEventLog.Source = mEventSource;
		
		Add("Begin TALVITEC 8 PTE Activation service logging");
	}
	
	~TALVITECLog()
	{
	}
	
	/// <summary>
	/// Closes the event log
	/// </summary>
	public void Close()
	{
		// Just in case the event should not be logged
		if (mEventText != "")
			Post("Last details not logged!", EventLogEntryType.FailureAudit);
		
		// Close the event log
		mEventLog.Close();
	}
	
	/// <summary>
	/// Export the event log
	/// </summary>
	/// <param name="aFilename">The filename</param>
	public void Export(string aFilename)
	{
		System.IO.TextWriter w = new System.IO.StreamWriter(aFilename);
		string s;
		foreach (System.Diagnostics.EventLogEntry L in mEventLog.Entries)
		{
			s = "--------------\n";
			s += L.TimeGenerated.ToString("yyMMdd-HHmm");
			s += " - " + L.EntryType + "\n";
			s += L.Message + "\n\n";
			w.Write(s);
		}
		Add("- " + mEventLog.Entries.Count + " entries exported");
		w.Close();
	}
	
	/// <summary>
	/// The type property
	/// </summary>
	public EventLogEntryType EventType
	{
		get
		{
			return mEventType;
		}
		set
		{
			mEventType = value;
		}
	}
	
	/// <summary>
	/// Adds a line of text to the current log
	/// </summary>
	/// <param name="aText">The line</param>
	public void Add(string aText)
	{
		if (mEventText != "")
		{
			mEventText += "\r\n";
		}
		mEventText += aText;
	}
	
	/// <summary>
	/// Post the event to the applications event log
	/// </summary>
	public void Post()
	{
		if (mEventText != "")
		{
			mEventLog.WriteEntry(mEventText, mEventType);
			mEventText = "";
			mEventType = EventLogEntryType.Information;
		}
	}
	
	/// <summary>
	/// Post the event to the applications event log
	/// </summary>
	/// <param name="aType">The type</param>
	public void Post(EventLogEntryType aType)
	{
		mEventType = aType;
		Post();
	}
	
	/// <summary>
	/// Post the event to the applications event log
	/// </summary>
	/// <param name="aText">The text</param>
	/// <param name="aType">The type</param>
	public void Post(string aText, EventLogEntryType aType)
	{
		Add(aText);
		Post(aType);
	}
	
	/// <summary>
	/// Post the event to the applications event log
	/// </summary>
	/// <param name="aText">The text</param>
	public void Post(string aText)
	{
		Add(aText);
		Post();
	}
}

/// <summary>
/// Activation service that accepts requests over TCP
/// and dispatches them to the admin servant.
/// </summary>
public class EvbeRioService: System.ServiceProcess.ServiceBase
{
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.Container components;
	
	/// <summary>
	/// The tcp listening port for requests
	/// </summary>
	private TcpListener listener;
	
	/// <summary>
	/// The object for processing the requests
	/// </summary>
	private AdminServant servant;
	
	/// <summary>
	/// Thread that runs the service
	/// </summary>
	private Thread t;
	
	/// <summary>
	/// Set by OnStop, so that only its own STOP request ends the listening thread
	/// </summary>
	private volatile bool stopping;
	
	/// <summary>
	/// Event log object
	/// </summary>
	public TALVITECLog log;
	
	/// <summary>
	/// Service constructor
	/// </summary>
	public EvbeRioService()
	{
		// Required method for designer support
		InitializeComponent();
	}
	
	/// <summary>
	/// Starts the service
	/// </summary>
	static void Main()
	{
		System.ServiceProcess.ServiceBase[] ServicesToRun;

		ServicesToRun = new System.ServiceProcess.ServiceBase[] { new EvbeRioService() };

		System.ServiceProcess.ServiceBase.Run(ServicesToRun);
	}

	/// <summary>
	/// Initializes the service properities
	/// </summary>
	private void InitializeComponent()
	{
		this.CanShutdown = true;
		this.ServiceName = "TALVITEC 8 PTE Activation";
	}

	/// <summary>
	/// Required to dispose of any resources
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if (disposing)
		{
			if (components != null) 
			{
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}
	
	/// <summary>
	/// Starts the service
	/// </summary>
	/// <param name="args"></param>
	protected override void OnStart(string[] args)
	{
		// Initialize the event logging
		log = new TALVITECLog();
		
		try
		{
			servant = new AdminServant(log);
			listener = new TcpListener(IPAddress.Parse(servant.mIPAddress), int.Parse(servant.mPort));
			listener.Start();
		}
		catch (System.Exception e)
		{
			log.Post("Error: " + e.Message, EventLogEntryType.Error);
			throw e;
		}
		
		// Start the listening thread and delegate
		log.Add(this.ServiceName + " starting");
		t = new Thread(new ThreadStart(Start));
		t.Start();
	}
	
	/// <summary>
	/// Stops the service
	/// </summary>
	protected override void OnStop()
	{
		// Send a fake request and then close the socket
		log.Add(this.ServiceName + " stopping");
		log.EventType = EventLogEntryType.SuccessAudit;
		stopping = true;
		TcpClient sock = new TcpClient(servant.mIPAddress, int.Parse(servant.mPort));
		byte[] bytes = Encoding.ASCII.GetBytes("STOP");
		sock.GetStream().Write(bytes, 0, bytes.Length);
		sock.Close();
		t.Join();
		listener.Stop();
		log.Add("Socket closed.");
		log.Post(this.ServiceName + " stopped!");
		log.Close();
	}
	
	/// <summary>
	/// Accepts requests from the TCP client and then dispatches the
	/// approriate function in the ADMIN servant.
	/// </summary>
	public void Start()
	{
		bool stop = false;
		log.Post(this.ServiceName + " started!", EventLogEntryType.SuccessAudit);
		while (!stop)
		{
			try
			{
				// Read the request
				Socket s = this.listener.AcceptSocket();
				byte[] request = new byte[100];
				int received = s.Receive(request);
				
				// Trim of any control chars
				string req = Encoding.ASCII.GetString(request, 0, received);
				req = req.Trim("\r\n".ToCharArray());
				
				// Post the event
				log.EventType = EventLogEntryType.SuccessAudit;
				log.Add("Received request: '" + req + "'");
				
				// Update data to run once the reply has been sent
				string update = "";
				
				try
				{
					// Do the request
					switch (req)
					{
					case "PREPARED":
						s.Send(Encoding.ASCII.GetBytes(servant.IsPrepared().ToUpper() + "\n"));
						log.Post("Success!");
						continue;
					
					case "PREBOOT":
					case "PREPARE":
						servant.PTEPrepare();
						break;
					
					case "CLEANUP":
						servant.PTECleanUp();
						break;
					
					case "STOP":
						stop = stopping;
						continue;
					
					case "REBOOT":
						break;
					
					default:
						if (req.StartsWith("UPDATE", System.StringComparison.Ordinal))
						{
							update = req.Substring(6);
							if (!servant.PTEUpdateVerify(update))
								throw new System.Exception("Signature verification failed!");
						}
						else if (req.StartsWith("GETLOG", System.StringComparison.Ordinal))
						{
							// 'GETLOGC:\PTE\pte_log.txt': the file must be inside the install folder
							string filename = req.Substring(6);
							log.Add("Exporting event log to '" + filename + "'");
							string folder = System.IO.Path.GetFullPath(servant.mInstallDir.Replace('\\', '/'));
							if (!System.IO.Path.GetFullPath(filename.Replace('\\', '/')).StartsWith(folder, System.StringComparison.OrdinalIgnoreCase))
								throw new System.Exception("'" + filename + "' is not inside '" + servant.mInstallDir + "'");
							log.Export(filename);
						}
						else
							throw new System.Exception("Received bad command from client - '" + req + "'," + req.Length);
						break;
					}
					
					if (req == "REBOOT" || req == "PREBOOT")
					{
						s.Send(Encoding.ASCII.GetBytes("DONE\n"));
						servant.PTEReboot();
						stop = true;
					}
					log.Post("Success!");
					if (!stop)
						s.Send(Encoding.ASCII.GetBytes("DONE\n"));
					
					if (update != "")
					{
						log.Add("Continuing request: 'UPDATE','" + update + "'");
						servant.PTEUpdateRun(update);
						log.Post("Success!", EventLogEntryType.SuccessAudit);
					}
				}
				catch (System.Exception e)
				{
					s.Send(Encoding.ASCII.GetBytes("ERROR - PTE Activation service failed - " + e.Message + "\n"));
					throw e;
				}
				finally
				{
					s.Close();
				}
			}
			catch (System.Exception e)
			{
				log.Post("Error: " + e.Message, EventLogEntryType.Error);
			}
		}
	}
}

}
