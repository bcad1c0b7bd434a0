using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

using Utilities;

namespace Uninstaller
{
	/// <summary>
	/// This class cleans up left over files on the machine
	/// </summary>
	[RunInstaller(true)]
	public class UninstallReports : System.Configuration.Install.Installer
	{
		public UninstallReports()
		{
				
		}

		/// <summary>
		/// Removes the leftover report directory next to the installed assembly
		/// </summary>
		public override void Uninstall(System.Collections.IDictionary savedState)
		{			
				 
			IEnumerator ie = Context.Parameters.GetEnumerator();
			string assemblyLocation = string.Empty; 
			try
			{
				while(ie.MoveNext())
				{
					DictionaryEntry de = (DictionaryEntry)ie.Current;
					// If several keys match, the last one read wins.
					if(de.Key.ToString() == UtilityConstants.ASSEMBLYPATH)
					assemblyLocation=de.Value.ToString();
				}
				
				// If the parameter is missing or the path has no backslash, index drops below zero
				// and the indexing throws, which the catch absorbs.
				int index = assemblyLocation.Length-1;
				//Remove the .exe from the directory path
				while(assemblyLocation[index]!='\\')
				{
				index--;
				}
				// The trailing backslash is excluded, so ONEPOINT_PATH must begin with a
				// separator.
				string locationOfInstallation = assemblyLocation.Substring(0,index);

				if(Directory.Exists(locationOfInstallation+UtilityConstants.ONEPOINT_PATH))
				Directory.Delete(locationOfInstallation+UtilityConstants.ONEPOINT_PATH, true);	

			}
			catch(Exception e)
			{
				// Errors are swallowed so a failed cleanup never aborts the uninstall.
			}

		}

	}
}
