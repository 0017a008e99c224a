// Stand-in for the outside exception-reporting library that no registry serves: shows a plain
// message box for an exception the program has handled.
using System;
using System.Text;
using System.Windows.Forms;

namespace ExceptionHandler {
	/// <summary>
	/// Shows handled exceptions to the user.
	/// </summary>
	public static class HandledExceptionHandler {
		/// <summary>
		/// The button that is chosen when the user presses Enter.
		/// </summary>
		public enum UserErrorDefaultButton {
			/// <summary>
			/// The first button.
			/// </summary>
			Button1 = (int)MessageBoxDefaultButton.Button1,
		}

		/// <summary>
		/// Shows a message box with the texts given and the exception's message.
		/// </summary>
		/// <param name="caption">The title of the box; null leaves it empty.</param>
		/// <param name="heading">The first line of the text; null leaves it out.</param>
		/// <param name="details">The second line of the text; null leaves it out.</param>
		/// <param name="ex">The exception whose message is shown.</param>
		/// <param name="report">The handler that would send a report of the exception.</param>
		/// <param name="buttons">The buttons of the box.</param>
		/// <param name="icon">The icon of the box.</param>
		/// <param name="defaultButton">The button chosen by Enter.</param>
		/// <returns>The button the user pressed.</returns>
		public static DialogResult ShowDialog(string caption, string heading, string details, Exception ex, Action<Exception> report, MessageBoxButtons buttons, MessageBoxIcon icon, UserErrorDefaultButton defaultButton) {
			StringBuilder text = new StringBuilder();
			foreach (string part in new string[] { heading, details, ex.Message }) {
				if (part != null) {
					text.AppendLine(part);
				}
			}

			return MessageBox.Show(text.ToString(), caption ?? string.Empty, buttons, icon, (MessageBoxDefaultButton)defaultButton);
		}
	}
}
