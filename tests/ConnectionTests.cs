using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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
	public void RunSQLScriptShowsTheOutputOfAFailedRunOnlyAndOutlastsAFullPipe()
	{
		string folder = InstallFolder.Create();
		string location = InstallFolder.WindowsPath(folder);
		using (var user = new User())
		{
			var configure = new ConfigureReports();
			configure.runSQLScript("OnePoint", "localhost", location);
			Assert.Empty(user.Messages);

			configure.runSQLScript("Missing", "localhost", location);
			Assert.Contains("Cannot open database \"Missing\"", user.Messages.Single());
		}

		// isql.exe writes more for this script than a pipe holds.
		File.WriteAllText(Path.Combine(folder, "Scripts", "AlertTuningReports.sql"), string.Concat(Enumerable.Repeat("PRINT 'x'\n", 20000)));
		// The prompts "1> " through "20000> " come to about 129,000 characters. The run goes on a
		// task, so a hang fails the assertion after 60 seconds instead of stalling the suite.
		var run = Task.Run(() => new ConfigureReports().runSQLScript("OnePoint", "localhost", location));
		Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
	}
}
