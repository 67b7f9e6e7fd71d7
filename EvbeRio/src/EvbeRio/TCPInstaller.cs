using CSToCPPBridge;
using System.ComponentModel;
using System.Configuration.Install;
using System.Net.Sockets;
using System.ServiceProcess;

namespace EvbeRio
{
/// <summary>
/// ServiceInstaller for the TALVITEC 8 PTE Activation
/// </summary>
[RunInstaller(true)]
public class TCPInstaller : System.Configuration.Install.Installer
{
	/// <summary>
	/// Required by the installer framework.
	/// </summary>
	private ServiceProcessInstaller EvbeRioServiceProcessInstaller;
	
	/// <summary>
	/// Required by the installer framework.
	/// </summary>
	private ServiceInstaller EvbeRioServiceInstaller;
	
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.Container components;

	/// <summary>
	/// Constructor
	/// </summary>
	public TCPInstaller()
	{
		// Required method for designer support
		InitializeComponent();
	}

	/// <summary>
	/// Required to dispose of any resources
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		// Managed members are released only on an explicit Dispose call, never from a finalizer.
		if( disposing )
		{
			// InitializeComponent never assigns components, so this check keeps Dispose from
			// throwing while it stays null.
			if(components != null)
			{
				components.Dispose();
			}
		}
		// Runs whatever disposing is, so the base Installer always cleans up its own state.
		base.Dispose( disposing );
	}
		
	#region Component Designer generated code
	/// <summary>
	/// Instanciates the ServiceProcessInstaller and
	/// the ServiceInstaller objects.
	/// </summary>
	private void InitializeComponent()
	{
		EvbeRioServiceProcessInstaller = new ServiceProcessInstaller();
		EvbeRioServiceInstaller = new ServiceInstaller();

		//
		// EvbeRioServiceProcessInstaller
		//
		this.EvbeRioServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
		this.EvbeRioServiceProcessInstaller.Password = null;
		this.EvbeRioServiceProcessInstaller.Username = null;

		//
		// EvbeRioServiceInstaller
		//
		this.EvbeRioServiceInstaller.DisplayName = "TALVITEC 8 PTE Activation";
		this.EvbeRioServiceInstaller.ServiceName = "TALVITEC 8 PTE Activation";

		//
		// TCPInstaller
		//
		this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.EvbeRioServiceProcessInstaller,
		                                                          this.EvbeRioServiceInstaller});
	}
	#endregion

}

}
