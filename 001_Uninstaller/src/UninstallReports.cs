using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Security;
using System.Configuration.Install;
using System.Security.Cryptography;
using System.Resources;
using System.Runtime.Serialization.Formatters.Binary;

using Utilities;

namespace Uninstaller
{
	/// <summary>
	/// This class cleans up left over files on the mashine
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
			string fileDirectory = string.Empty; 
			try
			{
				while(ie.MoveNext())
				{
					DictionaryEntry de = (DictionaryEntry)ie.Current;
					// If several keys match, the last one read wins.
					if(de.Key.ToString() == UtilityConstants.ASSEMBLYPATH)
					fileDirectory=de.Value.ToString();
				}
				
				// If the parameter is missing or the path has no backslash, index drops below zero
				// and the indexing throws, which the catch absorbs.
				int index = fileDirectory.Length-1;
				//Remove the .exe from the directory path
				while(fileDirectory[index]!='\\')
				{
				index--;
				}
				// The trailing backslash is excluded, so ONEPOINT_PATH must begin with a
				// separator.
				string filefilename = fileDirectory.Substring(0,index);

				if(Directory.Exists(filefilename+UtilityConstants.ONEPOINT_PATH))
				Directory.Delete(filefilename+UtilityConstants.ONEPOINT_PATH, true);	

			}
			catch(Exception e)
			{
				// Errors are swallowed so a failed cleanup never aborts the uninstall.
				string p = e.ToString();   

			}

		}

	}
}
