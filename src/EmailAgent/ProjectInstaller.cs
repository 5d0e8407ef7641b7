/*
 * Sets up installation of the service to run under the LocalSystem account. After install, it
 * associates four message file extensions in the registry's classes root with a class name, a
 * description, an icon from this executable and an open command. After uninstall, it deletes those
 * eight keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Reflection;
using Microsoft.Win32;


namespace EmailAgent
{
	/// <summary>
	/// RunInstaller(true) lets installation tools that scan the assembly find and run this
	/// installer.
	/// </summary>
	[RunInstaller( true )]
	public class ProjectInstaller: Installer
	{
		private System.ComponentModel.IContainer components;

		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;

		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			this.serviceProcessInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler( this.serviceProcessInstaller1_AfterInstall );
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.Description = "Email sending service included with AspEmail.NET.";
			this.serviceInstaller1.DisplayName = "Evneno Software EmailAgent.NET";
			this.serviceInstaller1.ServiceName = "Evneno Software EmailAgent.NET";
			this.serviceInstaller1.AfterUninstall += new System.Configuration.Install.InstallEventHandler( this.serviceInstaller1_AfterUninstall );
			this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler( this.serviceInstaller1_AfterInstall );
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange( new System.Configuration.Install.Installer[] {
				this.serviceProcessInstaller1,
				this.serviceInstaller1} );

		}

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		private void serviceProcessInstaller1_AfterInstall( object sender, InstallEventArgs e )
		{
		}

		private void serviceInstaller1_AfterInstall( object sender, InstallEventArgs e )
		{
			// Each file type opens in Notepad; the number selects which icon of this executable is
			// shown.
			CreateExtensionRecord( ".eam-new", "eamnewfile.1", "New AspEmail message", 2, "notepad.exe %1" );
			CreateExtensionRecord( ".eam-next", "eamnextfile.1", "Deferred AspEmail message", 3, "notepad.exe %1" );
			CreateExtensionRecord( ".eam-busy", "eambusyfile.1", "Processing AspEmail message", 4, "notepad.exe %1" );
			CreateExtensionRecord( ".eam-rcv", "eamrcvfile.1", "Received AspEmail message", 1, "notepad.exe %1" );
		}


		private void CreateExtensionRecord( String ext, String classname, String descr, int nIconNum, String command )
		{
			RegistryKey subkeyEam = Registry.ClassesRoot.CreateSubKey( ext );
			// A null value name writes the key's default value, linking the extension to its class
			// key.
			subkeyEam.SetValue(null, classname );
			subkeyEam.Close();

			RegistryKey subkeyEamNewFile = Registry.ClassesRoot.CreateSubKey( classname );
			subkeyEamNewFile.SetValue(null, descr );
			byte[] edit_flags = { 00, 00, 16, 00 };
			subkeyEamNewFile.SetValue("EditFlags", edit_flags );

			RegistryKey subkeyEamNewFileIcon = subkeyEamNewFile.CreateSubKey( "DefaultIcon" );
			// Icon paths take the form file,index, so an index of 2 gives the assembly path
			// followed by ",2".
			subkeyEamNewFileIcon.SetValue( null, Assembly.GetExecutingAssembly().Location + "," + nIconNum.ToString() );
			subkeyEamNewFileIcon.Close();

			RegistryKey subkeyEamNewFileCommand = subkeyEamNewFile.CreateSubKey( "shell\\open\\command" );
			subkeyEamNewFileCommand.SetValue( null, command );
			subkeyEamNewFileCommand.Close();
			subkeyEamNewFile.Close();
		}

		private void serviceInstaller1_AfterUninstall( object sender, InstallEventArgs e )
		{
			// Each call removes a key with all its subkeys, undoing both halves of
			// CreateExtensionRecord.
			Registry.ClassesRoot.DeleteSubKeyTree( "eambusyfile.1" );
			Registry.ClassesRoot.DeleteSubKeyTree( "eamnextfile.1" );
			Registry.ClassesRoot.DeleteSubKeyTree( "eamnewfile.1" );
			Registry.ClassesRoot.DeleteSubKeyTree( "eamrcvfile.1" );
			Registry.ClassesRoot.DeleteSubKeyTree( ".eam-new" );
			Registry.ClassesRoot.DeleteSubKeyTree( ".eam-next" );
			Registry.ClassesRoot.DeleteSubKeyTree( ".eam-busy" );
			Registry.ClassesRoot.DeleteSubKeyTree( ".eam-rcv" );
		}
	}
}
