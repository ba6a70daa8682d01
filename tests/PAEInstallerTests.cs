using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZALVIVIA.Installer.PAE;
using ZALVIVIA.Installer.SQL;

namespace ZALVIVIA.Tests
{
	/// <summary>baPAEInstall through its Installer methods, as installutil calls them, on a copy of the Project Server stand-in.</summary>
	public class PAEInstallerTests
	{
		private const string			sAddLine	= " " + baPAEInstall.BA_PRODUCT_SQL_QYLIBSTD_ADDLINE;
		private static readonly string	sMedia		= AppDomain.CurrentDomain.BaseDirectory;
		private readonly string			sRoot		= ProjectServer.Copy();
		private readonly string			sQylibstd;
		private readonly string			sQylibsql;

		public PAEInstallerTests()
		{
			sQylibstd			= Read(@"BIN/QYLIBSTD.SQL");
			sQylibsql			= Read(@"BIN/QYLIBSQL.SQL");
		}

		private string Read(string sPath)
		{
			return File.ReadAllText(Path.Combine(sRoot, sPath));
		}

		private bool Exists(string sPath)
		{
			return File.Exists(Path.Combine(sRoot, sPath));
		}

		/// <summary>Installs with the SQL dialog answered by the step (a configuration stored before, by default) and the licence message.</summary>
		private static void Install(Func<Form, Action> fnSql = null)
		{
			if (fnSql == null)
				ProjectServer.SetRows(baPAEInstall.BA_PRODUCT_REG_NAME, "SRV1");
			using (new Ui(fnSql ?? Ui.Sql(f => Ui.Click(f, "btnNext")), Ui.Answer("OK")))
				new baPAEInstall().Install(new Hashtable());
		}

		[Fact]
		public void InstallUpdatesProjectServerFilesAndRunsInstallBatch()
		{
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BA\PAExtender\ProductName");
			using (SqlServer sql = new SqlServer())
			{
				Install(Ui.AddAndNext(sql.sServer));
				Assert.True(sql.Printed("batch: " + File.ReadAllText(Path.Combine(sMedia, @"SQL/baPAE.sql"))));
			}
			Assert.Equal(new[] {baPAEInstall.BA_LICENSE_REQUEST}, Ui.lsMessages);
			Assert.Equal("Portfolio Analyzer Extension", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BA\PAExtender\ProductName").GetValue("1033"));
			Assert.Equal("11.0.2003.1", FileVersionInfo.GetVersionInfo(Path.Combine(sRoot, @"BIN/PROJOLAP.DLL")).FileVersion);
			Assert.Equal(sQylibstd, Read(@"BIN/QYLIBSTD.BA_PAE_BKUP.SQL"));
			Assert.Equal(sQylibsql, Read(@"BIN/QYLIBSQL.BA_PAE_BKUP.SQL"));
			Assert.EndsWith("\n400010" + sAddLine + Environment.NewLine, Read(@"BIN/QYLIBSTD.SQL"));
			Assert.Contains(baPAEInstall.BA_PRODUCT_SQL_EV_TEXT + "\n", Read(@"BIN/QYLIBSQL.SQL"));
			Assert.DoesNotContain("50800 SELECT ProjectUniqueID,TaskUniqueID,TaskTimeStart,TaskTimeFinish,TaskTimeCost", Read(@"BIN/QYLIBSQL.SQL"));
			Assert.Equal(File.ReadAllText(Path.Combine(sMedia, @"PROJECTSERVER/IIS VIRTUAL ROOT/ADMIN/BAPAEXTWEBMAN.ASP")), Read(@"IIS VIRTUAL ROOT/ADMIN/BAPAEXTWEBMAN.ASP"));
		}

		[Fact]
		public void UninstallRestoresProjectServerFilesAndRunsUninstallBatch()
		{
			using (SqlServer sql = new SqlServer())
			{
				Install(Ui.AddAndNext(sql.sServer));
				using (new Ui(Ui.Answer("OK"), Ui.Answer("No"), Ui.RemoveAndNext(), Ui.Answer("OK")))
					new baPAEInstall().Uninstall(new Hashtable());
				Assert.True(sql.Printed("batch: " + File.ReadAllText(Path.Combine(sMedia, @"SQL/baPAE_u.sql"))));
			}
			Assert.Equal(3, Ui.lsMessages.Count);
			Assert.EndsWith(" was removed.", Ui.lsMessages[2]);
			Assert.DoesNotContain(sAddLine, Read(@"BIN/QYLIBSTD.SQL"));
			Assert.Equal(sQylibsql, Read(@"BIN/QYLIBSQL.SQL"));
			Assert.False(Exists(@"BIN/QYLIBSTD.BA_PAE_BKUP.SQL") || Exists(@"BIN/QYLIBSQL.BA_PAE_BKUP.SQL"));
			Assert.False(Exists(@"IIS VIRTUAL ROOT/ADMIN/BAPAEXTWEBMAN.ASP"));
			Assert.True(Exists(@"IIS VIRTUAL ROOT/ADMIN/admin.asp"));
		}

		[Theory]
		[InlineData("400200 SELECT ProjectUniqueID FROM MSP_VIEW_PROJECTS", 400300, true)]
		[InlineData("400500" + sAddLine, 400500, false)]
		public void CustomFieldsLineTakesNumberAboveHighestOrKeepsItsOwn(string sLine, int iNumber, bool bAdded)
		{
			File.AppendAllText(Path.Combine(sRoot, @"BIN/QYLIBSTD.SQL"), sLine + "\n");
			string sBefore		= Read(@"BIN/QYLIBSTD.SQL");
			Install();
			Assert.Equal(bAdded, Read(@"BIN/QYLIBSTD.SQL") != sBefore);
			Assert.Single(Read(@"BIN/QYLIBSTD.SQL").Split('\n'), l => l.StartsWith(iNumber + sAddLine));
			string sPage		= Read(@"IIS VIRTUAL ROOT/ADMIN/BAPAEXTWEBMAN.ASP");
			Assert.Contains(iNumber.ToString(), sPage);
			Assert.DoesNotContain("400010", sPage);
		}

		[Fact]
		public void SecondInstallKeepsFirstBackupsAndAddsNoSecondLine()
		{
			Install();
			string sInstalled	= Read(@"BIN/QYLIBSTD.SQL");
			Install();
			Assert.Equal(sInstalled, Read(@"BIN/QYLIBSTD.SQL"));
			Assert.Equal(sQylibstd, Read(@"BIN/QYLIBSTD.BA_PAE_BKUP.SQL"));
			Assert.Equal(sQylibsql, Read(@"BIN/QYLIBSQL.BA_PAE_BKUP.SQL"));
		}

		[Fact]
		public void ChangedQylibsqlAndNewerProjolapStay()
		{
			// This test assembly has file version 12.0.0.0, newer than the product's PROJOLAP.DLL.
			string sNewer		= typeof(PAEInstallerTests).Assembly.Location;
			File.Copy(sNewer, Path.Combine(sRoot, @"BIN/PROJOLAP.DLL"), true);
			string sChanged		= sQylibsql.Replace("TaskTimeCost", "TaskTimeACWP,TaskTimeBCWP");
			File.WriteAllText(Path.Combine(sRoot, @"BIN/QYLIBSQL.SQL"), sChanged);
			Install();
			Assert.Equal(sChanged, Read(@"BIN/QYLIBSQL.SQL"));
			Assert.Equal(File.ReadAllBytes(sNewer), File.ReadAllBytes(Path.Combine(sRoot, @"BIN/PROJOLAP.DLL")));
		}

		[Fact]
		public void MissingProjectServerFolderFailsInstall()
		{
			Registry.LocalMachine.CreateSubKey(Common.BA_PS_REG_PATH).SetValue("Directory", Path.Combine(sRoot, "NOSUCHDIR"));
			using (new Ui())
				Assert.Equal("Cannot determine MS Project Server 2003 folder.", Assert.ThrowsAny<Exception>(() => new baPAEInstall().Install(new Hashtable())).Message);
		}

		[Theory]
		[InlineData(new[] {"Cancel"}, new string[0])]
		[InlineData(new[] {"OK", "Cancel"}, new[] {"baOlapXmlEditor.dll /u /s", "baOLAPBreakout.dll /u /s", "baOlapXmlEditor.dll /s", "baOLAPBreakout.dll /s"})]
		public void CancelAtAnUninstallQuestionStopsUninstallWithDllsRegistered(string[] saAnswers, string[] saCalls)
		{
			using (Regsvr32 reg = new Regsvr32())
			using (new Ui(Array.ConvertAll(saAnswers, Ui.Answer)))
			{
				Assert.Equal(baPAEInstall.BA_EX_UNINSTALL_CANCELLED, Assert.ThrowsAny<Exception>(() => new baPAEInstall().Uninstall(new Hashtable())).Message);
				Assert.Equal(saCalls, reg.Calls());
			}
			Assert.Equal(saAnswers.Length, Ui.lsMessages.Count);
		}
	}
}
