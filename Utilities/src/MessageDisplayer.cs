using System;
using System.Windows.Forms;

namespace Utilities
{
	/// <summary>
	/// Shows installation errors to the user.
	/// </summary>
	public class MessageDisplayer
	{
		public MessageDisplayer()
		{
		}

		/// <summary>
		/// The installation location is accepted for callers that have one; the message is shown
		/// the same way.
		/// </summary>
		public MessageDisplayer(string location)
		{
		}

		public void SetExceptionMessage(string message)
		{
			MessageBox.Show(message, "Alert Tuning Reports");
		}
	}
}
