using System;
using System.IO;
using System.Linq;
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

		/// <summary>Stores the rows as the registry value that frmSQL reads, and nothing else under SOFTWARE\BA.</summary>
		private static void SetRows(params string[] saServers)
		{
			string sXml				= "";
			foreach (string s in saServers)
				sXml				+= "<InstalledCfgTable><srvName>" + s + "</srvName><dbName>ProjectServer</dbName><loginName>sa</loginName></InstalledCfgTable>";
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\BA", false);
			if (saServers.Length > 0)
				Registry.LocalMachine.CreateSubKey(BA_REG_PRODUCT).SetValue("InstalledCfg", "<InstalledCfg>" + sXml + "</InstalledCfg>");
		}

		private static string GetRows()
		{
			return (string)Registry.LocalMachine.OpenSubKey(BA_REG_PRODUCT).GetValue("InstalledCfg");
		}

		/// <summary>Shows frmSQL as the installers do, answered by the steps.</summary>
		private static DialogResult Show(frmSQL.fMode fmMode, params Func<Form, bool>[] steps)
		{
			frmSQL frm				= new frmSQL();
			frm.setFormMode(fmMode);
			frm.setProductName("baTest");
			frm.setProductRegName("baTest");
			frm.setImportantComment("");
			frm.setInstallBatch(sInstallBatch);
			frm.setUninstallBatch(sUninstallBatch);
			using (new Ui(steps))
				return frm.ShowDialog();
		}

		[Theory]
		[InlineData(frmSQL.fMode.fmInstall, 1, true)]
		[InlineData(frmSQL.fMode.fmInstall, 0, false)]
		[InlineData(frmSQL.fMode.fmUninstall, 0, true)]
		[InlineData(frmSQL.fMode.fmUninstall, 2, false)]
		public void LoadListsInstalledCfgAndEnablesNext(frmSQL.fMode fmMode, int iRows, bool bNext)
		{
			SetRows(new[] {"SRV1", "SRV2"}.Take(iRows).ToArray());
			ListView lv				= null;
			bool bNextEnabled		= !bNext;
			Show(fmMode, Ui.Sql(f =>
			{
				lv					= Ui.Get<ListView>(f, "lvInstalled");
				bNextEnabled		= Ui.Get<Button>(f, "btnNext").Enabled;
				f.Close();
			}));
			Assert.Equal(iRows, lv.Items.Count);
			if (iRows > 0)
				Assert.Equal("SRV1", lv.Items[0].Text);
			Assert.Equal(bNext, bNextEnabled);
		}
	}
}
