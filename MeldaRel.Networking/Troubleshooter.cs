using System;
using System.Windows.Forms;

namespace MeldaRel.Networking
{
	/// <summary>
	/// Explains to the user why a shared dictionary was disconnected.
	/// </summary>
	public static class Troubleshooter
	{
		/// <summary>
		/// Shows a message box over owner naming the dictionary's URL and the cause.
		/// </summary>
		public static void Show(IWin32Window owner, SharedDictionary sd, DisconnectedEventArgs e)
		{
			MessageBox.Show(owner, Describe(sd, e), "Shared Dictionary Troubleshooter", MessageBoxButtons.OK
				, null == e.Error ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
		}

		internal static string Describe(SharedDictionary sd, DisconnectedEventArgs e)
		{
			return String.Format("The shared dictionary at \"{0}\" was disconnected: {1}"
				, sd.Url
				, null == e.Error ? "it was closed on request." : e.Error.Message
				);
		}
	}
}
