using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace tsfile2u
{
	/// <summary>
	/// Debug output and error messages.
	/// </summary>
	class CommonLog
	{
		internal static void write_debug( string message )
		{
			Debug.WriteLine(message);
		}

		internal static void write_debug( string message, Exception ex )
		{
			Debug.WriteLine(message);
			if (ex != null)
			{
				Debug.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// Shows the message, and the exception's message when there is one.
		/// </summary>
		internal static void show_error( string message, Exception ex )
		{
			if (ex != null)
			{
				message += "\r\n" + ex.Message;
			}
			MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
