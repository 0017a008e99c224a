using System;
using System.Windows.Forms;

/// <summary>
/// The start of the program.
/// </summary>
internal static class Program {
	/// <summary>
	/// Shows the main window until it is closed.
	/// </summary>
	[STAThread]
	private static void Main() {
		Application.Run(new ServerForm());
	}
}
