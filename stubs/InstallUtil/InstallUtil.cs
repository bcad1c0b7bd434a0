// Stand-in for InstallUtil / Windows Installer, which these machines lack: it does the host's part
// and no more. It loads the assembly, creates each public [RunInstaller(true)] Installer, hands it
// a context holding the /name=value arguments and assemblypath (with backslashes, as Windows gives
// it), then calls Install and Commit (Rollback when Install throws), or Uninstall with /u. It first
// enables the Remote Registry stand-in (RemoteRegistry.cs).
//
//   mono InstallUtil.exe [/u] [/name=value ...] <assembly path>
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

public static class InstallUtil
{
	public static int Main(string[] args)
	{
		try
		{
			RemoteRegistry.Enable();
			Run(args);
			return 0;
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e.Message);
			return 1;
		}
	}

	static void Run(string[] args)
	{
		bool uninstall = false;
		string assemblyPath = null;
		// Mono's InstallContext(logFile, commandLine) lower-cases the values, so the parameters
		// are set one by one.
		InstallContext context = new InstallContext();
		foreach (string arg in args)
		{
			int equals = arg.IndexOf('=');
			if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase))
				uninstall = true;
			else if (arg.StartsWith("/") && equals > 0)
				context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
			else
				assemblyPath = Path.GetFullPath(arg);
		}
		if (assemblyPath == null)
			throw new ArgumentException("Usage: InstallUtil [/u] [/name=value ...] <assembly path>");
		context.Parameters["assemblypath"] = assemblyPath.Replace('/', '\\');
		// As Windows does, the assembly's dependencies are found beside it.
		AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
		{
			string dependency = Path.Combine(Path.GetDirectoryName(assemblyPath), new AssemblyName(e.Name).Name + ".dll");
			return File.Exists(dependency) ? Assembly.LoadFrom(dependency) : null;
		};

		foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes())
		{
			RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
			if (!typeof(Installer).IsAssignableFrom(type) || runInstaller == null || !runInstaller.RunInstaller)
				continue;
			Installer installer = (Installer)Activator.CreateInstance(type);
			installer.Context = context;
			IDictionary state = new Hashtable();
			if (uninstall)
			{
				installer.Uninstall(state);
				continue;
			}
			try
			{
				installer.Install(state);
			}
			catch
			{
				installer.Rollback(state);
				throw;
			}
			installer.Commit(state);
		}
	}
}
