/*
 * Finds installer source folders by walking from a given root through a fixed PROJECTSERVER
 * directory, optionally via its IIS VIRTUAL ROOT, to a named child; it also holds related
 * folder-name and registry-path constants.
 */
using System.IO;
using System.Data.SqlClient;
using Microsoft.Win32;


namespace ZALVIVIA.Installer.SQL	
{
	public class Common
	{
		#region Constructor
		/// <summary>
		/// Private, so no code outside the class can create an instance.
		/// </summary>
		private Common()
		{
		}
		#endregion

		#region Member Variable
		public const string BA_BKUP_PREFIX = "BA_BKUP";
				
		public const string BA_PS_REG_PATH = @"SOFTWARE\Microsoft\Office\11.0\MS Project\Services\Configuration\Views Notification";
		public const string BA_PS_DIR = @"PROJECTSERVER";		
		public const string BA_IIS_ROOT_DIR = @"IIS VIRTUAL ROOT";

		public const string BA_PS_ADMIN_DIR = @"ADMIN";
		public const string BA_PS_TASKS_DIR = @"TASKS";
		public const string BA_PS_IMG_DIR = @"IMAGES";
		public const string BA_PS_LIB_DIR = @"LIBRARY";
		#endregion

		#region Public Member Functions
		public DirectoryInfo GetSourceRootChildDir(DirectoryInfo SourceRootDir, string ChildDirName)
		{
			DirectoryInfo retDir = null;
			DirectoryInfo tmpDir;

			// GetDirectories with a name as its pattern returns matching subdirectories, and
			// indexing [0] throws IndexOutOfRangeException when none exists.
			tmpDir = SourceRootDir.GetDirectories(BA_PS_DIR)[0];

			retDir = tmpDir.GetDirectories(ChildDirName)[0];
			return retDir;
		}
		public static DirectoryInfo GetSourceChildDir(DirectoryInfo SourceRootDir, string ChildDirName)
		{		
			DirectoryInfo retDir = null;
			DirectoryInfo tmpDir;

			tmpDir = SourceRootDir.GetDirectories(BA_PS_DIR)[0];
			// Resolves one level deeper than GetSourceRootChildDir, so child "ADMIN" gives
			// root\PROJECTSERVER\IIS VIRTUAL ROOT\ADMIN.
			tmpDir = tmpDir.GetDirectories(BA_IIS_ROOT_DIR)[0];

			retDir = tmpDir.GetDirectories(ChildDirName)[0];
			return retDir;

		}

		#endregion
	}
}
