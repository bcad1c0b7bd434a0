/*
 * Uninstall deletes Reports beside the assembly but keeps Scripts, and doesn't throw once Reports
 * is gone or when assemblypath is absent. Parallelization is off because each User searches every
 * open form.
 */
using System.Configuration.Install;
using System.IO;
using Uninstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UninstallTests
{
	[Fact]
	public void UninstallRemovesTheReportFolderAndToleratesItsAbsence()
	{
		string folder = InstallFolder.Create();
		var installer = new UninstallReports();
		installer.Context = InstallFolder.Context(folder, "Uninstaller.dll");

		installer.Uninstall(null);
		Assert.False(Directory.Exists(Path.Combine(folder, "Reports")));
		Assert.True(Directory.Exists(Path.Combine(folder, "Scripts")));

		installer.Uninstall(null);
		installer.Context = new InstallContext();
		installer.Uninstall(null);
	}
}
