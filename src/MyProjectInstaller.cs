using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// RunInstaller(true) lets the .NET installer tools find and run this class when installing the
/// assembly.
/// </summary>
[RunInstaller(true)]
public class MyProjectInstaller : System.Configuration.Install.Installer
{
	private ServiceProcessInstaller processInstaller;

	private System.ServiceProcess.ServiceInstaller serviceInstaller1;

	public MyProjectInstaller()
	{		
		processInstaller = new ServiceProcessInstaller();
		serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

		//# Service Account Information
		processInstaller.Account = ServiceAccount.LocalSystem;


		//# Service Information
		serviceInstaller1.StartType = ServiceStartMode.Automatic;
		
		//# This must be identical to the ServiceName
		//# set in the service's InitializeComponent
		serviceInstaller1.ServiceName = "mIkro IRC Bot";

		// The service installer registers the service itself, and the process installer supplies
		// the LocalSystem account it runs under.
		this.Installers.Add(serviceInstaller1);		
		this.Installers.Add(processInstaller);
}
}
