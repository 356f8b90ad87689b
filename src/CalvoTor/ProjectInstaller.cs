using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration;

namespace CalvoTor
{
    // Base Installer for DirSync Service Configuration: Set Service Account
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// The process installer runs the service as LocalSystem, so Username and Password stay
		/// null; the service installer sets its name and description. InitializeComponent adds both
		/// to Installers.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.ServiceProcess.ServiceProcessInstaller svcProcessInstaller;
		private System.ServiceProcess.ServiceInstaller svcInstaller;

		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.svcProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.svcInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// svcProcessInstaller
			// 
			this.svcProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem; // Get System Privileges
			this.svcProcessInstaller.Password = null;
			this.svcProcessInstaller.Username = null;
			// 
			// svcInstaller
			// 
			this.svcInstaller.Description = "This configurable Services scans ActiveDirectoryServers to upload Data for Dravotec user-based-services.";
			this.svcInstaller.ServiceName = "CalvoTor";
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					   this.svcProcessInstaller,
																					   this.svcInstaller});

		}
		#endregion

	}
}
