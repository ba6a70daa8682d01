using System;
using System.Collections;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using ZALVIVIA.Installer.SQL;
using ZALVIVIA.Installer.TD;

namespace ZALVIVIA.Tests
{
	/// <summary>dorveTro through its Installer methods, as installutil calls them, on a copy of the Project Server stand-in.</summary>
	public class TDInstallerTests
	{
		private static readonly string	sMedia		= AppDomain.CurrentDomain.BaseDirectory;
		private readonly string			sTasks		= Path.Combine(ProjectServer.Copy(), "IIS VIRTUAL ROOT", "TASKS");
		private readonly string			sOriginal;

		public TDInstallerTests()
		{
			sOriginal			= Read("taskspage.asp");
		}

		private string Read(string sPage)
		{
			return File.ReadAllText(Path.Combine(sTasks, sPage));
		}

		private static string Media(string sPath)
		{
			return File.ReadAllText(Path.Combine(sMedia, sPath));
		}

		private static void Install(SqlServer sql)
		{
			using (new Ui(Ui.AddAndNext(sql.sServer)))
				new dorveTro().Install(new Hashtable());
		}

		[Fact]
		public void InstallDeploysTasksPagesKeepsOriginalAndRunsInstallBatch()
		{
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BA\drataTra\ProductName");
			using (SqlServer sql = new SqlServer())
			{
				Install(sql);
				Assert.True(sql.Printed("batch: " + Media(@"SQL/drataTra.sql")));
			}
			using (new Ui(Ui.Sql(f => Ui.Click(f, "btnNext"))))
				new dorveTro().Install(new Hashtable());
			Assert.Equal(sOriginal, Read("taskspage.BA_TD_BKUP.asp"));
			Assert.Equal(Media("PROJECTSERVER/IIS VIRTUAL ROOT/TASKS/taskspage.asp"), Read("taskspage.asp"));
			Assert.Equal(Media("PROJECTSERVER/IIS VIRTUAL ROOT/TASKS/batdetails.asp"), Read("batdetails.asp"));
			Assert.Equal("MelvaTra", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BA\drataTra\ProductName").GetValue("1033"));
		}

		[Fact]
		public void UninstallPutsOriginalPageBackRemovesProductPagesAndAllowsInstallAgain()
		{
			using (SqlServer sql = new SqlServer())
			{
				Install(sql);
				using (new Ui(Ui.Answer("Yes"), Ui.RemoveAndNext()))
					new dorveTro().Uninstall(new Hashtable());
				Assert.Equal(new[] {dorveTro.BA_PRODUCT_IISRESET_CONFIRM}, Ui.lsMessages);
				Assert.True(sql.Printed("batch: " + Media(@"SQL/drataTra_u.sql")));
				Assert.Equal(sOriginal, Read("taskspage.asp"));
				Assert.Equal(new[] {"taskspage.asp"}, Directory.GetFiles(sTasks).Select(Path.GetFileName));

				Install(sql);
			}
			Assert.Equal(sOriginal, Read("taskspage.BA_TD_BKUP.asp"));
			Assert.Equal(Media("PROJECTSERVER/IIS VIRTUAL ROOT/TASKS/taskspage.asp"), Read("taskspage.asp"));
		}

		[Fact]
		public void CancelAtIisresetRegistersAgainAndStopsBeforeAnyPageIsTouched()
		{
			using (SqlServer sql = new SqlServer())
				Install(sql);
			using (Regsvr32 reg = new Regsvr32())
			using (new Ui(Ui.Answer("Cancel")))
			{
				Assert.Equal(dorveTro.BA_EX_UNINSTALL_CANCELLED, Assert.ThrowsAny<Exception>(() => new dorveTro().Uninstall(new Hashtable())).Message);
				Assert.Equal(new[] {"drataTra.dll /u /s", "drataTra.dll /s"}, reg.Calls());
			}
			Assert.Equal(sOriginal, Read("taskspage.BA_TD_BKUP.asp"));
			Assert.True(File.Exists(Path.Combine(sTasks, "batdetails.asp")));
		}

		[Fact]
		public void CancelledSqlDialogEndsInstall()
		{
			using (new Ui(Ui.Sql(f => Ui.Click(f, "btnCancel")), Ui.Answer("Yes")))
				Assert.Equal(dorveTro.BA_EX_INSTALL + dorveTro.BA_EX_INSTALL_CANCELLED, Assert.ThrowsAny<Exception>(() => new dorveTro().Install(new Hashtable())).Message);
		}

		[Fact]
		public void NoProjectServerValueStopsInstallButUninstallStillRunsUninstallBatch()
		{
			Registry.LocalMachine.OpenSubKey(Common.BA_PS_REG_PATH, true).DeleteValue("Directory");
			using (new Ui())
				Assert.Equal(dorveTro.BA_EX_PS_NOT_FOUND, Assert.ThrowsAny<Exception>(() => new dorveTro().Install(new Hashtable())).Message);
			Assert.False(File.Exists(Path.Combine(sTasks, "batdetails.asp")));
			using (SqlServer sql = new SqlServer())
			{
				ProjectServer.SetRows(dorveTro.BA_PRODUCT_REG_NAME, sql.sServer);
				using (new Ui(Ui.Answer("No"), Ui.RemoveAndNext()))
					new dorveTro().Uninstall(new Hashtable());
				Assert.True(sql.Printed("batch: " + Media(@"SQL/drataTra_u.sql")));
			}
		}
	}
}
