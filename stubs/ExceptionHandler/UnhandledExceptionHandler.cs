// Stand-in for the outside exception-reporting library that no registry serves: there is no mail
// server here, so no report is sent.
using System;

namespace ExceptionHandler {
	/// <summary>
	/// Reports exceptions to the program's makers.
	/// </summary>
	public static class UnhandledExceptionHandler {
		/// <summary>
		/// Would mail a report of the exception; the stand-in sends nothing.
		/// </summary>
		/// <param name="ex">The exception to report.</param>
		public static void SendEmail(Exception ex) {
		}
	}
}
