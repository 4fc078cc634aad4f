using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Platforms {
	public class DriveDetectorEventArgs : System.EventArgs 
	{
		public bool Cancel;                    // True if you wish to cancel the action
		public string Drive;                   // The Drive letter

		public bool HookQueryRemove;

		/// <summary>
		/// Every field starts cleared (no cancel, no drive, no removal hook) until the sender or a
		/// handler sets it.
		/// </summary>
		public DriveDetectorEventArgs()        // Constructor to set the defaults
		{
			Cancel = false;
			Drive  = "";

			HookQueryRemove = false;
		}
	}
}
