/*
 * Registers a COM component, copies replacement pages into a web application's TASKS folder, and
 * then passes SQL install and uninstall scripts to a dialog form. Main and the installer overrides
 * both lead into DoInstall or DoUninstall, so the same steps run whether the assembly is launched
 * directly or by installer tooling. GetSourceRootDir sets the process's current directory to the
 * assembly's folder, and registration depends on that. GetSQLScripts must fill the two static
 * batch fields before ShowSQLInstallerForm hands them to the form. Failures and a cancelled dialog
 * both surface as exceptions whose messages start with the install or uninstall prefix constants.
 */
using System;
using System.Configuration.Install;
using System.Collections;

using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;

using Microsoft.Win32;

using ZALVIVIA.Installer.SQL;

namespace ZALVIVIA.Installer.TD
{

	/// <summary>
	/// RunInstaller(true) lets installer tooling discover this class and call its Install and
	/// Uninstall overrides.
	/// </summary>
	[System.ComponentModel.RunInstallerAttribute(true)]
	public class dorveTro : System.Configuration.Install.Installer
	{

		#region constants declaration

		// keys
		public const string BA_PRODUCT_REG_NAME = "drataTra";
		public const string BA_PRODUCT_NAME = "Dralalin and Associates MelvaTra";
		/// <summary>
		/// Passed to the SQL form as its important comment.
		/// </summary>
		public const string BA_PRODUCT_IMPORTANT_COMMENT = "In order to application to work correctly MSProjectServerUser must have a db_owner permission for database";

		/// <summary>
		/// Subfolder of the source root that holds both SQL batches read by GetSQLScripts.
		/// </summary>
		public const string BA_PRODUCT_SQL_SCRIPT_DIR = "SQL";
		public const string BA_BKUP_PREFIX = "BA_TD_BKUP";

		// messages
		public const string BA_EX_INSTALL = "An error has occured during the installation process:\n\n";
		public const string BA_EX_INSTALL_CANCELLED = "Installation process was cancelled by user.";
		public const string BA_EX_UNINSTALL = "An error has occured during the uninstallation process: ";
		public const string BA_EX_UNINSTALL_CANCELLED = "Uninstallation process was cancelled by user.";
		/// <summary>
		/// Thrown when the registry key or its Directory value is absent.
		/// </summary>
		public const string BA_EX_PS_NOT_FOUND = "Project Server not found.\nInstallation will be canceled.";

		// files
		public const string BA_PRODUCT_SQL_INSTALL_SCRIPT_NAME = "drataTra.sql";
		public const string BA_PRODUCT_SQL_UNINSTALL_SCRIPT_NAME = "drataTra_u.sql";

		/// <summary>
		/// The page that install replaces in the target TASKS folder and uninstall restores.
		/// </summary>
		public const string BA_PRODUCT_ASP_TASKSPAGE = "taskspage.asp";
		/// <summary>
		/// Backup name written beside the page on the first install and copied back over it on
		/// uninstall.
		/// </summary>
		public const string BA_PRODUCT_ASP_TASKSPAGE_OLD = "taskspage.BA_TD_BKUP.asp";
		public const string BA_PRODUCT_ASP_TASKSPAGE_DEF = "taskspage_def.asp";

		// dialog settings
		public const string BA_PRODUCT_IISRESET_CONFIRM = "IISRESET may be required\nfor completely uninstalling\nwithout system restarting.\n\nContinue with IISRESET?\n\n[Yes] - IISRESET command will be executed,\n[No] - IISRESET command will not be executed,\n[Cancel] - uninsattation process will be cancelled.";
		/// <summary>
		/// Three buttons, so the uninstall prompt can also abort the uninstall.
		/// </summary>
		public const MessageBoxButtons BA_PRODUCT_IISRESET_CONFIRM_BTN = MessageBoxButtons.YesNoCancel;

		#endregion


		#region properties declaration

		// SQL batches
		static string sInstallBatch = null;
		static string sUninstallBatch = null;

		#endregion


		#region ctor/dctor
		
		// ctor
		public dorveTro()
		{}
		
		#endregion
		
		
		#region class methods

		/// <summary>
		/// Windows Forms dialogs shown from Main need a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Uninstall runs only for exactly one argument equal to "/uninstall", compared
			// case-sensitively; no arguments or any other arguments mean install.
			if (args.Length == 1 && args[0] == "/uninstall")
				DoUninstall();
			else
				DoInstall();
		}
		
		
		// overrides installer's methods
		public override void Install (IDictionary stateSaver)
		{
			// An exception from DoInstall propagates out of Install to the calling installer
			// framework.
			base.Install (stateSaver);
			DoInstall();
		}
		
		/// <summary>
		/// Commit and Rollback are empty, so nothing DoInstall has already registered or copied is
		/// reversed here.
		/// </summary>
		public override void Commit (IDictionary stateSaver) 
		{}
		
		public override void Rollback (IDictionary stateSaver) 
		{}
		
		public override void Uninstall (IDictionary stateSaver)
		{
			base.Uninstall (stateSaver);
			DoUninstall();
		}

		#endregion

		#region installer methods
		private static void DoInstall()
		{			
			//Project Server entities
			string PSPathView = null;
			
			// Must run before regsvr32, because it sets the current directory that the relative
			// DLL name resolves against.
			DirectoryInfo PSSourceRoot = GetSourceRootDir();
			DirectoryInfo PSRootAP = null;
			DirectoryInfo PSRoot = null;

			FileInfo[] fiaSub = null;

			try
			{
				// Registration runs from the current directory, which GetSourceRootDir sets to the
				// assembly's folder. A failure, including a missing regsvr32, stops the install.
				Process p = Process.Start("regsvr32", "drataTra.dll /s");
				// ExitCode can only be read after the process has exited.
				p.WaitForExit();
				if (p.ExitCode != 0)
					throw new Exception("regsvr32 drataTra.dll returned " + p.ExitCode + ".");
			}
			catch(Exception ex)
			{
				// GetBaseException drops any wrapping, so only the innermost message follows the
				// prefix.
				throw new Exception(BA_EX_INSTALL+
					ex.GetBaseException().Message);
			}


			try
			{
				// If the key is missing, OpenSubKey returns null, and the resulting exception is
				// swallowed, so the localized names are optional.
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(
					"SOFTWARE\\BA\\drataTra\\ProductName", true);
				// 1033 and 1049 are the Windows locale IDs for English (US) and Russian.
				rk.SetValue("1033", "MelvaTra");
				rk.SetValue("1049", "Детализация задач");
			}
			catch
			{}
	
			//Registry entries
			RegistryKey RK = Registry.LocalMachine.OpenSubKey(
				"SOFTWARE\\Microsoft\\Office\\11.0\\MS Project\\Services\\Configuration\\Views Notification");
			// Without the key or its value Project Server is not there, and the install stops.
			if (RK != null)
			{
				PSPathView = (string)RK.GetValue("Directory");
				RK.Close();
			}
			if (PSPathView == null)
				throw new Exception(BA_EX_PS_NOT_FOUND);
			// If the directory does not exist, no pages are copied but the SQL step still runs.
			if (Directory.Exists(PSPathView))
			{
				// Climbs three levels; for a path A\B\C\D, GetParent gives A\B\C and the two
				// Parent calls give A, which must contain IIS VIRTUAL ROOT\TASKS.
				PSRootAP = Directory.GetParent(PSPathView).Parent.Parent;
				// Indexing [0] on an empty match throws IndexOutOfRangeException, which is
				// uncaught here and stops the install.
				PSRoot = PSRootAP.GetDirectories("IIS VIRTUAL ROOT")[0];
				PSRoot = PSRoot.GetDirectories("TASKS")[0];
				DirectoryInfo PSSource = GetSourceChildDir(PSSourceRoot, "TASKS");
				fiaSub = PSSource.GetFiles();
				foreach( FileInfo fi in fiaSub )
				{
					// ToUpper on both sides makes the name match case-insensitive.
					if (fi.Name.ToUpper() == BA_PRODUCT_ASP_TASKSPAGE.ToUpper())
					{
						FileInfo fiTasksPage = PSRoot.GetFiles(BA_PRODUCT_ASP_TASKSPAGE)[0];
						// A backup left by an earlier install holds the original page and is kept.
						if (PSRoot.GetFiles(BA_PRODUCT_ASP_TASKSPAGE_OLD).Length == 0)
							fiTasksPage.CopyTo(PSRoot.FullName+"\\"+BA_PRODUCT_ASP_TASKSPAGE_OLD);
					}

					// Overwrites existing files, including the tasks page after its backup has
					// been taken.
					fi.CopyTo(PSRoot.FullName+"\\"+fi.Name, true);
				}
			}


			//Install SQL DataBase scripts
			try
			{
				// Both batches are read regardless of mode.
				GetSQLScripts(PSSourceRoot);
				ShowSQLInstallerForm(frmSQL.fMode.fmInstall);
			}
			catch(Exception ex)
			{
				// A cancel from the form is also prefixed, for example giving the install error
				// header followed by the cancelled-by-user text.
				throw new Exception(BA_EX_INSTALL+
					ex.GetBaseException().Message); 
			}
		}
		private static void DoUninstall()
		{
			string PSPathView = null;
			
			DirectoryInfo PSSourceRoot = GetSourceRootDir();
			
			DirectoryInfo PSRootAP = null;
			DirectoryInfo PSRoot = null;

			FileInfo[] fiaSub = null;

			try
			{
				// Unregistration errors and exit codes are ignored so uninstall always goes on to
				// the prompt.
				Process p = Process.Start("regsvr32", "drataTra.dll /u /s");
				p.WaitForExit();
			}
			catch
			{ }

			// Cancel aborts uninstall after the component is already unregistered, so it is
			// registered again.
			switch (MessageBox.Show(null, BA_PRODUCT_IISRESET_CONFIRM, BA_PRODUCT_NAME, BA_PRODUCT_IISRESET_CONFIRM_BTN))
			{
				case DialogResult.Yes:
					Process p = Process.Start("iisreset");
					p.WaitForExit();
					break;
				
				case DialogResult.No:
					
					// No skips the reset and continues the uninstall.
					break;

				case DialogResult.Cancel:
					try
					{
						Process.Start("regsvr32", "drataTra.dll /s").WaitForExit();
					}
					catch
					{ }
					// Throwing here ends the uninstall before any pages or SQL are touched.
					throw new Exception(BA_EX_UNINSTALL_CANCELLED);
			}

			//Registry entries
			RegistryKey RK = Registry.LocalMachine.OpenSubKey(
				"SOFTWARE\\Microsoft\\Office\\11.0\\MS Project\\Services\\Configuration\\Views Notification");
			// Without Project Server no pages are left to restore, and the SQL step still runs.
			if (RK != null)
			{
				PSPathView = (string)RK.GetValue("Directory");
				RK.Close();
			}
			// Directory.Exists returns false for null, so a missing key skips page restoration.
			if (Directory.Exists(PSPathView))
			{
				PSRootAP = Directory.GetParent(PSPathView).Parent.Parent;
				PSRoot = PSRootAP.GetDirectories("IIS VIRTUAL ROOT")[0];
				PSRoot = PSRoot.GetDirectories("TASKS")[0];
				DirectoryInfo PSSource = Common.GetSourceChildDir(PSSourceRoot, "TASKS");
				// The source TASKS folder lists which files are removed from or restored in the
				// target.
				fiaSub = PSSource.GetFiles();

				FileInfo fiTmp = null;
				foreach( FileInfo fi in fiaSub )
				{
					// Any exception for one file is swallowed, and the loop moves on to the next
					// file.
					try
					{
						// GetFiles returns an empty array for an absent name, so [0] throws and
						// the file is skipped through the catch.
						fiTmp = PSRoot.GetFiles(fi.Name)[0];
						if (fiTmp != null)
						{
							if(fi.Name.ToUpper() == BA_PRODUCT_ASP_TASKSPAGE.ToUpper())
							{
								FileInfo fiTasksPageOld = PSRoot.GetFiles(BA_PRODUCT_ASP_TASKSPAGE_OLD)[0];
								if (fiTasksPageOld != null)
								{
									// When the backup exists, it overwrites the tasks page and is
									// then deleted.
									fiTasksPageOld.CopyTo(PSRoot.FullName+"\\"+BA_PRODUCT_ASP_TASKSPAGE, true);
									fiTasksPageOld.Delete();
									continue;
								}
								FileInfo fiTasksPageDef = PSRoot.GetFiles(BA_PRODUCT_ASP_TASKSPAGE_DEF)[0];
								if (fiTasksPageDef != null)
								{	
									fiTasksPageDef.CopyTo(PSRoot.FullName+"\\"+BA_PRODUCT_ASP_TASKSPAGE);
									fi.Delete();
									continue;
								}
								//в общем нету
								FileInfo fiTasksPageCopyFromDef = PSSource.GetFiles(BA_PRODUCT_ASP_TASKSPAGE_DEF)[0];
								if (fiTasksPageCopyFromDef != null)
								{
									fiTasksPageCopyFromDef.CopyTo(PSRoot.FullName+"\\"+BA_PRODUCT_ASP_TASKSPAGE);
									fi.Delete();
									continue;
								}
							}
							// Every other file that came from the source is deleted from the
							// target.
							fiTmp.Delete();
						}
						else
							fiTmp.Delete();
					}
					catch
					{
					}					
				}
			}
			

			//Uninstall SQL DataBase scripts
			try
			{
				GetSQLScripts(PSSourceRoot);
				ShowSQLInstallerForm(frmSQL.fMode.fmUninstall);
			}
			catch(Exception ex)
			{
				throw new Exception(BA_EX_UNINSTALL+
					ex.GetBaseException().Message); 
			}
		}
		#endregion


		#region auxiliary functions
		
		// source root dir
		private static DirectoryInfo GetSourceRootDir()
		{
			// Returns null if no sibling folder matches the current directory.
			DirectoryInfo diSourceRootDir = null;

			string sCurDir = System.Reflection.Assembly.GetExecutingAssembly().Location;
			// Cuts the path at the last separator; for X\Setup\a.exe the current directory becomes
			// X\Setup, whose parent X is then scanned for a subfolder named Setup.
			Environment.CurrentDirectory = sCurDir.Substring(0,sCurDir.LastIndexOf(Path.DirectorySeparatorChar));
			DirectoryInfo di = Directory.GetParent(Environment.CurrentDirectory);
			DirectoryInfo[] sda = di.GetDirectories();
			foreach( DirectoryInfo sd in sda)
				if (sd.FullName.ToUpper() == Environment.CurrentDirectory.ToUpper())
					{
						diSourceRootDir = sd; 
						break;
					}

			return diSourceRootDir;
		}
		private static DirectoryInfo	GetSourceRootChildDir(DirectoryInfo SourceRootDir, string ChildDirName)
		{
			DirectoryInfo diChildDir = null;
			DirectoryInfo diTmp = null;

			diTmp = SourceRootDir.GetDirectories("PROJECTSERVER")[0];
			diChildDir = diTmp.GetDirectories(ChildDirName)[0];
			
			return diChildDir;
		}
		/// <summary>
		/// Expects the source layout PROJECTSERVER\IIS VIRTUAL ROOT\&lt;ChildDirName&gt;; a missing
		/// level throws IndexOutOfRangeException.
		/// </summary>
		private static DirectoryInfo	GetSourceChildDir(DirectoryInfo SourceRootDir, string ChildDirName)
		{
			DirectoryInfo diChildDir = null;
			DirectoryInfo diTmp = null;
			
			diTmp = SourceRootDir.GetDirectories("PROJECTSERVER")[0];
			diTmp = diTmp.GetDirectories("IIS VIRTUAL ROOT")[0];
			diChildDir = diTmp.GetDirectories(ChildDirName)[0];
			
			return diChildDir;
		}
		
		// SQL scripts
		private static void GetSQLScripts(DirectoryInfo SourceRootDir)
		{
			DirectoryInfo diChildDirSQL = null;
			FileInfo fiSqlBat = null;
			StreamReader srBatch = null;
		
			// dir containing SQL batches
			diChildDirSQL = SourceRootDir.GetDirectories(BA_PRODUCT_SQL_SCRIPT_DIR)[0];
		
			// get install batch
			fiSqlBat = diChildDirSQL.GetFiles(BA_PRODUCT_SQL_INSTALL_SCRIPT_NAME)[0];
			// File.OpenText reads the script as UTF-8 text.
			srBatch = File.OpenText(fiSqlBat.FullName);
			sInstallBatch = srBatch.ReadToEnd();
			srBatch.Close();
		
			// get uninstall batch
			fiSqlBat = diChildDirSQL.GetFiles(BA_PRODUCT_SQL_UNINSTALL_SCRIPT_NAME)[0];
			srBatch = File.OpenText(fiSqlBat.FullName);
			sUninstallBatch = srBatch.ReadToEnd();
			srBatch.Close();
		}
		private static void ShowSQLInstallerForm(frmSQL.fMode fmMode)
		{
			frmSQL frm = new frmSQL();
			frm.setFormMode(fmMode);
			frm.setProductName(BA_PRODUCT_NAME);
			frm.setProductRegName(BA_PRODUCT_REG_NAME);
			frm.setImportantComment(BA_PRODUCT_IMPORTANT_COMMENT);
			frm.setInstallBatch(sInstallBatch);
			frm.setUninstallBatch(sUninstallBatch);

			// The form is modal, and all of its settings are applied before it opens.
			DialogResult dr = frm.ShowDialog();

			string sEx = null;
			switch (dr) 
			{
				case DialogResult.OK:
					break;
				case DialogResult.Cancel:
					// Cancel maps to the cancelled-by-user message for the current mode.
					sEx = (fmMode == frmSQL.fMode.fmInstall)?BA_EX_INSTALL_CANCELLED:BA_EX_UNINSTALL_CANCELLED;
					throw new Exception(sEx);
				default:
					// Any other result, such as Abort, yields the mode's error prefix followed by
					// "[Unknown]".
					sEx = (fmMode == frmSQL.fMode.fmInstall)?BA_EX_INSTALL:BA_EX_UNINSTALL;
					sEx += "[Unknown]";
					throw new Exception(sEx);
			}
		}

		#endregion
	}

}
