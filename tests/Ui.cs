using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZALVIVIA.Installer.SQL;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVIVIA.Tests
{
	/// <summary>
	/// Answers the modal dialogs of the code under test from a Windows Forms timer: each tick hands
	/// the form on top to the next step, which gives the action to post to it, or null while that
	/// form is not its own (posted, so that a dialog the action opens still gets ticks). After 30
	/// seconds the form on top is closed, so a step that never matches fails the test, not the run.
	/// </summary>
	public sealed class Ui : IDisposable
	{
		public static readonly List<string>			lsMessages	= new List<string>();
		private readonly System.Windows.Forms.Timer	tmTick		= new System.Windows.Forms.Timer();
		private readonly Queue<Func<Form, Action>>	qSteps;
		private readonly DateTime					dtDeadline	= DateTime.Now.AddSeconds(30);

		public Ui(params Func<Form, Action>[] steps)
		{
			lsMessages.Clear();
			qSteps				= new Queue<Func<Form, Action>>(steps);
			tmTick.Interval		= 100;
			tmTick.Tick			+= OnTick;
			tmTick.Start();
		}

		public void Dispose()
		{
			tmTick.Dispose();
		}

		private void OnTick(object sender, EventArgs e)
		{
			if (Application.OpenForms.Count == 0)
				return;
			Form f		= Application.OpenForms[Application.OpenForms.Count - 1];
			Action a;
			if (DateTime.Now > dtDeadline)
				f.Close();
			else if (qSteps.Count > 0 && (a = qSteps.Peek()(f)) != null)
			{
				qSteps.Dequeue();
				f.BeginInvoke(a);
			}
		}

		#region Steps
		/// <summary>Answers a message box with its button of that text and keeps the box's text.</summary>
		public static Func<Form, Action> Answer(string sButton)
		{
			return f => f.GetType().DeclaringType != typeof(MessageBox) ? null : (Action)(() =>
			{
				lsMessages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
				foreach (Control c in f.Controls)
					if (c.Text == sButton)
					{
						((Button)c).PerformClick();
						break;
					}
			});
		}

		public static Func<Form, Action> Sql(Action<Form> aDo)
		{
			return f => f is frmSQL ? () => aDo(f) : (Action)null;
		}
		#endregion

		#region frmSQL controls
		public static T Get<T>(Form f, string sName) where T : Control
		{
			return (T)f.Controls[sName];
		}

		public static void Click(Form f, string sName)
		{
			Get<Button>(f, sName).PerformClick();
		}

		public static void Type(Form f, string sName, string s)
		{
			f.Controls[sName].Text		= s;
		}

		/// <summary>What a mouse click on a row does: selects it and raises the list's MouseDown.</summary>
		public static void ClickRow(Form f, int i)
		{
			ListView lv					= Get<ListView>(f, "lvInstalled");
			Rectangle rc				= lv.Items[i].Bounds;
			lv.Items[i].Selected		= true;
			typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(lv, new object[] {new MouseEventArgs(MouseButtons.Left, 1, rc.X + 2, rc.Y + 2, 0)});
		}

		public static void AddCfg(Form f, string sSrv)
		{
			Click(f, "btnAddCfg");
			Type(f, "txtSrv", sSrv);
			Type(f, "txtPass", "secret");
			Click(f, "btnInstall");
		}

		public static void RemoveCfg(Form f, int i)
		{
			ClickRow(f, i);
			Click(f, "btnRemoveCfg");
			Click(f, "btnUninstall");
		}

		/// <summary>The SQL dialog's step of an install: adds the server's configuration, then Next.</summary>
		public static Func<Form, Action> AddAndNext(string sSrv)
		{
			return Sql(f =>
			{
				AddCfg(f, sSrv);
				Click(f, "btnNext");
			});
		}

		/// <summary>The SQL dialog's step of an uninstall: removes the first configuration, then Next.</summary>
		public static Func<Form, Action> RemoveAndNext()
		{
			return Sql(f =>
			{
				RemoveCfg(f, 0);
				Click(f, "btnNext");
			});
		}
		#endregion
	}

	/// <summary>The SQL Server stand-in (stubs/TdsListener), on a free port of 127.0.0.1 for one test.</summary>
	public sealed class SqlServer : IDisposable
	{
		private readonly Process		pListener;
		private readonly List<string>	lsLines		= new List<string>();
		public readonly string			sServer;

		public SqlServer()
		{
			pListener			= Process.Start(new ProcessStartInfo("mono", "TdsListener.exe 0")
			{
				UseShellExecute			= false,
				RedirectStandardOutput	= true,
				WorkingDirectory		= AppDomain.CurrentDomain.BaseDirectory
			});
			string sFirst		= pListener.StandardOutput.ReadLine();
			sServer				= "127.0.0.1," + sFirst.Substring(sFirst.LastIndexOf(':') + 1);
			new Thread(() =>
			{
				string s;
				while ((s = pListener.StandardOutput.ReadLine()) != null)
					lock (lsLines)
						lsLines.Add(s);
			}) { IsBackground = true }.Start();
		}

		/// <summary>Whether the stand-in printed the text, waiting up to two seconds for it.</summary>
		public bool Printed(string s)
		{
			for (int i = 0; i < 50; i++, Thread.Sleep(40))
				lock (lsLines)
					if (string.Join("\n", lsLines).Contains(s))
						return true;
			return false;
		}

		public void Dispose()
		{
			pListener.Kill();
		}
	}

	/// <summary>A regsvr32 first on PATH for one test, which keeps what it was asked, a line a call.</summary>
	public sealed class Regsvr32 : IDisposable
	{
		private readonly string		sPath		= Environment.GetEnvironmentVariable("PATH");
		private readonly string		sDir		= Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public Regsvr32()
		{
			string sFile		= Path.Combine(sDir, "regsvr32");
			Directory.CreateDirectory(sDir);
			File.WriteAllText(sFile, "#!/bin/sh\necho \"$*\" >> \"$0.log\"\n");
			Process.Start("chmod", "+x " + sFile).WaitForExit();
			Environment.SetEnvironmentVariable("PATH", sDir + Path.PathSeparator + sPath);
		}

		public string[] Calls()
		{
			string sLog			= Path.Combine(sDir, "regsvr32.log");
			return File.Exists(sLog) ? File.ReadAllLines(sLog) : new string[0];
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("PATH", sPath);
		}
	}

	public static class ProjectServer
	{
		public const string BA_PS_VIEWS		= "VIEWS/NOTIFICATION/QUEUE";

		/// <summary>
		/// A fresh copy of the Project Server stand-in with the registry value pointing at it, and no
		/// configurations or product names left by earlier tests.
		/// </summary>
		public static string Copy()
		{
			string sFrom		= Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProjectServer2003");
			string sRoot		= Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			foreach (string sFile in Directory.GetFiles(sFrom, "*", SearchOption.AllDirectories))
			{
				string sTo		= sRoot + sFile.Substring(sFrom.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(sTo));
				File.Copy(sFile, sTo);
			}
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\BA", false);
			Registry.LocalMachine.CreateSubKey(Common.BA_PS_REG_PATH).SetValue("Directory", Path.Combine(sRoot, BA_PS_VIEWS));
			return sRoot;
		}

		/// <summary>Stores the rows as the registry value InstalledCfg that frmSQL reads for the product.</summary>
		public static void SetRows(string sProductRegName, params string[] saServers)
		{
			string sXml			= "";
			foreach (string s in saServers)
				sXml			+= "<InstalledCfgTable><srvName>" + s + "</srvName><dbName>ProjectServer</dbName><loginName>sa</loginName></InstalledCfgTable>";
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BA\" + sProductRegName).SetValue("InstalledCfg", "<InstalledCfg>" + sXml + "</InstalledCfg>");
		}
	}
}
