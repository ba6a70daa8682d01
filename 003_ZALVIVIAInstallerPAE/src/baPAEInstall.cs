/*
 * Installs and removes an add-on for a server whose folder is read from the registry. On install
 * it re-registers two COM libraries with regsvr32, copies a newer PROJOLAP.DLL into the server BIN
 * folder, patches two query-library SQL text files there, copies ASP pages into the server ADMIN
 * folder, and then passes the bundled SQL scripts to a frmSQL dialog. Uninstall reverses these
 * steps: it unregisters the libraries, can run iisreset, strips the added QYLIBSTD line, restores
 * QYLIBSQL from its backup, deletes the copied ASP pages and shows the same dialog in uninstall
 * mode. GetSQLScripts must run before ShowSQLInstallerForm, because the two static script fields
 * it fills are what the dialog receives. GetSourceRootDir also sets the process current directory
 * to the installer assembly's folder, and later calls that pass bare file names depend on that.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using ZALVIVIA.Installer.SQL;

namespace ZALVIVIA.Installer.PAE
{
	//	Base class for custom installer
	//	class implementation
	[RunInstaller(true)]
	public class baPAEInstall : System.Configuration.Install.Installer
	{
		#region Predefined Constants Section

		//***********************************************
		//	product name
		//***********************************************
        public const string BA_PRODUCT_REG_NAME = "PAExtender";
		/// <summary>
		/// Used as the caption of every message box shown here, and passed to frmSQL as the product
		/// name.
		/// </summary>
		public const string BA_PRODUCT_NAME = "Dralalin and Associates Portfolio Analyzer Extension";
        /// <summary>
        /// Only handed to frmSQL through setImportantComment; it is not displayed directly by this
        /// class.
        /// </summary>
        public const string BA_PRODUCT_IMPORTANT_COMMENT = "In order the application to work correctly MSProjectServerUser must have a db_owner permission for database";
		public const string BA_BKUP_PREFIX = "BA_PAE_BKUP";

		//***********************************************
		//	MS Project Server 2003 path
		//***********************************************
        public const string BA_PS_REG_PATH = @"SOFTWARE\Microsoft\Office\11.0\MS Project\Services\Configuration\Views Notification";
        /// <summary>
        /// The key in BA_PS_REG_PATH holds a "Directory" value. The installer walks three levels up
        /// from that path and expects BIN and IIS VIRTUAL ROOT\ADMIN beneath that ancestor. The
        /// installer's own folder uses the same names, under PROJECTSERVER, to hold the files that
        /// get copied.
        /// </summary>
        public const string BA_PS_DIR = @"PROJECTSERVER";
        public const string BA_IIS_ROOT_DIR = @"IIS VIRTUAL ROOT";
        public const string BA_IIS_BIN_DIR = @"BIN";
        public const string BA_PS_ADMIN_DIR = @"ADMIN";
        public const string BA_PS_IMG_DIR = @"IMAGES";
        public const string BA_PS_LIB_DIR = @"LIBRARY";
        /// <summary>
        /// Unlike BIN and ADMIN, the SQL folder sits directly under the installer's folder. It must
        /// hold both script files named below.
        /// </summary>
        public const string BA_PRODUCT_SQL_SCRIPT_DIR = @"SQL";


		//***********************************************
		//	errors
		//***********************************************
		public const string BA_EX_INSTALL = "An error has occured during the installation process:\n\n";
		/// <summary>
		/// ShowSQLInstallerForm picks one of these cancel texts by mode. DoUninstall also throws
		/// the uninstall text from its own prompts.
		/// </summary>
		public const string BA_EX_INSTALL_CANCELLED = "Installation process was cancelled by user.";
		public const string BA_EX_UNINSTALL = "An error has occured during the uninstallation process: ";
		public const string BA_EX_UNINSTALL_CANCELLED = "Uninstallation process was cancelled by user.";
		public const string BA_EX_PS_NOT_FOUND = "Project Server not found.\nInstallation will be canceled.";

		//***********************************************
		//	SQL scripts
		//***********************************************
		public const string BA_PRODUCT_SQL_INSTALL_SCRIPT_NAME = "baPAE.sql";
		/// <summary>
		/// GetSQLScripts reads both scripts in every mode. If either file is missing, indexing the
		/// empty GetFiles result throws.
		/// </summary>
		public const string BA_PRODUCT_SQL_UNINSTALL_SCRIPT_NAME = @"baPAE_u.sql";

		//***********************************************
		//	PROJOLAP.DLL
		//***********************************************
		public const string BA_PRODUCT_PROJOLAP = "PROJOLAP.DLL";


		//***********************************************
		//	QYLIBSTD.SQL
		//***********************************************
		public const string BA_PRODUCT_SQL_QYLIBSTD = "QYLIBSTD.SQL";
		/// <summary>
		/// This number is given to the appended QYLIBSTD line when no existing number is at least
		/// this large. The same number, as text, is the placeholder replaced in BAPAEXTWEBMAN.ASP
		/// when a different number is chosen.
		/// </summary>
		public const int BA_PRODUCT_SQL_QYLIBSTD_ADD_DEF_NUMBER = 400010;
		/// <summary>
		/// A line containing this text anywhere marks it as the line added by install. Install then
		/// skips appending, and uninstall drops every such line.
		/// </summary>
		public const string BA_PRODUCT_SQL_QYLIBSTD_ADDLINE = "@BA_CUSTOM_FIELDS_SEL (^0, ^1)";
		/// <summary>
		/// The backup is made from the live file only when it does not exist yet, so a reinstall
		/// keeps the first copy. Uninstall deletes this backup without copying it back.
		/// </summary>
		public const string BA_PRODUCT_SQL_QYLIBSTD_OLD = "QYLIBSTD.BA_PAE_BKUP.SQL";


		//***********************************************
		//	QYLIBSQL.SQL
		//***********************************************
		public const string BA_PRODUCT_SQL_QYLIBSQL = "QYLIBSQL.SQL";
		/// <summary>
		/// Unlike the QYLIBSTD backup, this one is copied back over QYLIBSQL.SQL on uninstall and
		/// then deleted.
		/// </summary>
		public const string BA_PRODUCT_SQL_QYLIBSQL_OLD = "QYLIBSQL.BA_PAE_BKUP.SQL";
        
		/// <summary>
		/// The replacement text contains both words. Once a 50800 line has been replaced, later
		/// installs find both words and leave the file untouched.
		/// </summary>
		public const string BA_PRODUCT_SQL_QYLIBSQL_MATCH_1 = "TaskTimeACWP";
		public const string BA_PRODUCT_SQL_QYLIBSQL_MATCH_2 = "TaskTimeBCWP";

		/// <summary>
		/// A line is the target only when its text starts with this number, that is, when IndexOf
		/// returns 0.
		/// </summary>
		public const int BA_QYLIBSQL_SQL_EV_NUMBER = 50800;
		/// <summary>
		/// The text begins with the same number as BA_QYLIBSQL_SQL_EV_NUMBER, so the replaced line
		/// still matches that prefix on the next install.
		/// </summary>
		public const string BA_PRODUCT_SQL_EV_TEXT = "50800 SELECT ProjectUniqueID,TaskUniqueID,TaskTimeStart,TaskTimeFinish,TaskTimeFixedCost,TaskTimeActualFixedCost,TaskTimeBaselineCost,TaskTimeActualCost,TaskTimeActualOvertimeWork,TaskTimeActualWork,TaskTimeACWP,TaskTimeBaselineWork,TaskTimeBCWP,TaskTimeBCWS,TaskTimeCost,TaskTimeOvertimeWork,TaskTimeRegularWork,TaskTimeWork FROM TaskTimephasedByDay";
	

		//***********************************************
		//	BAPAEXTWEBMAN.ASP
		//***********************************************
		public const string BAPAEXTWEBMAN_ASP = "BAPAEXTWEBMAN.ASP";
		
		
		//***********************************************
		//	licensing, messages
		//***********************************************
		public const string BA_LICENSE_REQUEST = "Please request license key to activate product. Thank you.";

		//***********************************************
		//	uninstall confirmation
		//***********************************************
		public const string BA_PRODUCT_IISRESET_CONFIRM = "IISRESET may be required\nfor completely uninstalling\nwithout system restarting.\n\nContinue with IISRESET?\n\n[Yes] - IISRESET command will be executed,\n[No] - IISRESET command will not be executed,\n[Cancel] - uninsattation process will be cancelled.";
		/// <summary>
		/// DoUninstall handles each of the three results, Yes, No and Cancel, separately.
		/// </summary>
		public const MessageBoxButtons BA_PRODUCT_IISRESET_CONFIRM_BTN = MessageBoxButtons.YesNoCancel;

		#endregion //Predefined Constants Section

		#region Installer Class Constructor

		//	класс установщика baPAEInstall
		//	constructor of class installer
		public baPAEInstall()
		{
			//	Voidage
			//
			//	Functionality:
			//	Constructor of class installer
		}

		#endregion //Installer Class Constructor

		#region Installer Class Functions and Procedures

		/// <summary>
		/// Both fields are filled by GetSQLScripts and read only by ShowSQLInstallerForm, which
		/// passes them to frmSQL. Install and uninstall each reload them just before showing the
		/// dialog.
		/// </summary>
		private static string sInstallBatch = null;
		private static string sUninstallBatch = null;

		
		//	Function implementation: Main procedure
		[STAThread]
		static void Main(string[] args)
		{
		}		
		
		/// <summary>
		/// Install.
		/// </summary>
		public override void Install(IDictionary stateSaver) 
		{
			// The base installer runs before the custom steps. Any exception from DoInstall,
			// including a user cancel, propagates out of Install.
			base.Install(stateSaver);
			DoInstall();
		}	
		
		/// <summary>
		/// Commit.
		/// </summary>
		public override void Commit(IDictionary stateSaver) 
		{
		}		

		/// <summary>
		/// Rollback.
		/// </summary>
		public override  void Rollback(IDictionary stateSaver) 
		{
		}	
		
		/// <summary>
		/// Uninstall.
		/// </summary>
		public override void Uninstall(IDictionary stateSaver) 
		{
			// As with Install, the base work runs first. DoUninstall's exceptions, including the
			// user cancelling a prompt, propagate out of Uninstall.
			base.Uninstall(stateSaver);
			DoUninstall();
		}		
		
		/// <summary>
		/// Install BA_PAE.
		/// </summary>
		private static void DoInstall() 
		{
			//	locals
			string					sProjectServerDir			= null;
			// This call runs before any regsvr32 call because it also sets the current directory
			// to the installer assembly's folder. The bare DLL names below are therefore run with
			// that folder as the working directory.
			DirectoryInfo			diSourceRootDir				= GetSourceRootDir();
			DirectoryInfo			diTargetAdminDir			= null;
			DirectoryInfo			diTargetBinDir				= null;
			DirectoryInfo			diParentDir					= null;
			FileInfo[]				fiArrayFiles				= null;
			string					sCurrentDirectory			= null;
			
			//	re-register olapmanagedlib
			Process					proc;			//	process object
			// Each library is unregistered and then registered again silently with /s. A failure
			// to start regsvr32 is ignored, and the install continues.
			try
			{
				proc = Process.Start(
					"regsvr32",
					"baOlapXmlEditor.dll /u /s");
				proc.WaitForExit();
				proc = Process.Start(
					"regsvr32",
					"baOlapXmlEditor.dll /s");
				proc.WaitForExit();
			}
			catch
			{				
			}			
			//	re-register olapbres.dll
			try
			{
				proc = Process.Start(
					"regsvr32",
					"baOLAPBreakout.dll /u /s");
				proc.WaitForExit();
				proc = Process.Start(
					"regsvr32",
					"baOLAPBreakout.dll /s");
				proc.WaitForExit();
			}
			catch
			{				
			}

			
			//	02.10.2008 - Change product name
			try
			{
				// Opens ProductName for writing and stores a display name under locale IDs 1033
				// and 1049. If the key is absent, OpenSubKey returns null, SetValue throws, and
				// the empty catch ignores it.
				RegistryKey regKey = Registry.LocalMachine;
				regKey = regKey.OpenSubKey(@"SOFTWARE\BA\PAExtender\ProductName",true);
				regKey.SetValue("1033"
					,"Portfolio Analyzer Extension");
				regKey.SetValue("1049"
					,"Расширение анализатора портфеля");				
			}
			catch
			{				
			}
			

			//	retrieve MS Project Server 2003 path
			RegistryKey localKey	= Registry.LocalMachine;
			// This read has no try, unlike the blocks above. A missing key or "Directory" value
			// throws out of DoInstall before any file is copied or patched.
			RegistryKey key			= localKey.OpenSubKey(BA_PS_REG_PATH);
			sProjectServerDir		= key.GetValue("Directory").ToString();

			//		***********************************************
			if (System.IO.Directory.Exists(sProjectServerDir))
			{
				//	ProjectServer 2003 ADMIN Dir
				diParentDir				=	System.IO.Directory.GetParent(sProjectServerDir).Parent.Parent;
				// Each GetDirectories(...)[0] throws IndexOutOfRangeException when that folder is
				// missing. Example: a Directory value of X\A\B\C gives the ancestor X, hence X\BIN
				// and X\IIS VIRTUAL ROOT\ADMIN.
				diTargetBinDir			=	diParentDir.GetDirectories(BA_IIS_BIN_DIR)[0];
				diParentDir				=	diParentDir.GetDirectories(BA_IIS_ROOT_DIR)[0];
				diTargetAdminDir		=	diParentDir.GetDirectories(BA_PS_ADMIN_DIR)[0];
				// Points to the package's PROJECTSERVER\BIN folder, where the packaged
				// PROJOLAP.DLL lives.
				DirectoryInfo diSourceBinDirFrom	=	GetSourceRootChildDir(diSourceRootDir, BA_IIS_BIN_DIR);

				sCurrentDirectory		= System.Environment.CurrentDirectory;
				// Despite the names, fiProjOlapTo is the packaged copy and fiProjOlapFrom is the
				// server's copy. The comparison below treats the server version as "from" and the
				// package version as "to".
				FileInfo fiProjOlapTo = diSourceBinDirFrom.GetFiles(BA_PRODUCT_PROJOLAP)[0];	//	File object from PAE installation
				FileInfo fiProjOlapFrom = diTargetBinDir.GetFiles(BA_PRODUCT_PROJOLAP)[0];		//	File object from Project Server installation folder
				FileVersionInfo fromFVI = FileVersionInfo.GetVersionInfo(fiProjOlapFrom.FullName);	//	from version object
				FileVersionInfo toFVI = FileVersionInfo.GetVersionInfo(fiProjOlapTo.FullName);	//	to version object
				// Set true only when the packaged version is strictly newer than the server's.
				bool	bSetNewPATHProjOlap	=	false;								//	PATH hash update indicator
				while(true)			//	if break, or version was updated
				{
					//	***********************************************
					if (fromFVI.FileMajorPart < toFVI.FileMajorPart)
					{
						bSetNewPATHProjOlap		=	true;
						break;
					}
					if (fromFVI.FileMajorPart > toFVI.FileMajorPart)
						break;

					//	***********************************************
					if (fromFVI.FileMinorPart < toFVI.FileMinorPart)
					{
						bSetNewPATHProjOlap		=	true;
						break;
					}
					if (fromFVI.FileMinorPart > toFVI.FileMinorPart)
						break;

					//	***********************************************
					if (fromFVI.FileBuildPart < toFVI.FileBuildPart)
					{
						bSetNewPATHProjOlap		=	true;
						break;
					}
					if (fromFVI.FileBuildPart > toFVI.FileBuildPart)
						break;

					//	***********************************************
					if (fromFVI.FilePrivatePart < toFVI.FilePrivatePart)
					{
						bSetNewPATHProjOlap		=	true;
						break;
					}

					//	***********************************************
					break;
				}
				
				//	update PAE PATH projolap hash if version is newer than installed
				if (bSetNewPATHProjOlap)
				{
					//	Localizer: copy file to BIN directory
					fiProjOlapTo.CopyTo(
						diTargetBinDir.FullName
						+ @"\"
						+ fiProjOlapTo.Name
						, true);
					//	***********************************************
					try
					{
						// regsvr32 gets only the file name, so the working directory is switched
						// to the server BIN folder first. The finally block restores the saved
						// installer folder even when regsvr32 fails, and that failure itself is
						// ignored.
						Environment.CurrentDirectory	=	diTargetBinDir.FullName;
						proc = Process.Start(
							"regsvr32",
							fiProjOlapTo.Name
							+ " /s");
						proc.WaitForExit();
					}
					catch
					{				
					}
					finally
					{
						Environment.CurrentDirectory	= sCurrentDirectory;
					}
				}

				//	add custom fields SELECT to QYLIBSTD.SQL
				FileInfo fiSELQYLIBSTD			= diTargetBinDir.GetFiles(BA_PRODUCT_SQL_QYLIBSTD)[0];
				// QYLIBSTD.SQL itself must exist, or the line above throws. If no backup exists,
				// indexing the empty GetFiles result throws, and the catch copies the live file to
				// the backup name.
				try
				{
					FileInfo fiSELQYLIBSTD_BKUP	= diTargetBinDir.GetFiles(BA_PRODUCT_SQL_QYLIBSTD_OLD)[0];
				}
				catch
				{
					fiSELQYLIBSTD.CopyTo(diTargetBinDir.FullName		//	Localizer: copy backup file
						+ @"\"
						+ BA_PRODUCT_SQL_QYLIBSTD_OLD);
				}
				string sFileLine		= null;
				string sParamValue		= null;
				int	iDigitSepLoc		= 0;
				int	iCurrNumber			= 0;
				int	iMaxNumber			= 0;
				bool bNumberAvailable	= false;
				//	Localizer:
				StreamReader op_sr_SELQYLIBSTD	=	fiSELQYLIBSTD.OpenText();
				// The scan parses the text before each line's first space as a number, tracks the
				// largest value, and stops at the first line that contains the added text.
				// Example: the lines "400010 ..." and "400500 ...", with no added line, leave
				// iMaxNumber at 400500.
				sFileLine	= op_sr_SELQYLIBSTD.ReadLine();
				//	***********************************************
				while (sFileLine != null)
				{
					//	define command beggining of the string
					iDigitSepLoc	= sFileLine.IndexOf(" ");
					// A line with no space (IndexOf -1) or starting with a space (IndexOf 0) is
					// skipped. A prefix that fails to parse leaves iCurrNumber at the value from
					// the previous line.
					if (iDigitSepLoc > 0)
					{
						//	***********************************************
						//	extract number
						sParamValue	= sFileLine.Substring(
							0,
							iDigitSepLoc);
						try
						{
							//	value to INT convert
							iCurrNumber		= int.Parse(sParamValue);
						}
						catch
						{
						}
						//	***********************************************
						//	parameter matching
						if (sFileLine.IndexOf(BA_PRODUCT_SQL_QYLIBSTD_ADDLINE) > -1)
						{
							//	number already available
							bNumberAvailable = true;
							// On a match, iCurrNumber holds that line's number, which the ASP
							// rewrite below then uses.
							break;
						}
						//	***********************************************
						else
						if (iCurrNumber > iMaxNumber)
						{
							iMaxNumber		=	iCurrNumber;
						}
					}
					//	***********************************************
					sFileLine	= op_sr_SELQYLIBSTD.ReadLine();
				}
				// The reader is closed before the same file is opened for appending.
				op_sr_SELQYLIBSTD.Close();
				op_sr_SELQYLIBSTD	=	null;
				StreamWriter op_sw_SELQYLIBSTD	=	null;
				//	***********************************************
				//	***********************************************
				if (!bNumberAvailable)
				{
					//	***********************************************
					//	New line was added
					//	***********************************************

					iCurrNumber			=	iMaxNumber >= BA_PRODUCT_SQL_QYLIBSTD_ADD_DEF_NUMBER ?
						iMaxNumber + 100
						: BA_PRODUCT_SQL_QYLIBSTD_ADD_DEF_NUMBER;
					// The chosen number is 100 past the highest one found, or 400010 if none
					// reaches that. Example: a maximum of 400500 gives 400600, and a maximum of
					// 1200 gives 400010. A blank line is written before the numbered line, which
					// goes at the end of the file.
					op_sw_SELQYLIBSTD	= fiSELQYLIBSTD.AppendText();
					op_sw_SELQYLIBSTD.WriteLine("");
					op_sw_SELQYLIBSTD.WriteLine(
						iCurrNumber.ToString()
						+ " "
						+ BA_PRODUCT_SQL_QYLIBSTD_ADDLINE
						);
					op_sw_SELQYLIBSTD.Flush();
					op_sw_SELQYLIBSTD.Close();
				}

				//	copy ASP-files to ProjectServer/ADMIN directory
				DirectoryInfo diSourceAdminDirFrom	=	GetSourceChildDir(diSourceRootDir, BA_PS_ADMIN_DIR);
				// Every file in the package's PROJECTSERVER\IIS VIRTUAL ROOT\ADMIN folder is
				// copied flat into the server ADMIN folder, overwriting files with the same name.
				fiArrayFiles			=	diSourceAdminDirFrom.GetFiles();
				//	***********************************************
				foreach(FileInfo fi in fiArrayFiles)
				{
					//	***********************************************
					//	save file to destination directory
					fi.CopyTo(diTargetAdminDir.FullName
						+ @"\"
						+ fi.Name
						, true);
					// Only BAPAEXTWEBMAN.ASP is rewritten, and only when the chosen number differs
					// from 400010. Every occurrence of the text 400010 becomes the chosen number,
					// for example 400600. The file is emptied with FileMode.Create and then
					// appended to, so it holds only the new text.
					if (fi.Name.ToUpper() == BAPAEXTWEBMAN_ASP
						& iCurrNumber != BA_PRODUCT_SQL_QYLIBSTD_ADD_DEF_NUMBER)
					{
						//	get BAPAEXTWEBMAN.ASP handle
						fiSELQYLIBSTD	= diTargetAdminDir.GetFiles(BAPAEXTWEBMAN_ASP)[0];
						//	***********************************************
						//	read .ASP text
						op_sr_SELQYLIBSTD	=	fiSELQYLIBSTD.OpenText();
						sFileLine	= op_sr_SELQYLIBSTD.ReadToEnd();
						op_sr_SELQYLIBSTD.Close();
						//	ASP processing
						sFileLine	=	sFileLine.Replace(
							BA_PRODUCT_SQL_QYLIBSTD_ADD_DEF_NUMBER.ToString(),
							iCurrNumber.ToString());
						//	clean file
						FileStream fileStreamBAPAE	= fiSELQYLIBSTD.Open(FileMode.Create);
						fileStreamBAPAE.Close();
						//	write file
						op_sw_SELQYLIBSTD	=	fiSELQYLIBSTD.AppendText();
						op_sw_SELQYLIBSTD.Write(sFileLine);
						op_sw_SELQYLIBSTD.Flush();
						op_sw_SELQYLIBSTD.Close();
					}
				}

				//	replace earned value SELECT in QYLIBSQL.SQL
				fiSELQYLIBSTD	= diTargetBinDir.GetFiles(BA_PRODUCT_SQL_QYLIBSQL)[0];
				// fiSELQYLIBSTD now refers to QYLIBSQL.SQL. Its backup follows the same rule as
				// QYLIBSTD's: it is made once, only when absent.
				try
				{
					FileInfo fiSELQYLIBSQL_BKUP	= diTargetBinDir.GetFiles(BA_PRODUCT_SQL_QYLIBSQL_OLD)[0];
				}
				catch
				{
					fiSELQYLIBSTD.CopyTo(diTargetBinDir.FullName		//	Localizer: copy backup file
						+ @"\"
						+ BA_PRODUCT_SQL_QYLIBSQL_OLD);
				}
				//	***********************************************
				//	Localizer:
				op_sr_SELQYLIBSTD	=	fiSELQYLIBSTD.OpenText();
				// Finds the first line starting with 50800 and stops there. If that line already
				// has both match words, nothing is changed.
				sFileLine	= op_sr_SELQYLIBSTD.ReadLine();
				//	***********************************************
				bool	bSetNewSELQYLIBSQL	=	false;
				string sOldSELQYLIBSQL		=	null;
				//	***********************************************
				while (sFileLine != null)
				{
					//	***********************************************
					//	parameter matching
					if (sFileLine.IndexOf(BA_QYLIBSQL_SQL_EV_NUMBER.ToString()) == 0)
					{
						//	***********************************************
						//	match key words
						if (
							sFileLine.IndexOf(BA_PRODUCT_SQL_QYLIBSQL_MATCH_1) > -1
							& sFileLine.IndexOf(BA_PRODUCT_SQL_QYLIBSQL_MATCH_2) > -1
							)
						{
							//	attribute was already changed
							break;
						}
						//	***********************************************
							sOldSELQYLIBSQL	=	sFileLine;
							// The whole line is kept so the Replace below can swap it.
							// string.Replace changes every identical line in the file, not just
							// this one.
							bSetNewSELQYLIBSQL	=	true;
							break;
					}
					//	***********************************************
					sFileLine	= op_sr_SELQYLIBSTD.ReadLine();
				}
				//	***********************************************
				op_sr_SELQYLIBSTD.Close();
				op_sr_SELQYLIBSTD	=	null;
				//	***********************************************
				//	save replacement if needed
				if (bSetNewSELQYLIBSQL)
				{
					//	***********************************************
					//	refresh handle
					op_sr_SELQYLIBSTD	=	fiSELQYLIBSTD.OpenText();
					// The file is read whole again. CreateText then truncates it, and the patched
					// text is written back.
					sFileLine	= op_sr_SELQYLIBSTD.ReadToEnd();
					op_sr_SELQYLIBSTD.Close();
					op_sr_SELQYLIBSTD	=	null;
					//	***********************************************
					sFileLine	=	sFileLine.Replace(
						sOldSELQYLIBSQL,
						BA_PRODUCT_SQL_EV_TEXT);
					op_sw_SELQYLIBSTD	=	fiSELQYLIBSTD.CreateText();
					op_sw_SELQYLIBSTD.Write(sFileLine);
					op_sw_SELQYLIBSTD.Flush();
					op_sw_SELQYLIBSTD.Close();
				}
			}
			//		***********************************************
			else
			{
				// Reached when the registry path does not exist on disk. The SQL step below is
				// skipped as well.
				throw new Exception("Cannot determine MS Project Server 2003 folder.");
			}
			//	***********************************************
			//	SQL файлы
			
			//	Get SQL scripts from local folder
			try
			{
				// The scripts load before the dialog that needs them. The license message appears
				// only if the dialog returned OK. Any failure is rethrown with BA_EX_INSTALL
				// prefixed to the innermost message; for example, a cancel yields BA_EX_INSTALL
				// followed by BA_EX_INSTALL_CANCELLED.
				GetSQLScripts(diSourceRootDir);
				ShowSQLInstallerForm(frmSQL.fMode.fmInstall);
				MessageBox.Show(BA_LICENSE_REQUEST, BA_PRODUCT_NAME);
			}
			catch (Exception ex)
			{
				throw new Exception(BA_EX_INSTALL + ex.GetBaseException().Message);		
			}

		}

		/// <summary>
		/// Remove BA_PAE.
		/// </summary>
		private static void DoUninstall() 
		{
			//	warning
			switch (MessageBox.Show(null
				,"An existing version of " + BA_PRODUCT_NAME + " now will be removed. Continue?"
				,BA_PRODUCT_NAME, MessageBoxButtons.OKCancel))
			{
				// OK continues. Cancel throws before anything has been unregistered or changed.
				case DialogResult.OK:
					break;
				case DialogResult.Cancel:
					throw new Exception(BA_EX_UNINSTALL_CANCELLED);
			}

			//	locals
			string					sProjectServerDir		= null;
			DirectoryInfo			diTargetBinDir			= null;
			DirectoryInfo			diSourceRootDir			= GetSourceRootDir();
			DirectoryInfo			diTargetAdminDir		= null;
			DirectoryInfo			diTargetParentDir		= null;
			FileInfo[]				fiArrayFiles			= null;

			//	retrieve MS Project Server 2003 path
			RegistryKey localKey	= Registry.LocalMachine;
			// This read has no try, so a missing key or value throws before the libraries are
			// unregistered.
			RegistryKey key			= localKey.OpenSubKey(BA_PS_REG_PATH);
			sProjectServerDir		= key.GetValue("Directory").ToString();

			//	unregister olapmanagedlib
			Process					proc;			//	process object
			// Only the /u calls run here, with the current directory already set by
			// GetSourceRootDir. Failures are ignored.
			try
			{
				proc = Process.Start(
					"regsvr32",
					"baOlapXmlEditor.dll /u /s");
				proc.WaitForExit();
			}
			catch
			{				
			}			
			//	unregister olapbres.dll
			try
			{
				proc = Process.Start(
					"regsvr32",
					"baOLAPBreakout.dll /u /s");
				proc.WaitForExit();
			}
			catch
			{				
			}

			//	иначе не отрабатываетперерегистрация
			//	выполнить iisreset
			//	retrieve iisreset confirmation
			switch (MessageBox.Show(null
				,BA_PRODUCT_IISRESET_CONFIRM
				,BA_PRODUCT_NAME
				,BA_PRODUCT_IISRESET_CONFIRM_BTN))
			{
				case DialogResult.Yes:
					// This runs only on Yes. No skips it, and Cancel registers the dlls again and
					// aborts before any file is restored.
					proc = Process.Start("iisreset");
					// iisreset is not in a try, so a failure to start it propagates out of
					// DoUninstall.
					proc.WaitForExit();
					break;
				case DialogResult.No:
					break;
				case DialogResult.Cancel:
					//	register again the dlls unregistered above
					try
					{
						proc = Process.Start(
							"regsvr32",
							"baOlapXmlEditor.dll /s");
						proc.WaitForExit();
						proc = Process.Start(
							"regsvr32",
							"baOLAPBreakout.dll /s");
						proc.WaitForExit();
					}
					catch
					{
					}
					throw new Exception(BA_EX_UNINSTALL_CANCELLED);
			}

			//		***********************************************
			if (System.IO.Directory.Exists(sProjectServerDir))
			{
				//	ProjectServer 2003 ADMIN Dir
				diTargetParentDir	=	System.IO.Directory.GetParent(sProjectServerDir).Parent.Parent;
				// Uses the same three-level walk as install. Only BIN is resolved here; ADMIN is
				// found after the SQL files are restored.
				diTargetBinDir	=	diTargetParentDir.GetDirectories(BA_IIS_BIN_DIR)[0];
				//		***********************************************
				try
				{
					//	return source QYLIBSTD content
					FileInfo fiSELQYLIBSTD	= diTargetBinDir.GetFiles(BA_PRODUCT_SQL_QYLIBSTD)[0];
					// Rebuilds QYLIBSTD.SQL from every line that lacks the added text, ending each
					// kept line with CRLF. Example: three lines, the middle one added, come back
					// as two lines. An empty file leaves sReplacement null, and nothing is
					// written.
					StreamReader op_sr_SELQYLIBSTD	=	fiSELQYLIBSTD.OpenText();
					string sFileLine	= null;
					string sReplacement	= null;
					sFileLine	= op_sr_SELQYLIBSTD.ReadLine();
					//	***********************************************
					while (sFileLine != null)
					{
						//	parameter matching
						if (sFileLine.IndexOf(BA_PRODUCT_SQL_QYLIBSTD_ADDLINE) == -1)
							//	keep every line except the added one
							sReplacement	+=	sFileLine + "\r\n";
						//	***********************************************
						sFileLine	= op_sr_SELQYLIBSTD.ReadLine();
					}
					op_sr_SELQYLIBSTD.Close();

					//	clean file
					FileStream fileStreamBAPAE	= fiSELQYLIBSTD.Open(FileMode.Create);
					// The file is emptied with FileMode.Create before the kept lines are appended.
					fileStreamBAPAE.Close();

					//	write file
					StreamWriter op_sw_SELQYLIBSTD	=	fiSELQYLIBSTD.AppendText();
					op_sw_SELQYLIBSTD.Write(sReplacement);
					op_sw_SELQYLIBSTD.Close();
					// The QYLIBSTD backup is only deleted, never copied back. The QYLIBSQL backup
					// below is copied over the live file and then deleted. Only its absence, an
					// IndexOutOfRangeException, is ignored; other errors reach the outer catch.
					try
					{
						//	delete backup file
						FileInfo fiSELQYLIBSTD_BKUP	= diTargetBinDir.GetFiles(BA_PRODUCT_SQL_QYLIBSTD_OLD)[0];
						fiSELQYLIBSTD_BKUP.Delete();
					}
					catch
					{
					}
					//	return original QYLIBSQL.SQL
					try
					{
						//	get backup handle
						FileInfo fiSELQYLIBSQL_BKUP	= diTargetBinDir.GetFiles(BA_PRODUCT_SQL_QYLIBSQL_OLD)[0];
						//	copy backup file
						fiSELQYLIBSQL_BKUP.CopyTo(
							diTargetBinDir.FullName		//	Localizer: copy backup file
							+ @"\"
							+ BA_PRODUCT_SQL_QYLIBSQL, true);
						//	delete backup
						fiSELQYLIBSQL_BKUP.Delete();
					}
					catch (IndexOutOfRangeException)
					{
					}
				}
				catch (Exception ex)
				{
					// A restore error is rethrown with the BA_EX_UNINSTALL prefix. The ASP
					// deletion and the SQL dialog then do not run.
					throw new Exception(BA_EX_UNINSTALL + ex.GetBaseException().Message);
				}
				//	***********************************************
				diTargetParentDir	=	diTargetParentDir.GetDirectories(BA_IIS_ROOT_DIR)[0];
				// The server ADMIN folder is resolved only now. A missing IIS VIRTUAL ROOT or
				// ADMIN folder throws outside any catch.
				diTargetAdminDir		=	diTargetParentDir.GetDirectories(BA_PS_ADMIN_DIR)[0];
				//	ASP-files from sources
				DirectoryInfo diSourceAdminDir	=	GetSourceChildDir(diSourceRootDir, BA_PS_ADMIN_DIR);
				//	***********************************************
				fiArrayFiles			=	diSourceAdminDir.GetFiles();
				// For each file name in the package's ADMIN folder, the file with the same name in
				// the server ADMIN folder is deleted; other files stay. A name with no match makes
				// GetFiles(...)[0] throw, and the catch ignores it.
				FileInfo fiLocal		=	null;
				//	***********************************************
				foreach(FileInfo fi in fiArrayFiles)
				{
					//	***********************************************
					//	удаление ASP-файла из каталога назначения
					try
					{
						fiLocal			= diTargetAdminDir.GetFiles(fi.Name)[0];
						if (fiLocal != null)
							fiLocal.Delete();
					}
					catch
					{
					}
				}
			}

			//	Get SQL scripts from local folder
			try
			{
				// Both scripts are loaded again for the uninstall-mode dialog. A cancel there
				// throws after the server files have already been restored, and the success
				// message is then not shown.
				GetSQLScripts(diSourceRootDir);
				ShowSQLInstallerForm(frmSQL.fMode.fmUninstall);
			}
			catch (Exception ex)
			{
				throw new Exception(BA_EX_UNINSTALL + ex.GetBaseException().Message);		
			}
			
			//	successful deinstall
			MessageBox.Show(null
				,"An existing version of " + BA_PRODUCT_NAME + " was removed."
				,BA_PRODUCT_NAME, MessageBoxButtons.OK);
		}

		/// <summary>
		/// Get source root directory
		/// </summary>
		private static DirectoryInfo GetSourceRootDir()
		{
			//	***********************************************
			//	Source and target objects
			DirectoryInfo diSourceRootDir			= null;

			//	Current assembly and current directory
			string sSource	= Assembly.GetExecutingAssembly().Location;
			// Keeps the directory part of the assembly path, cut at the last separator, for
			// example X\setup\a.dll becomes X\setup. Setting CurrentDirectory to it is a side
			// effect that both DoInstall and DoUninstall rely on.
			sSource	=	sSource.Substring(0,sSource.LastIndexOf(Path.DirectorySeparatorChar));
			//	***********************************************
			//	Install directory
			System.Environment.CurrentDirectory	= sSource;

			//	***********************************************
			//	Install Source Folder Objects
			DirectoryInfo	di	= System.IO.Directory.GetParent(
				System.Environment.CurrentDirectory);
			DirectoryInfo[] diSourceRootDirectories	= di.GetDirectories();
			//	find source root directory
			// The assembly's directory is looked up among its parent's children to get a
			// DirectoryInfo for it. Null is returned if no name matches case-insensitively.
			foreach(DirectoryInfo diLocal in diSourceRootDirectories)
			{
				if (diLocal.FullName.ToUpper() == System.Environment.CurrentDirectory.ToUpper())
				{
					diSourceRootDir				=	diLocal;
					break;
				}
			}
			//	***********************************************
			return diSourceRootDir;
		}

		/// <summary>
		/// Get source root child directory
		/// </summary>
		private static DirectoryInfo GetSourceRootChildDir(
			DirectoryInfo SourceRootDir
			, string ChildDirName)
		{
			//	***********************************************
			DirectoryInfo di	= null;
			// Returns root\PROJECTSERVER\<child>, for example root\PROJECTSERVER\BIN. Indexing
			// throws IndexOutOfRangeException when either folder is missing.
			DirectoryInfo diPS	= null;
			//	***********************************************
			//	Get PROJECTSERVER
			diPS			= SourceRootDir.GetDirectories(
				BA_PS_DIR)[0];
			di	= diPS.GetDirectories(ChildDirName)[0];
			return di;
		}

		/// <summary>
		/// Get source child directory
		/// </summary>
		private static DirectoryInfo GetSourceChildDir(
			DirectoryInfo SourceRootDir
			, string ChildDirName)
		{
			//	***********************************************
			DirectoryInfo di	= null;
			// Goes one level deeper than GetSourceRootChildDir: root\PROJECTSERVER\IIS VIRTUAL
			// ROOT\<child>. Both install and uninstall use it for ADMIN.
			DirectoryInfo diPS	= null;
			//	***********************************************
			//	Get IIS VIRTUAL ROOT
			diPS			= SourceRootDir.GetDirectories(
				BA_PS_DIR)[0];
			diPS	= diPS.GetDirectories(BA_IIS_ROOT_DIR)[0];
			di	= diPS.GetDirectories(ChildDirName)[0];
			return di;
		}

		/// <summary>
		/// Retrieves content from input and uninput SQL scripts 
		/// </summary>
		/// <param name="SourceRootDir">Source program root directory</param>
		private static void GetSQLScripts(DirectoryInfo SourceRootDir)
		{
			
			//	***********************************************
			DirectoryInfo di			= null;	
			// Both scripts are read whole into the static fields whatever the mode. A missing SQL
			// folder or script throws, and the callers wrap that exception with their BA_EX_
			// prefix.
			FileInfo filei				= null;
			StreamReader sr				= null;

			//	get source SQL dir
			di	= SourceRootDir.GetDirectories(
				BA_PRODUCT_SQL_SCRIPT_DIR)[0];

			//	source install SQL script
			filei			= di.GetFiles(
				BA_PRODUCT_SQL_INSTALL_SCRIPT_NAME)[0];
			sr				= File.OpenText(filei.FullName);
			sInstallBatch	= sr.ReadToEnd();
			sr.Close();
			//	source uninstall SQL script
			filei			= di.GetFiles(
				BA_PRODUCT_SQL_UNINSTALL_SCRIPT_NAME)[0];
			sr				= File.OpenText(filei.FullName);
			sUninstallBatch	= sr.ReadToEnd();
			sr.Close();
		}


		/// <summary>
		/// Show form for installation 
		/// </summary>
		/// <param name="fmMode">Install state</param>
		private static void ShowSQLInstallerForm(frmSQL.fMode fmMode)
		{
			//	***********************************************
			//	Create new instance of form
			frmSQL frmSQLInstaller = new frmSQL();
			//	fill form fields
			frmSQLInstaller.setFormMode(fmMode);
			// All fields, including both scripts, are set before ShowDialog.
			frmSQLInstaller.setProductName(BA_PRODUCT_NAME);
			frmSQLInstaller.setProductRegName(BA_PRODUCT_REG_NAME);
			frmSQLInstaller.setImportantComment(BA_PRODUCT_IMPORTANT_COMMENT);
			//	***********************************************
			//	set SQL installer
			frmSQLInstaller.setInstallBatch(sInstallBatch);
			frmSQLInstaller.setUninstallBatch(sUninstallBatch);
			//	***********************************************
			DialogResult dialog = frmSQLInstaller.ShowDialog();
			// OK returns normally. Cancel throws the cancel text for the mode. Any other result
			// throws the mode's error prefix followed by "[Unknown]". Either way, the caller wraps
			// the message again with its own prefix.
			string sMessage		= null;
			switch(dialog)
			{
				//	***********************************************
				case DialogResult.OK:
					break;
				//	***********************************************
				case DialogResult.Cancel:
					sMessage = fmMode == frmSQL.fMode.fmInstall ?
						BA_EX_INSTALL_CANCELLED
						: BA_EX_UNINSTALL_CANCELLED;
					throw new Exception(sMessage);
				//	***********************************************
				default:
					sMessage = fmMode == frmSQL.fMode.fmInstall ?
						BA_EX_INSTALL
						: BA_EX_UNINSTALL;
					sMessage	+= "[Unknown]";
					throw new Exception(sMessage);
			}
		}
		#endregion	//Installer Class Functions and Procedures
	}
}
