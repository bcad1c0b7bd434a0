using System;

namespace Utilities
{
	/// <summary>
	/// Names shared by the installer assemblies.
	/// </summary>
	public class UtilityConstants
	{
		/// <summary>
		/// Key of the installer parameter that holds the installed assembly's path
		/// (InstallContext gives keys back lower-cased).
		/// </summary>
		public const string ASSEMBLYPATH = "assemblypath";

		/// <summary>
		/// Report folder beside the installed assembly.
		/// </summary>
		public const string ONEPOINT_PATH = "\\Reports\\";

		// Search patterns for DirectoryInfo.GetFiles.
		public const string RPTPROJ_EXTENSION = "*.rptproj";
		public const string RDL_EXTENSION = "*.rdl";

		// Appended to data-source names.
		public const string RDS_EXTENSION = ".rds";

		/// <summary>
		/// Name of the template data source, and the database name that the form offers.
		/// </summary>
		public const string ONEPOINT_RDS = "OnePoint";

		public const string SQL_SCRIPT_PATH = "\\Scripts\\";
		public const string SQL_SCRIPT_NAME = "AlertTuningReports.sql";
	}
}
