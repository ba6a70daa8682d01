using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZALVIVIA.Installer.SQL;

namespace ZALVIVIA.Tests
{
	public class SqlDialogTests
	{
		private const string BA_REG_PRODUCT		= @"SOFTWARE\BA\baTest";
		private const string sInstallBatch		= "CREATE TABLE dbo.baTest (id int)";
		private const string sUninstallBatch	= "DROP TABLE dbo.baTest";

		private static void SetRows(params string[] saServers)
		{
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\BA", false);
			if (saServers.Length > 0)
				ProjectServer.SetRows("baTest", saServers);
		}

		private static string GetRows()
		{
			return (string)Registry.LocalMachine.OpenSubKey(BA_REG_PRODUCT).GetValue("InstalledCfg");
		}

		/// <summary>Shows frmSQL as the installers do, answered by the steps; its controls stay readable after.</summary>
		private static frmSQL Show(frmSQL.fMode fmMode, params Func<Form, Action>[] steps)
		{
			frmSQL frm				= new frmSQL();
			frm.setFormMode(fmMode);
			frm.setProductName("baTest");
			frm.setProductRegName("baTest");
			frm.setImportantComment("");
			frm.setInstallBatch(sInstallBatch);
			frm.setUninstallBatch(sUninstallBatch);
			using (new Ui(steps))
				frm.ShowDialog();
			return frm;
		}

		private static string Text(Form f, string sName)
		{
			return f.Controls[sName].Text;
		}

		private static bool Enabled(Form f, string sName)
		{
			return f.Controls[sName].Enabled;
		}

		[Theory]
		[InlineData(frmSQL.fMode.fmInstall, 1, true)]
		[InlineData(frmSQL.fMode.fmInstall, 0, false)]
		[InlineData(frmSQL.fMode.fmUninstall, 0, true)]
		[InlineData(frmSQL.fMode.fmUninstall, 2, false)]
		public void LoadListsInstalledCfgAndEnablesNext(frmSQL.fMode fmMode, int iRows, bool bNext)
		{
			SetRows(new[] {"SRV1", "SRV2"}.Take(iRows).ToArray());
			frmSQL frm				= Show(fmMode, Ui.Sql(f => f.Close()));
			ListView lv				= Ui.Get<ListView>(frm, "lvInstalled");
			Assert.Equal(iRows, lv.Items.Count);
			if (iRows > 0)
				Assert.Equal("SRV1", lv.Items[0].Text);
			Assert.Equal(bNext, Enabled(frm, "btnNext"));
		}

		[Fact]
		public void LoadWithoutBatchesThrows()
		{
			Exception exLoad		= null;
			ThreadExceptionEventHandler teh	= (s, e) => exLoad = e.Exception;
			frmSQL frm				= new frmSQL();
			frm.setProductRegName("baTest");
			frm.setInstallBatch(sInstallBatch);
			Application.ThreadException	+= teh;
			using (new Ui(Ui.Sql(f => f.Close())))
				frm.ShowDialog();
			Application.ThreadException	-= teh;
			Assert.Equal("SQL batches not found!", exLoad.Message);
		}

		[Fact]
		public void AddInstallsIntoServerAndStoresRow()
		{
			SetRows();
			using (SqlServer sql = new SqlServer())
			{
				string sDefaults	= null;
				frmSQL frm			= Show(frmSQL.fMode.fmInstall, Ui.Sql(f =>
				{
					Ui.Click(f, "btnAddCfg");
					sDefaults		= Text(f, "txtSrv") + "|" + Text(f, "txtDB") + "|" + Text(f, "txtLogin");
					Ui.Type(f, "txtSrv", sql.sServer);
					Ui.Type(f, "txtPass", "secret");
					Ui.Click(f, "btnInstall");
					f.Close();
				}));
				Assert.Equal(Environment.MachineName + "|ProjectServer|MSProjectServerUser", sDefaults);
				Assert.True(sql.Printed("login: user MSProjectServerUser, database ProjectServer"));
				Assert.True(sql.Printed("batch: " + sInstallBatch));
				Assert.Equal("baTest was successfully installed into [" + sql.sServer + "].[ProjectServer].", Text(frm, "lblStatus"));
				Assert.Equal(sql.sServer, Ui.Get<ListView>(frm, "lvInstalled").Items[0].Text);
				Assert.Contains("<srvName>" + sql.sServer + "</srvName><dbName>ProjectServer</dbName><loginName>MSProjectServerUser</loginName>", GetRows());
				Assert.True(Enabled(frm, "btnNext"));
				Assert.False(Enabled(frm, "btnCancel"));
			}
		}

		[Fact]
		public void ExistingServerAndDatabaseInAnyCaseKeepInstallDisabled()
		{
			SetRows("SRV1");
			frmSQL frm				= Show(frmSQL.fMode.fmInstall, Ui.Sql(f =>
			{
				Ui.Click(f, "btnAddCfg");
				Ui.Type(f, "txtSrv", "srv1");
				Ui.Type(f, "txtDB", "projectserver");
				Ui.Type(f, "txtPass", "secret");
				f.Close();
			}));
			Assert.False(Enabled(frm, "btnInstall"));
		}

		[Fact]
		public void UnreachableServerShowsCannotConnectAndAddsNothing()
		{
			SetRows();
			frmSQL frm				= Show(frmSQL.fMode.fmInstall, Ui.Sql(f =>
			{
				Ui.AddCfg(f, "127.0.0.1,1");
				f.Close();
			}));
			Assert.StartsWith("Cannot connect to [127.0.0.1,1].[ProjectServer]: ", Text(frm, "lblStatus"));
			Assert.Empty(Ui.Get<ListView>(frm, "lvInstalled").Items);
			Assert.Null(Registry.LocalMachine.OpenSubKey(BA_REG_PRODUCT));
		}

		[Fact]
		public void TrustedConnectionLocksLoginAndConnectsWithIntegratedSecurity()
		{
			SetRows();
			using (SqlServer sql = new SqlServer())
			{
				frmSQL frm			= Show(frmSQL.fMode.fmInstall, Ui.Sql(f =>
				{
					Ui.Click(f, "btnAddCfg");
					Ui.Type(f, "txtSrv", sql.sServer);
					Ui.Type(f, "txtPass", "secret");
					Ui.Get<CheckBox>(f, "chk_trusted_connection").Checked	= true;
					Ui.Click(f, "btnInstall");
					f.Close();
				}));
				Assert.Equal("", Text(frm, "txtLogin") + Text(frm, "txtPass"));
				Assert.False(Enabled(frm, "txtLogin") || Enabled(frm, "txtPass"));
				// Mono's client asks for Kerberos before any login is sent; a SQL login would be printed.
				Assert.StartsWith("Cannot connect to [" + sql.sServer + "].[ProjectServer]: ", Text(frm, "lblStatus"));
				Assert.False(sql.Printed("login:"));
			}
		}

		[Fact]
		public void RemoveUninstallsFromServerAndDropsRow()
		{
			using (SqlServer sql = new SqlServer())
			{
				SetRows(sql.sServer);
				bool bRemove		= false;
				frmSQL frm			= Show(frmSQL.fMode.fmUninstall, Ui.Sql(f =>
				{
					Ui.ClickRow(f, 0);
					bRemove			= Enabled(f, "btnRemoveCfg");
					Ui.Click(f, "btnRemoveCfg");
					Ui.Type(f, "txtPass", "secret");
					Ui.Click(f, "btnUninstall");
					f.Close();
				}));
				Assert.True(bRemove);
				Assert.True(sql.Printed("login: user sa, database ProjectServer"));
				Assert.True(sql.Printed("batch: " + sUninstallBatch));
				Assert.Equal("baTest was successfully removed from [" + sql.sServer + "].[ProjectServer].", Text(frm, "lblStatus"));
				Assert.Empty(Ui.Get<ListView>(frm, "lvInstalled").Items);
				Assert.DoesNotContain("srvName", GetRows());
				Assert.True(Enabled(frm, "btnNext"));
			}
		}

		[Fact]
		public void NewPasswordAfterFailedUninstallEnablesUninstallAgain()
		{
			SetRows("127.0.0.1,1");
			bool bAfterFailure		= true;
			frmSQL frm				= Show(frmSQL.fMode.fmUninstall, Ui.Sql(f =>
			{
				Ui.RemoveCfg(f, 0);
				bAfterFailure		= Enabled(f, "btnUninstall");
				Ui.Type(f, "txtPass", "corrected");
				f.Close();
			}));
			Assert.False(bAfterFailure);
			Assert.True(Enabled(frm, "btnUninstall"));
		}

		[Fact]
		public void NextClosesWithOkCancelAsksAndCancelBesideAddReturnsToStandby()
		{
			SetRows("SRV1");
			Assert.Equal(DialogResult.OK, Show(frmSQL.fMode.fmInstall, Ui.Sql(f => Ui.Click(f, "btnNext"))).DialogResult);

			frmSQL frm				= Show(frmSQL.fMode.fmInstall,
				Ui.Sql(f =>
				{
					Ui.Click(f, "btnAddCfg");
					Ui.Click(f, "btnCancelCfg");
					Ui.Click(f, "btnCancel");
				}),
				Ui.Answer("No"),
				Ui.Sql(f => Ui.Click(f, "btnCancel")),
				Ui.Answer("Yes"));
			Assert.Equal(DialogResult.Cancel, frm.DialogResult);
			Assert.Equal(new[] {"Installation process will be cancelled. Continue?", "Installation process will be cancelled. Continue?"}, Ui.lsMessages);
			Assert.Equal("", Text(frm, "txtSrv"));
			Assert.False(Enabled(frm, "txtSrv") || Enabled(frm, "btnCancelCfg"));
			Assert.True(Enabled(frm, "btnAddCfg"));
		}

		[Fact]
		public void GetSourceChildDirWalksProjectServerFoldersAndThrowsWhenOneIsMissing()
		{
			DirectoryInfo di		= new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			Assert.Equal(Path.Combine(di.FullName, "PROJECTSERVER", "IIS VIRTUAL ROOT", "TASKS"), Common.GetSourceChildDir(di, "TASKS").FullName);
			Assert.Throws<IndexOutOfRangeException>(() => Common.GetSourceChildDir(di, "NOSUCHDIR"));
			Assert.Throws<IndexOutOfRangeException>(() => Common.GetSourceChildDir(di.Parent, "TASKS"));
		}
	}
}
