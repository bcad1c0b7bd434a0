using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ReportConfigurer;
using Xunit;

/// <summary>
/// Needs the SQL Server stand-in with instances MSSQLSERVER and REPORTS, holding OnePoint and
/// AlertTuning, and the isql.exe stand-in on PATH.
/// </summary>
public class InstallTests
{
	public InstallTests()
	{
		RemoteRegistry.Enable();
	}

	static T Find<T>(Form form, string name) where T : Control
	{
		return (T)form.Controls[name];
	}

	static void Enter(Form form, string server, string database)
	{
		Find<TextBox>(form, "wctxtServerName").Text = server;
		Find<TextBox>(form, "wctxtDBName").Text = database;
		Find<CheckBox>(form, "wcchkSelectInstance").Checked = true;
	}

	static ConfigureReports Installer(string folder)
	{
		var installer = new ConfigureReports();
		installer.Context = InstallFolder.Context(folder, "ReportConfigurer.dll");
		return installer;
	}

	[Fact]
	public void InstallPointsTheReportFilesAtTheChosenDatabaseOnceItOpens()
	{
		string folder = InstallFolder.Create();
		string reports = Path.Combine(folder, "Reports");
		File.WriteAllText(Path.Combine(reports, "Alerts.rdl"), "<DataSourceReference>OnePoint</DataSourceReference>");
		File.WriteAllText(Path.Combine(reports, "Reports.rptproj"), "<DataSource>OnePoint.rds</DataSource>");
		string[] instances = null;
		using (var user = new User(
			form => Enter(form, "localhost", "Missing"),
			form =>
			{
				ComboBox list = Find<ComboBox>(form, "wccmbInstances");
				instances = new string[list.Items.Count];
				list.Items.CopyTo(instances, 0);
				list.SelectedItem = "REPORTS";
				Find<Button>(form, "wcbtnInstall").PerformClick();
			},
			form =>
			{
				Find<TextBox>(form, "wctxtDBName").Text = "AlertTuning";
				Find<Button>(form, "wcbtnInstall").PerformClick();
			}))
		{
			Installer(folder).Install(new Hashtable());

			Assert.Null(user.Failure);
			Assert.Equal(new[] { "Default Instance", "REPORTS" }, instances);
			// Only the Missing attempt shows a box; the AlertTuning attempt goes through silently,
			// so the three steps end with one message.
			Assert.Contains("Cannot open database \"Missing\"", Assert.Single(user.Messages));
		}
		// The exact list proves that the template OnePoint.rds is gone and AlertTuning.rds stands
		// in its place. The names are sorted ordinally so the check doesn't hang on the order
		// GetFiles returns.
		Assert.Equal(new[] { "AlertTuning.rds", "Alerts.rdl", "Reports.rptproj" }, Directory.GetFiles(reports).Select(Path.GetFileName).OrderBy(name => name, System.StringComparer.Ordinal));
		Assert.Equal("<DataSourceReference>AlertTuning</DataSourceReference>", File.ReadAllText(Path.Combine(reports, "Alerts.rdl")));
		Assert.Equal("<DataSource>AlertTuning.rds</DataSource>", File.ReadAllText(Path.Combine(reports, "Reports.rptproj")));
		var dataSource = new System.Xml.XmlDocument();
		dataSource.Load(Path.Combine(reports, "AlertTuning.rds"));
		Assert.Equal("AlertTuning", dataSource.SelectSingleNode("/RptDataSource/Name").InnerText);
		// The instance picked in the list is joined to the server name as localhost\REPORTS.
		Assert.Equal("data source=localhost\\REPORTS;initial catalog=AlertTuning", dataSource.SelectSingleNode("/RptDataSource/ConnectionProperties/ConnectString").InnerText);
	}

	[Fact]
	public void TheFormRejectsBadDetailsAndAClosedFormOrConfirmedCancelEndsTheInstall()
	{
		string folder = InstallFolder.Create();
		// First the window is closed as its title bar does, with nothing entered.
		using (new User(form => form.Close()))
			Assert.Equal("Cancelling the installation of Alert Tuning Reports.", Assert.Throws<InstallException>(() => Installer(folder).Install(new Hashtable())).Message);
		// Declared first so the steps below can set its Answer. The first four steps click nothing
		// but the instance box, yet each yields one of the first four messages, so ticking it is
		// what checks the details.
		User user = null;
		bool resetByEdit = false;
		user = new User(
			form => Enter(form, "", "OnePoint"),
			form => Enter(form, "localhost", ""),
			form => Enter(form, "localhost\\REPORTS", "OnePoint"),
			form => Enter(form, "elsewhere", "OnePoint"),
			form =>
			{
				Enter(form, "localhost", "OnePoint");
				Find<ComboBox>(form, "wccmbInstances").SelectedIndex = 0;
				Find<TextBox>(form, "wctxtServerName").Text = "localhost2";
				// After a valid choice, editing the server name must disable Install, untick the
				// instance box and empty the list.
				resetByEdit = !Find<Button>(form, "wcbtnInstall").Enabled && !Find<CheckBox>(form, "wcchkSelectInstance").Checked
					&& Find<ComboBox>(form, "wccmbInstances").Items.Count == 0;
				// Answering No keeps the form open for the next step; the second cancel is
				// answered Yes and ends Install with the InstallException.
				user.Answer = DialogResult.No;
				Find<Button>(form, "wcbtnCancel").PerformClick();
			},
			form =>
			{
				user.Answer = DialogResult.Yes;
				Find<Button>(form, "wcbtnCancel").PerformClick();
			});
		using (user)
		{
			var failure = Assert.Throws<InstallException>(() => Installer(folder).Install(new Hashtable()));

			Assert.Null(user.Failure);
			Assert.Equal("Cancelling the installation of Alert Tuning Reports.", failure.Message);
			Assert.Equal(new[] {
				"Please enter the server name.",
				"Please enter the database name.",
				"Please do not enter the named instance with the server name.",
				"Server not found.",
				"Cancelling the Installation?",
				"Cancelling the Installation?" }, user.Messages);
			Assert.True(resetByEdit);
		}
		// The cancelled install has not replaced the template data source.
		Assert.True(File.Exists(Path.Combine(folder, "Reports", "OnePoint.rds")));
	}
}
