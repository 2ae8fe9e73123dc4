/*
 * Starts the program by running the Windows Forms message loop on one MainForm.
 */
using System;
using System.Windows.Forms;

namespace up2date
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			// Blocks until the form closes, and then Main returns and the process exits.
			Application.Run(new MainForm());
		}
	}
}
