using System;
using System.Data.SqlClient;

namespace Utilities
{
	/// <summary>
	/// Helpers shared by the installer assemblies.
	/// </summary>
	public class Utility
	{
		/// <summary>
		/// A connection to the database on the server, using Windows authentication.
		/// </summary>
		public static SqlConnection GetSqlConnection(string serverName, string databaseName)
		{
			SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();
			connectionString.DataSource = serverName;
			connectionString.InitialCatalog = databaseName;
			connectionString.IntegratedSecurity = true;
			return new SqlConnection(connectionString.ConnectionString);
		}
	}
}
