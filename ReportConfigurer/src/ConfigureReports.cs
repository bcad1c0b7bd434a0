/*
 * Configures report files for a chosen database during setup. Install shows the ServerDetails
 * dialog and reads its static flag, DatabaseName and FinalServerName once it closes. It then swaps
 * the template data source name for that database in the report project and report definition
 * files, renames the template .rds file to the database name, and writes the name and connection
 * string into it. Last, it runs an SQL script through isql.exe. Any failure along the way becomes
 * an InstallException whose message depends on flag. ValidateConnection is a separate check that
 * opens a connection and shows any error instead of throwing.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using Utilities;
using System.Xml;
using System.Text;
namespace ReportConfigurer
{
	/// <summary>
	/// Installer that configures the report files for the chosen database.
	/// </summary>
	[RunInstallerAttribute(true)]
	public class ConfigureReports : System.Configuration.Install.Installer
	{
		#region Constructor
		public ConfigureReports()
		{
		}
		#endregion

		#region install method
        /// <summary>
        /// The order matters: the text replacement, the rename and then the XML edit all expect the
        /// template .rds file to still exist under its original name until the move.
        /// </summary>
        public override void Install(IDictionary savedState)
		{
            try
            {
                string serverName = string.Empty;
                string dbName = string.Empty;
                string locationOfInstallation = string.Empty;
                string assemblyLocation = string.Empty;
                string connectionString = string.Empty;
                int i;

                FileInfo rdsTemplate = null;
                DirectoryInfo d = null;

                //To display the window to get MOM database details.
                Application.Run(new ServerDetails());
                // flag is 0 unless the dialog ended through a successful connection check.
                // Throwing here lands in the catch below, which reports a cancellation.
                if (ServerDetails.flag == 0)
                {
                    throw new InstallException();
                }
                dbName = ServerDetails.DatabaseName;
                serverName = ServerDetails.FinalServerName;


                //Get the installation location from installation parameters.
                foreach (DictionaryEntry parameter in Context.Parameters)
                {
                    // The key match is exact and case-sensitive. If no parameter matches,
                    // assemblyLocation stays empty, the scan below indexes -1 and throws, and the
                    // catch reports a failed install.
                    if (parameter.Key.ToString() == UtilityConstants.ASSEMBLYPATH)
                    {
                        assemblyLocation = parameter.Value.ToString();
                    }
                }
                //To calculate and determine the installation location
                i = assemblyLocation.Length - 1;
                // Walks back to the last backslash to drop the file name. For example,
                // "C:\App\Setup.dll" stops at index 6 and gives "C:\App". A path with no backslash
                // runs i below zero and throws.
                while (assemblyLocation[i] != '\\')
                {
                    i--;
                }
                locationOfInstallation = assemblyLocation.Substring(0, i);

                FileInfo[] rptprojFilesInfo = new FileInfo[100];
                FileInfo[] rdlFilesInfo = new FileInfo[100];
                FileInfo[] filesInfo = new FileInfo[100];
                d = new DirectoryInfo(locationOfInstallation + UtilityConstants.ONEPOINT_PATH);
                rptprojFilesInfo = d.GetFiles(UtilityConstants.RPTPROJ_EXTENSION);

                // Get all the .rds files in the installation directory
                filesInfo = d.GetFiles("*" + UtilityConstants.RDS_EXTENSION);

                rdlFilesInfo = d.GetFiles(UtilityConstants.RDL_EXTENSION);
                // Deletes .rds files from the end of the array backward and stops at the first one
                // named as the template. Files before it in the array are kept. If no template is
                // present, every .rds file is deleted and the later File.Move throws.
                for (i = filesInfo.Length - 1; i >= 0; i--)
                {
                    if (filesInfo[i].Name.Equals(UtilityConstants.ONEPOINT_RDS + UtilityConstants.RDS_EXTENSION))
                    {
                        break;
                    }
                    else
                        filesInfo[i].Delete();
                }

                rdsTemplate = new FileInfo(locationOfInstallation + UtilityConstants.ONEPOINT_PATH + dbName + UtilityConstants.RDS_EXTENSION);


                for (i = rptprojFilesInfo.Length - 1; i >= 0; i--)
                {
                    updateXML(locationOfInstallation + UtilityConstants.ONEPOINT_PATH + rptprojFilesInfo[i].Name, dbName);
                }
                for (i = rdlFilesInfo.Length - 1; i >= 0; i--)
                {
                    updateXML(locationOfInstallation + UtilityConstants.ONEPOINT_PATH + rdlFilesInfo[i].Name, dbName);
                }

  
                // The comparison ignores case. When the chosen database has the template's name,
                // the template file is edited where it is.
                if (dbName.ToLower() != UtilityConstants.ONEPOINT_RDS.ToLower())
                {
                    // File.Move throws when the destination exists, so any earlier file with that
                    // name is removed first.
                    if (File.Exists(locationOfInstallation + UtilityConstants.ONEPOINT_PATH + dbName + UtilityConstants.RDS_EXTENSION))
                        File.Delete(locationOfInstallation + UtilityConstants.ONEPOINT_PATH + dbName + UtilityConstants.RDS_EXTENSION);

                    File.Move(locationOfInstallation + UtilityConstants.ONEPOINT_PATH + UtilityConstants.ONEPOINT_RDS + UtilityConstants.RDS_EXTENSION, locationOfInstallation + UtilityConstants.ONEPOINT_PATH + dbName + UtilityConstants.RDS_EXTENSION);               
                }
 
                XmlTextReader tReader = new XmlTextReader(locationOfInstallation + UtilityConstants.ONEPOINT_PATH + dbName + UtilityConstants.RDS_EXTENSION);
                // With no resolver, the reader does not fetch external resources such as DTDs
                // while loading.
                tReader.XmlResolver = null;
                XmlDocument rdsDocument = new XmlDocument();
                //Load the xml file into XmlDocument object
                rdsDocument.Load(tReader);
                XmlElement root = rdsDocument.DocumentElement;
                // Both XPath expressions are absolute from the document root, and every matching
                // node is overwritten.
                XmlNodeList rdsName = root.SelectNodes("/RptDataSource/Name");
                XmlNodeList rdsConnectionStr = root.SelectNodes("/RptDataSource/ConnectionProperties/ConnectString");

                // Only the server and catalog are set. For server "SRV1" and database "Ops" the
                // result is "data source=SRV1;initial catalog=Ops".
                connectionString = "data source=" + serverName + ";initial catalog=" + dbName;

                foreach (XmlNode node in rdsName)
                {
                    //Set the value in Name tag of .rds file
                    node.InnerText = dbName;
                }

                foreach (XmlNode node in rdsConnectionStr)
                {
                    //Set the value of ConnectString tag
                    node.InnerText = connectionString;
                }
   
                // The reader still has the file open, so it is closed before Save writes to the
                // same path.
                tReader.Close();
                rdsDocument.Save(locationOfInstallation + UtilityConstants.ONEPOINT_PATH + dbName + UtilityConstants.RDS_EXTENSION);

                runSQLScript(dbName, serverName, locationOfInstallation);

 
            }
            catch (Exception)
            {
                // Every error, including the one thrown on cancel, is mapped here, and the
                // original exception is dropped. A flag of 0 selects the cancellation message.
                if (ServerDetails.flag == 0)
                    throw new InstallException("Cancelling the installation of Alert Tuning Reports.");
                else
                    throw new InstallException("Installation of Alert Tuning Reports failed.");
            }
        }


		/// <summary>
		/// Does a plain, case-sensitive text replacement of every occurrence of the template name,
		/// not an XML-aware edit, and then overwrites the file with the result. Any failure is
		/// rethrown as a bare InstallException.
		/// </summary>
		public void updateXML(string filename,string databasename)
		{
			StreamReader readFromStream=new StreamReader(filename);
			StringBuilder sb1 =null;	
		
			try
			{
				string strInput=readFromStream.ReadToEnd();

                sb1 = new StringBuilder(strInput);
                sb1.Replace(UtilityConstants.ONEPOINT_RDS, databasename);

                strInput=sb1.ToString();
			
				// The reader must release the file before the StreamWriter opens the same path to
				// overwrite it.
				readFromStream.Close();

				StreamWriter sw=new StreamWriter(filename);
				sw.Write(strInput);
				sw.Close();
			}
			catch(Exception ex)
			{
                readFromStream.Close();
                throw new InstallException();
               
			}
		}
		/// <summary>
		/// Runs the SQL script against the database.
		/// </summary>
		/// <param name="dbName"></param>
		/// <param name="serverName"></param>
		/// <param name="Location"></param>
		
		public void runSQLScript(string dbName, string serverName, string Location)
		{
            Process externalProcess = null;
            ProcessStartInfo psi = new ProcessStartInfo("isql.exe");
			try
			{
 
				// -E asks for a trusted connection, -S sets the server, -d the database and -i the
				// script file. The script path is quoted directly rather than through
				// QuoteArgument.
				psi.Arguments=" -E -S " + QuoteArgument(serverName) + " -d " + QuoteArgument(dbName) + " -i \"" + Location + UtilityConstants.SQL_SCRIPT_PATH + UtilityConstants.SQL_SCRIPT_NAME +"\"";   
				psi.UseShellExecute=false;
				psi.RedirectStandardOutput=true;
				psi.RedirectStandardError=true;
				psi.CreateNoWindow=true;
				externalProcess=new Process();
				externalProcess.StartInfo=psi;
                externalProcess.Start();
                // Both pipes are read while the script runs: a full pipe would stop isql.exe, and
                // WaitForExit with it.
                System.Threading.Tasks.Task<string> output = externalProcess.StandardOutput.ReadToEndAsync();
                System.Threading.Tasks.Task<string> error = externalProcess.StandardError.ReadToEndAsync();
                externalProcess.WaitForExit();
				// A nonzero exit code does not throw. The combined output and error text are shown
				// through MessageDisplayer, and Install goes on as if the step succeeded.
				if(externalProcess.ExitCode != 0)
				{
                    string errorMessage = output.Result + "\n\n" + error.Result;
                    MessageDisplayer messageDisplayer = new MessageDisplayer();
                    messageDisplayer.SetExceptionMessage(errorMessage);
				}
			}
			catch(Exception ex)
			{
				throw new InstallException();
			}
		}

        /// <summary>
        /// Strips double quotes so a value cannot close its own quoting early, then wraps it. For
        /// example, ab"c becomes "abc", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        /// <summary>
        /// Checks that a connection to the given database can be opened.
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="databaseName"></param>
        /// <param name="location"></param>
        /// <returns></returns>

        public Boolean ValidateConnection(string serverName, string databaseName, string location)
        {
            SqlConnection sqlConnectionValidate = null;

            try
            {
                // Returns true as soon as Open succeeds. The using block disposes the connection
                // on the way out.
                using (sqlConnectionValidate = Utility.GetSqlConnection(serverName, databaseName))
                {
                    sqlConnectionValidate.Open();
                    return true;
                }
            }
            catch (Exception ex)
            {

                // The error is shown through a MessageDisplayer built with location, and false is
                // returned instead of an exception.
                MessageDisplayer dbDisplayError = new MessageDisplayer(location);
                dbDisplayError.SetExceptionMessage(ex.Message);
                return false;
            }
        }

        #endregion
    }
}
