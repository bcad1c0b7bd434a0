// Stand-in for isql.exe, which these machines lack, found on PATH by the installer. It takes the
// arguments that the installer passes (-E -S server -d database -i script), logs in as isql -E
// does (integrated security, through SqlClient) and reads the script file, printing isql's numbered
// prompt for each line ("1> 2> "). It runs no SQL, since there is no SQL engine here. It exits 0
// when both succeed; otherwise it prints the error and exits 1.
using System;
using System.Data.SqlClient;
using System.IO;

public static class Isql
{
	public static int Main(string[] args)
	{
		var connectionString = new SqlConnectionStringBuilder();
		connectionString.IntegratedSecurity = Array.IndexOf(args, "-E") >= 0;
		string script = null;
		for (int i = 0; i + 1 < args.Length; i++)
		{
			if (args[i] == "-S")
				connectionString.DataSource = args[++i];
			else if (args[i] == "-d")
				connectionString.InitialCatalog = args[++i];
			else if (args[i] == "-i")
				script = args[++i];
		}
		try
		{
			using (var connection = new SqlConnection(connectionString.ConnectionString))
				connection.Open();
			string[] lines = File.ReadAllLines(script);
			for (int line = 1; line <= lines.Length; line++)
				Console.Write(line + "> ");
			return 0;
		}
		catch (Exception e)
		{
			Console.WriteLine(e.Message);
			return 1;
		}
	}
}
