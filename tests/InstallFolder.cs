using System;
using System.Configuration.Install;
using System.IO;

/// <summary>
/// A temporary copy of the install folder that the build lays out.
/// </summary>
static class InstallFolder
{
	public static string Create()
	{
		string folder = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
		string built = AppDomain.CurrentDomain.BaseDirectory;
		foreach (string sub in new[] { "Reports", "Scripts" })
		{
			Directory.CreateDirectory(Path.Combine(folder, sub));
			foreach (string file in Directory.GetFiles(Path.Combine(built, sub)))
				File.Copy(file, Path.Combine(folder, sub, Path.GetFileName(file)));
		}
		return folder;
	}

	/// <summary>
	/// The context that the host hands an installer: assemblypath names the assembly in the
	/// folder, with backslashes as Windows gives it.
	/// </summary>
	public static InstallContext Context(string folder, string assembly)
	{
		var context = new InstallContext();
		context.Parameters["assemblypath"] = WindowsPath(Path.Combine(folder, assembly));
		return context;
	}

	public static string WindowsPath(string path)
	{
		return path.Replace('/', '\\');
	}
}
