using ICSharpCode.SharpZipLib;

/// <summary>
/// Thrown when compressed data is longer than the data it inflates to.
/// </summary>
public sealed class CompressedDataException : SharpZipBaseException {
	/// <summary>
	/// Creates the exception with a message.
	/// </summary>
	/// <param name="message">The message, or null for the default one.</param>
	public CompressedDataException(string message)
		: base(message) {
	}
}
