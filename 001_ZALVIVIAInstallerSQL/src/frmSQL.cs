using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using Microsoft.Win32;
using calroRel;

namespace ZALVIVIA.Installer.SQL
{
	/// <summary>
	/// Summary description for frmSQL.
	/// </summary>
	public class frmSQL : System.Windows.Forms.Form
	{
		/// <summary>
		/// Registry key under HKEY_LOCAL_MACHINE. Each product gets a subkey named by
		/// sProductRegName, whose BA_REG_INSTALLED_CFG value holds the installed configurations as
		/// XML from the InstalledCfg data set.
		/// </summary>
		private const string BA_REG_INSTALLED_CFG_REG_PATH			= "SOFTWARE\\BA";
		private const string	BA_REG_INSTALLED_CFG					= "InstalledCfg";
		private const string	BA_FORM_CAPTION_ADD						= "SQL Configurations";
		private const string	CFG_DATA_TABLE_NAME						= "InstalledCfgTable";

		/// <summary>
		/// These markers fill the server, database, login and password positions of the two
		/// connection-string constants below. ExecuteSQL parses a constant with
		/// SqlConnectionStringBuilder and then overwrites those positions with the typed values.
		/// </summary>
		private const string	sSrv									= "<SERVER>";
		private const string	sDB										= "<DATABASE>";
		private const string	sLog									= "<LOGIN>";
		private const string	sPass									= "<PASSWORD>";

        /// <summary>
        /// sCn_NT is used for Windows authentication and sCn for SQL Server login and password;
        /// ExecuteSQL picks one by whether txtLogin is empty.
        /// </summary>
        private const string sCn_NT  = "Integrated Security=SSPI;"
                + "Persist Security Info=False;"
                + "Initial Catalog=" + sDB + ";"
                + "Data Source=" + sSrv + ";"
                + "Packet Size=4096;";
        private const string sCn    = "Persist Security Info=False;"
                + "User ID=" + sLog + ";" + "Password=" + sPass + ";"
                + "Initial Catalog=" + sDB + ";"
                + "Data Source=" + sSrv + ";"
                + "Packet Size=4096;";

        /// <summary>
        /// Tracks what the edit area under the list is doing. SetButtonEnable uses it to choose
        /// which action button may be enabled, and ExecuteSQL uses it to choose between the install
        /// and uninstall batch.
        /// </summary>
        public enum fCfgMode
		{
			fmCfgStandby					= 0,
			fmCfgAdd						= 1,
			fmCfgRemove						= 2

		};

		/// <summary>
		/// Purpose of the whole form. In install mode Next needs at least one configuration in the
		/// list; in uninstall mode it needs the list to be empty.
		/// </summary>
		public enum fMode
		{
			fmInstall						= 0,
			fmUninstall						= 1
		
		};


		private System.Windows.Forms.ListView lvInstalled;
		private System.Windows.Forms.ColumnHeader Server;
		private System.Windows.Forms.ColumnHeader Database;
		private System.Windows.Forms.Label lblCaption;
		private System.Data.SqlClient.SqlConnection sqlConn;
		private System.Data.SqlClient.SqlCommand sqlCMD;
		private string sProductName		 				= null;
		private string sProductRegName	 				= null;
		/// <summary>
		/// Both batches must be set before the form loads, or frmSQL_Load throws.
		/// </summary>
		private string sInstallBatch					= null;
		private string sUninstallBatch					= null;
		/// <summary>
		/// Connection string last built by ExecuteSQL.
		/// </summary>
		private string sConn							= "";
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.Button btnNext;

		private System.Windows.Forms.Button btnAddCfg;
		private System.Windows.Forms.Button btnCancelCfg;
		private System.Windows.Forms.Button btnRemoveCfg;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Label lblImportantComment;
		private System.Windows.Forms.Label lblSQLStatus;
		/// <summary>
		/// Third list column, given width 0 in InitializeComponent, so each row carries its login
		/// without showing it. lvInstalled_MouseDown and Set_InstalledCfg_RegInfo read it from
		/// SubItems[2].
		/// </summary>
		private System.Windows.Forms.ColumnHeader Login;
		private System.Windows.Forms.CheckBox chk_trusted_connection;
		private System.Windows.Forms.ToolTip toolTip1;
		private fMode	fmMode;
		private fCfgMode	fmCfgMode;				
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.TextBox txtLogin;
		private System.Windows.Forms.TextBox txtSrv;
		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.TextBox txtPass;
		private System.Windows.Forms.TextBox txtDB;
		private System.Windows.Forms.Label lblDB;
		private System.Windows.Forms.Label lblLog;
		private System.Windows.Forms.Label lblPass;
		private System.Windows.Forms.Button btnInstall;
		private System.Windows.Forms.Button btnUninstall;

		private const string BA_TXT_SERVER_TOOLTIP						= "SQL Server name.";
		private const string BA_TXT_DATABASE_TOOLTIP					= "Project Server SQL database name.";
		private const string BA_TXT_DATABASE_DEF_NAME					= "ProjectServer";
		private const string BA_TXT_USER_TOOLTIP						= "Project Server SQL database user name. Must have a dbo_owner permission.";
		private const string BA_TXT_PASSWORD_TOOLTIP					= "Project Server SQL database user password.";
		private const string BA_TXT_USER_DEF_NAME						= "MSProjectServerUser";
		private const string BA_MSG_SQL_INSTALLED						= " was successfully installed into ";
		private const string BA_MSG_SQL_UNINSTALLED						= " was successfully removed from ";

		public void setFormMode(fMode NewFmMode)
		{
			fmMode									= NewFmMode;
		}
		
		/// <summary>
		/// Also sets the window caption, for example "Product SQL Configurations".
		/// </summary>
		public void setProductName(string s)
		{
			sProductName							= s;
			this.Text								= s + " " + BA_FORM_CAPTION_ADD;
		}

		/// <summary>
		/// Must be set before the form loads, because the registry reads and writes use it as the
		/// subkey name.
		/// </summary>
		public void setProductRegName(string s)
		{
			sProductRegName				= s;
		}
		
		public void setImportantComment(string s)
		{
			lblImportantComment.Text			= s;
		}

		public void setInstallBatch(string s)	{sInstallBatch		= s;}
		public void setUninstallBatch(string s)	{sUninstallBatch	= s;}

		private void setMode(fMode m)
		{
			fmMode									= m;
			switch (fmMode)
			{
				case fMode.fmInstall:
					break;
				case fMode.fmUninstall:
					break;
			}
		}

		
		public frmSQL()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.lvInstalled = new System.Windows.Forms.ListView();
			this.Server = new System.Windows.Forms.ColumnHeader();
			this.Database = new System.Windows.Forms.ColumnHeader();
			this.Login = new System.Windows.Forms.ColumnHeader();
			this.lblCaption = new System.Windows.Forms.Label();
			this.sqlConn = new System.Data.SqlClient.SqlConnection();
			this.sqlCMD = new System.Data.SqlClient.SqlCommand();
			this.lblServer = new System.Windows.Forms.Label();
			this.lblDB = new System.Windows.Forms.Label();
			this.lblLog = new System.Windows.Forms.Label();
			this.lblPass = new System.Windows.Forms.Label();
			this.txtSrv = new System.Windows.Forms.TextBox();
			this.txtDB = new System.Windows.Forms.TextBox();
			this.txtLogin = new System.Windows.Forms.TextBox();
			this.txtPass = new System.Windows.Forms.TextBox();
			this.lblStatus = new System.Windows.Forms.Label();
			this.btnAddCfg = new System.Windows.Forms.Button();
			this.btnCancelCfg = new System.Windows.Forms.Button();
			this.btnInstall = new System.Windows.Forms.Button();
			this.btnUninstall = new System.Windows.Forms.Button();
			this.btnNext = new System.Windows.Forms.Button();
			this.btnRemoveCfg = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.lblImportantComment = new System.Windows.Forms.Label();
			this.lblSQLStatus = new System.Windows.Forms.Label();
			this.chk_trusted_connection = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// lvInstalled
			// 
			this.lvInstalled.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.Server,
																						  this.Database,
																						  this.Login});
			this.lvInstalled.FullRowSelect = true;
			this.lvInstalled.GridLines = true;
			this.lvInstalled.HideSelection = false;
			this.lvInstalled.Location = new System.Drawing.Point(8, 24);
			this.lvInstalled.MultiSelect = false;
			this.lvInstalled.Name = "lvInstalled";
			this.lvInstalled.Size = new System.Drawing.Size(408, 80);
			this.lvInstalled.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.lvInstalled.TabIndex = 1;
			this.lvInstalled.View = System.Windows.Forms.View.Details;
			this.lvInstalled.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lvInstalled_MouseDown);
			// 
			// Server
			// 
			this.Server.Text = "Server";
			this.Server.Width = 198;
			// 
			// Database
			// 
			this.Database.Text = "Database";
			this.Database.Width = 192;
			// 
			// Login
			// 
			this.Login.Width = 0;
			// 
			// lblCaption
			// 
			this.lblCaption.Location = new System.Drawing.Point(8, 0);
			this.lblCaption.Name = "lblCaption";
			this.lblCaption.Size = new System.Drawing.Size(408, 24);
			this.lblCaption.TabIndex = 0;
			this.lblCaption.Text = "Installed Configurations:";
			this.lblCaption.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// lblServer
			// 
			this.lblServer.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.lblServer.Location = new System.Drawing.Point(8, 184);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(64, 24);
			this.lblServer.TabIndex = 4;
			this.lblServer.Text = "Server";
			// 
			// lblDB
			// 
			this.lblDB.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.lblDB.Location = new System.Drawing.Point(216, 184);
			this.lblDB.Name = "lblDB";
			this.lblDB.Size = new System.Drawing.Size(64, 24);
			this.lblDB.TabIndex = 5;
			this.lblDB.Text = "Database";
			// 
			// lblLog
			// 
			this.lblLog.Location = new System.Drawing.Point(8, 224);
			this.lblLog.Name = "lblLog";
			this.lblLog.Size = new System.Drawing.Size(64, 24);
			this.lblLog.TabIndex = 6;
			this.lblLog.Text = "Login";
			// 
			// lblPass
			// 
			this.lblPass.Location = new System.Drawing.Point(216, 224);
			this.lblPass.Name = "lblPass";
			this.lblPass.Size = new System.Drawing.Size(64, 24);
			this.lblPass.TabIndex = 7;
			this.lblPass.Text = "Password";
			// 
			// txtSrv
			// 
			this.txtSrv.Enabled = false;
			this.txtSrv.Location = new System.Drawing.Point(8, 200);
			this.txtSrv.Name = "txtSrv";
			this.txtSrv.Size = new System.Drawing.Size(200, 20);
			this.txtSrv.TabIndex = 8;
			this.txtSrv.Text = "";
			this.txtSrv.TextChanged += new System.EventHandler(this.txtSrv_TextChanged);
			// 
			// txtDB
			// 
			this.txtDB.Enabled = false;
			this.txtDB.Location = new System.Drawing.Point(216, 200);
			this.txtDB.Name = "txtDB";
			this.txtDB.Size = new System.Drawing.Size(200, 20);
			this.txtDB.TabIndex = 9;
			this.txtDB.Text = "";
			this.txtDB.TextChanged += new System.EventHandler(this.txtDB_TextChanged);
			// 
			// txtLogin
			// 
			this.txtLogin.Enabled = false;
			this.txtLogin.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.txtLogin.Location = new System.Drawing.Point(8, 240);
			this.txtLogin.Name = "txtLogin";
			this.txtLogin.Size = new System.Drawing.Size(200, 20);
			this.txtLogin.TabIndex = 10;
			this.txtLogin.Text = "";
			this.txtLogin.TextChanged += new System.EventHandler(this.txtLogin_TextChanged);
			// 
			// txtPass
			// 
			this.txtPass.Enabled = false;
			this.txtPass.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.txtPass.Location = new System.Drawing.Point(216, 240);
			this.txtPass.Name = "txtPass";
			this.txtPass.PasswordChar = '*';
			this.txtPass.Size = new System.Drawing.Size(200, 20);
			this.txtPass.TabIndex = 11;
			this.txtPass.Text = "";
			this.txtPass.TextChanged += new System.EventHandler(this.txtPass_TextChanged);
			// 
			// lblStatus
			// 
			this.lblStatus.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lblStatus.Cursor = System.Windows.Forms.Cursors.Default;
			this.lblStatus.Location = new System.Drawing.Point(8, 312);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(408, 80);
			this.lblStatus.TabIndex = 12;
			// 
			// btnAddCfg
			// 
			this.btnAddCfg.Location = new System.Drawing.Point(8, 112);
			this.btnAddCfg.Name = "btnAddCfg";
			this.btnAddCfg.Size = new System.Drawing.Size(96, 24);
			this.btnAddCfg.TabIndex = 2;
			this.btnAddCfg.Text = "Add";
			this.btnAddCfg.Click += new System.EventHandler(this.btnAddNew_Click);
			// 
			// btnCancelCfg
			// 
			this.btnCancelCfg.Enabled = false;
			this.btnCancelCfg.Location = new System.Drawing.Point(320, 112);
			this.btnCancelCfg.Name = "btnCancelCfg";
			this.btnCancelCfg.Size = new System.Drawing.Size(96, 24);
			this.btnCancelCfg.TabIndex = 4;
			this.btnCancelCfg.Text = "Cancel";
			this.btnCancelCfg.Click += new System.EventHandler(this.btnCancelCfg_Click);
			// 
			// btnInstall
			// 
			this.btnInstall.Enabled = false;
			this.btnInstall.Location = new System.Drawing.Point(8, 400);
			this.btnInstall.Name = "btnInstall";
			this.btnInstall.Size = new System.Drawing.Size(96, 24);
			this.btnInstall.TabIndex = 13;
			this.btnInstall.Text = "Install";
			this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
			// 
			// btnUninstall
			// 
			this.btnUninstall.Enabled = false;
			this.btnUninstall.Location = new System.Drawing.Point(112, 400);
			this.btnUninstall.Name = "btnUninstall";
			this.btnUninstall.Size = new System.Drawing.Size(96, 24);
			this.btnUninstall.TabIndex = 14;
			this.btnUninstall.Text = "Uninstall";
			this.btnUninstall.Click += new System.EventHandler(this.btnUninstall_Click);
			// 
			// btnNext
			// 
			this.btnNext.Enabled = false;
			this.btnNext.Location = new System.Drawing.Point(216, 400);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(96, 23);
			this.btnNext.TabIndex = 15;
			this.btnNext.Text = ">> Next >>";
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// btnRemoveCfg
			// 
			this.btnRemoveCfg.Enabled = false;
			this.btnRemoveCfg.Location = new System.Drawing.Point(112, 112);
			this.btnRemoveCfg.Name = "btnRemoveCfg";
			this.btnRemoveCfg.Size = new System.Drawing.Size(96, 24);
			this.btnRemoveCfg.TabIndex = 3;
			this.btnRemoveCfg.Text = "Remove";
			this.btnRemoveCfg.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(320, 400);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(96, 23);
			this.btnCancel.TabIndex = 16;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// toolTip1
			// 
			this.toolTip1.ShowAlways = true;
			// 
			// lblImportantComment
			// 
			this.lblImportantComment.ForeColor = System.Drawing.Color.Red;
			this.lblImportantComment.Location = new System.Drawing.Point(8, 144);
			this.lblImportantComment.Name = "lblImportantComment";
			this.lblImportantComment.Size = new System.Drawing.Size(408, 32);
			this.lblImportantComment.TabIndex = 17;
			this.lblImportantComment.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// lblSQLStatus
			// 
			this.lblSQLStatus.Location = new System.Drawing.Point(8, 296);
			this.lblSQLStatus.Name = "lblSQLStatus";
			this.lblSQLStatus.Size = new System.Drawing.Size(408, 16);
			this.lblSQLStatus.TabIndex = 18;
			this.lblSQLStatus.Text = "SQL script status:";
			this.lblSQLStatus.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// chk_trusted_connection
			// 
			this.chk_trusted_connection.Enabled = false;
			this.chk_trusted_connection.Location = new System.Drawing.Point(8, 272);
			this.chk_trusted_connection.Name = "chk_trusted_connection";
			this.chk_trusted_connection.Size = new System.Drawing.Size(200, 16);
			this.chk_trusted_connection.TabIndex = 19;
			this.chk_trusted_connection.Text = "- use trusted connection";
			this.chk_trusted_connection.CheckedChanged += new System.EventHandler(this.chk_trusted_connection_CheckedChanged);
			// 
			// frmSQL
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(424, 433);
			this.Controls.Add(this.chk_trusted_connection);
			this.Controls.Add(this.lblSQLStatus);
			this.Controls.Add(this.lblImportantComment);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnRemoveCfg);
			this.Controls.Add(this.txtLogin);
			this.Controls.Add(this.txtSrv);
			this.Controls.Add(this.txtPass);
			this.Controls.Add(this.txtDB);
			this.Controls.Add(this.btnCancelCfg);
			this.Controls.Add(this.btnUninstall);
			this.Controls.Add(this.btnAddCfg);
			this.Controls.Add(this.btnInstall);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.lblServer);
			this.Controls.Add(this.lblDB);
			this.Controls.Add(this.lblLog);
			this.Controls.Add(this.lblPass);
			this.Controls.Add(this.lvInstalled);
			this.Controls.Add(this.lblCaption);
			this.Controls.Add(this.btnNext);
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(432, 460);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(432, 460);
			this.Name = "frmSQL";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Load += new System.EventHandler(this.frmSQL_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Runs once when the form is shown. It sets tooltips, checks that both batches were
		/// supplied, fills the list from the registry and sets the starting state of Next.
		/// </summary>
		private void frmSQL_Load(object sender, System.EventArgs e)
		{
			toolTip1.SetToolTip(txtSrv, BA_TXT_SERVER_TOOLTIP);
			toolTip1.SetToolTip(txtDB, BA_TXT_DATABASE_TOOLTIP);
			toolTip1.SetToolTip(txtLogin, BA_TXT_USER_TOOLTIP);
			toolTip1.SetToolTip(txtPass, BA_TXT_PASSWORD_TOOLTIP);

			if (sInstallBatch == null || sUninstallBatch == null)
				throw new System.Exception("SQL batches not found!");
			
			Get_InstalledCfg_RegInfo();
			if (fmMode == fMode.fmInstall)
			{
				btnNext.Enabled = lvInstalled.Items.Count > 0;
			}
			else if (fmMode == fMode.fmUninstall)
			{
				btnNext.Enabled = lvInstalled.Items.Count == 0;
			}

		}
		
		/// <summary>
		/// Loads saved configurations into lvInstalled, one row per table row: server as the item
		/// text, then database and login as subitems. If the product subkey does not exist, the
		/// list stays empty.
		/// </summary>
		private void Get_InstalledCfg_RegInfo()
		{
			RegistryKey rBA = null;
			rBA	= Registry.LocalMachine.OpenSubKey(BA_REG_INSTALLED_CFG_REG_PATH + "\\" + sProductRegName);
			if (rBA != null)
			{
				try
				{
					// Any failure from here on, such as a missing value or XML that does not match
					// the InstalledCfg schema, is swallowed by the empty catch. Rows already added
					// stay in the list.
					string sInstalledCfg		= rBA.GetValue(BA_REG_INSTALLED_CFG ).ToString();
					InstalledCfg dsInstalledCfg	= new InstalledCfg();
					XmlDataDocument xmlInstalledCfg= new XmlDataDocument(dsInstalledCfg);
					// With no resolver, the stored XML cannot make the document load external
					// resources.
					xmlInstalledCfg.XmlResolver	= null;
					if (sInstalledCfg.Length > 0)
					{
						// Loading the XML into the XmlDataDocument fills the data set it was built
						// on, so the rows become readable through DataSet.Tables.
						xmlInstalledCfg.InnerXml	= sInstalledCfg;
						DataTable dt				= xmlInstalledCfg.DataSet.Tables[CFG_DATA_TABLE_NAME];
						foreach (DataRow drInstalled in dt.Rows)
						{
							ListViewItem li = lvInstalled.Items.Add(drInstalled["srvName"].ToString() );
							li.SubItems.Add(drInstalled["dbName"].ToString() );
							li.SubItems.Add(drInstalled["loginName"].ToString() );
						}
					}
				}
				catch
				{}
				rBA.Close();
			}
		}

		/// <summary>
		/// Clicking empty space returns the form to standby. Clicking a row copies its server,
		/// database and login into the edit boxes and allows Remove; the password is never stored,
		/// so it stays empty.
		/// </summary>
		private void lvInstalled_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			ListViewItem li = lvInstalled.GetItemAt(e.X, e.Y);
			if (li == null)
				SetStandByMode();
			else
			{
				txtSrv.Text				= li.Text;
				txtDB.Text				= li.SubItems[1].Text;
				txtLogin.Text			= li.SubItems[2].Text;

				btnAddCfg.Enabled		= false;
				btnRemoveCfg.Enabled	= true;

			}


		}

		private void btnInstall_Click(object sender, System.EventArgs e)
		{
			btnAddCfg.Enabled		= false;
			ExecuteSQL();
		}

		/// <summary>
		/// Shared by Install and Uninstall. It builds a connection from the edit boxes and opens
		/// it, then runs the batch for the current fmCfgMode. On success it updates the list,
		/// rewrites the registry value, recomputes Next and Cancel, and returns to standby.
		/// Connection errors return early and leave the edit boxes as they are, so the user can
		/// correct them and retry.
		/// </summary>
		private void ExecuteSQL()
		{
			this.Cursor			= Cursors.WaitCursor;
			this.Refresh();

			lblStatus.Text		= "Attempting connect to [" + txtSrv.Text + "].[" + txtDB.Text + "] ...";
			lblStatus.Refresh();
			// Closes any connection left open, because ConnectionString can only be changed on a
			// closed connection.
			if (sqlConn.State		!= System.Data.ConnectionState.Closed) sqlConn.Close();
			// An empty login selects Windows authentication. Checking the trusted-connection box
			// clears the login, so this is how that choice takes effect.
			// The builder quotes each typed value, so a ';' or '=' in it stays part of that value.
			SqlConnectionStringBuilder csbConn;
			if (txtLogin.Text.Length > 0)
			{
				csbConn				= new SqlConnectionStringBuilder(sCn);
				csbConn.UserID		= txtLogin.Text;
				csbConn.Password	= txtPass.Text;
			}
			else
			{
				csbConn				= new SqlConnectionStringBuilder(sCn_NT);
			}
			// For example, server "SRV1" and database "ProjectServer" give
			// "Data Source=SRV1;Initial Catalog=ProjectServer;...".
			csbConn.DataSource		= txtSrv.Text;
			csbConn.InitialCatalog	= txtDB.Text;
			sConn					= csbConn.ConnectionString;
			
			sqlConn.ConnectionString= sConn;
			try 
			{
				sqlConn.Open();
				lblStatus.Text		= "Connected to [" + txtSrv.Text + "].[" + txtDB.Text + "] successfully.";
				lblStatus.Refresh();
			}
			catch (Exception excError)
			{
				lblStatus.Text		= "Cannot connect to [" + txtSrv.Text + "].[" + txtDB.Text + "]: " + excError.GetBaseException().Message;
				this.Cursor			= Cursors.Default;
				this.Refresh();
				return;
			}
			try
			{
				lblStatus.Text		= "Attempting SQL script to [" + txtSrv.Text + "].[" + txtDB.Text + "] ...";
				lblStatus.Refresh();


				if (fmCfgMode == fCfgMode.fmCfgAdd)
					sqlCMD.CommandText	= sInstallBatch;
				else if (fmCfgMode == fCfgMode.fmCfgRemove)
					sqlCMD.CommandText	= sUninstallBatch;

				sqlCMD.Connection	= sqlConn;
				sqlCMD.ExecuteNonQuery();
				sqlConn.Close();
			
				txtSrv.Enabled		= false;
				txtDB.Enabled		= false;
				txtLogin.Enabled	= false;
				txtPass.Enabled		= false;
				chk_trusted_connection.Enabled	= false;
				// Unchecking fires chk_trusted_connection_CheckedChanged, which re-enables login
				// and password. SetStandByMode below disables them again.
				chk_trusted_connection.Checked	= false;
				btnInstall.Enabled	= false;

				lblStatus.Text		= sProductName;
				lblStatus.Text		+= (fmCfgMode == fCfgMode.fmCfgAdd) ? BA_MSG_SQL_INSTALLED : BA_MSG_SQL_UNINSTALLED;
				
				// The message and the new list row read txtSrv and txtDB, so both must happen
				// before SetStandByMode clears those boxes.
				lblStatus.Text		+= "[" + txtSrv.Text + "].[" + txtDB.Text + "].";
				lblStatus.Refresh();

				// The list is updated first because Set_InstalledCfg_RegInfo rebuilds the registry
				// value from the list rows.
				if (fmCfgMode == fCfgMode.fmCfgAdd)
				{
					ListViewItem li				= lvInstalled.Items.Add(txtSrv.Text);
					li.SubItems.Add(txtDB.Text);
					li.SubItems.Add(txtLogin.Text);
					li.Selected					= true;
				}
				else if (fmCfgMode == fCfgMode.fmCfgRemove)
				{
					// SetRemoveCfgMode disabled the list, so the row selected when Remove was
					// pressed is still the selected one.
					ListViewItem li				= lvInstalled.SelectedItems[0];
					li.Remove();
				}

				Set_InstalledCfg_RegInfo();

				// Example: in install mode, adding the first configuration makes the count 1, so
				// Next is enabled and Cancel is disabled.
				if ((fmMode == fMode.fmInstall && lvInstalled.Items.Count > 0) ||
					(fmMode == fMode.fmUninstall &&lvInstalled.Items.Count == 0))
					btnNext.Enabled		= true;
				else
					btnNext.Enabled		= false;
				btnCancel.Enabled		= !btnNext.Enabled;


				SetStandByMode();
			}
			catch (Exception excError)
			{
				// The edit boxes stay enabled and the mode is unchanged, so the same action can be
				// retried. The finally block still closes the connection.
				lblStatus.Text		= "SQL script failed: " + excError.GetBaseException().Message;
				lblStatus.Refresh();
			}
			finally
			{
				if (sqlConn.State != System.Data.ConnectionState.Closed) sqlConn.Close();
				this.Cursor			= Cursors.Default;
				this.Refresh();
			}
		}

		/// <summary>
		/// Replaces the whole stored value with the current list, one table row per item. An empty
		/// list writes a document with no rows, which Get_InstalledCfg_RegInfo then skips.
		/// </summary>
		private void Set_InstalledCfg_RegInfo()
		{
			InstalledCfg dsInstalledCfg		= new InstalledCfg();
			DataTable dt					= dsInstalledCfg.Tables[CFG_DATA_TABLE_NAME];
			foreach (ListViewItem li in lvInstalled.Items )
			{
				DataRow drInstalled			= dt.NewRow();
				drInstalled["srvName"]		= li.Text;
				drInstalled["dbName"]		= li.SubItems[1].Text;
				drInstalled["loginName"]	= li.SubItems[2].Text;
				dt.Rows.Add(drInstalled);
			}

			XmlDataDocument xmlInstalledCfg = new XmlDataDocument(dsInstalledCfg);

			RegistryKey rBA = null;
			RegistryKey rSubProd = null;
			// Opens the key writable, creating the parent key and the product subkey when either
			// is missing.
			rBA			= Registry.LocalMachine.OpenSubKey(BA_REG_INSTALLED_CFG_REG_PATH, true);
			if (rBA == null)
				rBA		= Registry.LocalMachine.CreateSubKey(BA_REG_INSTALLED_CFG_REG_PATH);
			rSubProd	= rBA.OpenSubKey(sProductRegName, true);
			if (rSubProd == null)
				rSubProd	= rBA.CreateSubKey(sProductRegName);
			rSubProd.SetValue(BA_REG_INSTALLED_CFG, xmlInstalledCfg.InnerXml );
			rSubProd.Close();
			rBA.Close();

		}

		private void txtSrv_TextChanged(object sender, System.EventArgs e)
		{
			SetButtonEnable();
		}

		private void txtDB_TextChanged(object sender, System.EventArgs e)
		{
			SetButtonEnable();
		}

		private void txtLogin_TextChanged(object sender, System.EventArgs e)
		{
			SetButtonEnable();
		}

		private void txtPass_TextChanged(object sender, System.EventArgs e)
		{
			SetButtonEnable();
		}

		/// <summary>
		/// Called on every edit-box change. Example: in add mode with "srv1"/"projectserver" typed
		/// while "SRV1"/"ProjectServer" is already listed, both buttons stay disabled. With a new
		/// pair and both boxes non-empty, Install is enabled.
		/// </summary>
		private void SetButtonEnable()
		{
			btnInstall.Enabled		= false;
			btnUninstall.Enabled	= false;
			if (fmCfgMode == fCfgMode.fmCfgStandby)
				lblStatus.Text		= "";
			if (fmCfgMode == fCfgMode.fmCfgAdd && CheckIfCfgExists(txtSrv.Text, txtDB.Text))
			{
				return;
			}
			if (txtSrv.Text.Length > 0 && txtDB.Text.Length > 0)
				if (fmCfgMode == fCfgMode.fmCfgAdd)
					btnInstall.Enabled	= true;
				else if (fmCfgMode == fCfgMode.fmCfgRemove)
					btnUninstall.Enabled	= true;
		}

		/// <summary>
		/// The comparison is case-insensitive through ToUpper and ignores the login, so a server
		/// and database pair can appear only once.
		/// </summary>
		private bool CheckIfCfgExists(string sSrv, string sDB)
		{
			foreach (ListViewItem li in lvInstalled.Items)
				if (li.Text.ToUpper() == sSrv.ToUpper() && li.SubItems[1].Text.ToUpper() == sDB.ToUpper())
					return true;
			return false;
		}

		private void btnAddNew_Click(object sender, System.EventArgs e)
		{
			SetAddCfgMode();
		}

		private void btnRemove_Click(object sender, System.EventArgs e)
		{
			SetRemoveCfgMode();
		}

		/// <summary>
		/// Opens the edit area with default values: the local machine name,
		/// BA_TXT_DATABASE_DEF_NAME and BA_TXT_USER_DEF_NAME. fmCfgMode is set only after the text
		/// changes, so the TextChanged calls above run in the old mode, and the final
		/// SetButtonEnable judges the defaults in add mode.
		/// </summary>
		private void SetAddCfgMode()
		{
			lvInstalled.Enabled		= false;
			txtSrv.Enabled			= true;
			txtSrv.Text				= System.Environment.MachineName;
			txtSrv.SelectAll();
			txtDB.Enabled			= true;
			txtDB.Text				= BA_TXT_DATABASE_DEF_NAME;
			txtDB.SelectAll();
			txtDB.Focus();
			txtLogin.Enabled		= true;
			txtLogin.Text			= BA_TXT_USER_DEF_NAME;
			txtPass.Enabled			= true;
			chk_trusted_connection.Enabled	= true;
			chk_trusted_connection.Checked	= false;
			btnAddCfg.Enabled		= false;
			btnRemoveCfg.Enabled	= false;
			btnCancelCfg.Enabled	= true;
			btnInstall.Enabled		= false;
			btnUninstall.Enabled	= false;
			lblStatus.Text			= "";
			fmCfgMode				= fCfgMode.fmCfgAdd;
			SetButtonEnable();
		}

		/// <summary>
		/// Needs a selected row, which the Remove button only allows after lvInstalled_MouseDown.
		/// The server and database stay fixed to that row while the credentials can be changed.
		/// Uninstall is enabled directly, without SetButtonEnable.
		/// </summary>
		private void SetRemoveCfgMode()
		{
			ListViewItem li			= lvInstalled.SelectedItems[0];


			lvInstalled.Enabled		= false;
			txtSrv.Enabled			= false;
			txtDB.Enabled			= false;
			txtLogin.Enabled		= true;
			txtPass.Enabled			= true;
			chk_trusted_connection.Enabled	= true;
			chk_trusted_connection.Checked	= false;
			btnAddCfg.Enabled		= false;
			btnRemoveCfg.Enabled	= false;
			btnCancelCfg.Enabled	= true;
			btnInstall.Enabled		= false;
			btnUninstall.Enabled	= true;
			lblStatus.Text			= "";
			fmCfgMode				= fCfgMode.fmCfgRemove;

		}

		private void btnCancelCfg_Click(object sender, System.EventArgs e)
		{
			SetStandByMode();
		}

		/// <summary>
		/// fmCfgMode is reset last, so the TextChanged calls caused by clearing the boxes still see
		/// the previous mode and do not clear lblStatus.
		/// </summary>
		private void SetStandByMode()
		{
			lvInstalled.Enabled		= true;
			txtSrv.Text				= "";
			txtDB.Text				= "";
			txtLogin.Text			= "";
			txtPass.Text			= "";
			txtSrv.Enabled			= false;
			txtDB.Enabled			= false;
			txtLogin.Enabled		= false;
			txtPass.Enabled			= false;
			chk_trusted_connection.Enabled	= false;
			btnAddCfg.Enabled		= true;
			btnRemoveCfg.Enabled	= false;
			btnCancelCfg.Enabled	= false;
			btnInstall.Enabled		= false;
			btnUninstall.Enabled	= false;
			fmCfgMode				= fCfgMode.fmCfgStandby;
		}

		private void btnUninstall_Click(object sender, System.EventArgs e)
		{
			btnUninstall.Enabled	= false;
			ExecuteSQL();
		}

		/// <summary>
		/// Returns OK to the caller, which can only happen once the Next rule in frmSQL_Load or
		/// ExecuteSQL has been met.
		/// </summary>
		private void btnNext_Click(object sender, System.EventArgs e)
		{
			this.DialogResult		= DialogResult.OK;
			this.Close();
		}

		/// <summary>
		/// Closes with Cancel only after the user confirms. The prompt names installation or
		/// uninstallation according to fmMode.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			string sAction			= (fmMode == fMode.fmInstall ) ? "Installation" : "Uninstallation";
			if (MessageBox.Show(sAction + " process will be cancelled. Continue?", "", MessageBoxButtons.YesNo)
				== DialogResult.Yes)
			{
				this.DialogResult	= DialogResult.Cancel;
				this.Close();
			}
		}

		/// <summary>
		/// Checking clears and locks login and password, which makes ExecuteSQL use Windows
		/// authentication. Unchecking unlocks them but does not restore the earlier text.
		/// </summary>
		private void chk_trusted_connection_CheckedChanged(object sender, System.EventArgs e)
		{
			if (chk_trusted_connection.Checked)
			{
				txtLogin.Text		= "";
				txtLogin.Enabled	= false;
				txtPass.Text		= "";
				txtPass.Enabled		= false;
			}
			else
			{
				txtLogin.Enabled	= true;
				txtPass.Enabled		= true;
			}
		}
	}
}
