using System.Data;

namespace calroRel
{
	/// <summary>
	/// Typed DataSet of the SQL configurations installed, kept as XML in the registry value
	/// HKLM\SOFTWARE\BA\&lt;product reg name&gt;\InstalledCfg.
	/// </summary>
	public class InstalledCfg : DataSet
	{
		#region Constructor
		public InstalledCfg()
		{
			DataTable dt				= Tables.Add("InstalledCfgTable");
			DataSetName					= "InstalledCfg";
			dt.Columns.Add("srvName",	typeof(string));
			dt.Columns.Add("dbName",	typeof(string));
			dt.Columns.Add("loginName",	typeof(string));
		}
		#endregion
	}
}
