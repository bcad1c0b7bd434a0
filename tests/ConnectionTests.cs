using System.Linq;
using ReportConfigurer;
using Xunit;

/// <summary>
/// Needs the SQL Server stand-in, holding OnePoint, and the isql.exe stand-in on PATH.
/// </summary>
public class ConnectionTests
{
	[Fact]
	public void ValidateConnectionOpensAHeldDatabaseAndShowsTheErrorOtherwise()
	{
		string folder = InstallFolder.Create();
		using (var user = new User())
		{
			var configure = new ConfigureReports();
			Assert.True(configure.ValidateConnection("localhost", "OnePoint", folder));
			Assert.Empty(user.Messages);

			Assert.False(configure.ValidateConnection("localhost", "Missing", folder));
			Assert.Contains("Cannot open database \"Missing\"", user.Messages.Single());
		}
	}

	[Fact]
	public void RunSQLScriptShowsTheOutputOfAFailedRunOnly()
	{
		string location = InstallFolder.WindowsPath(InstallFolder.Create());
		using (var user = new User())
		{
			var configure = new ConfigureReports();
			configure.runSQLScript("OnePoint", "localhost", location);
			Assert.Empty(user.Messages);

			configure.runSQLScript("Missing", "localhost", location);
			Assert.Contains("Cannot open database \"Missing\"", user.Messages.Single());
		}
	}
}
