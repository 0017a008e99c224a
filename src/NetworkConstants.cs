using System.Text;

/// <summary>
/// Encoding, line endings and byte search shared by the client and provider connections.
/// </summary>
internal static class NetworkConstants {
	/// <summary>
	/// The encoding of NNTP command and status lines.
	/// </summary>
	public static readonly Encoding Ascii = Encoding.ASCII;

	/// <summary>
	/// The end of a line.
	/// </summary>
	public static readonly byte[] CrLf = new byte[] { 13, 10 };

	/// <summary>
	/// The end of a multi-line block: a line holding only a dot.
	/// </summary>
	public static readonly byte[] DotTerminator = new byte[] { 13, 10, 46, 13, 10 };

	/// <summary>
	/// Finds the first occurrence of a pattern lying wholly inside a range of data.
	/// </summary>
	/// <param name="data">The bytes to search.</param>
	/// <param name="pattern">The bytes to find.</param>
	/// <param name="start">The index where the range begins.</param>
	/// <param name="count">The length of the range.</param>
	/// <returns>The index in data of the first match, or -1 when there is none.</returns>
	public static int IndexOf(byte[] data, byte[] pattern, int start, int count) {
		for (int pos = start; pos <= start + count - pattern.Length; pos++) {
			int matched = 0;
			while (matched < pattern.Length && data[pos + matched] == pattern[matched]) {
				matched++;
			}
			if (matched == pattern.Length) {
				return pos;
			}
		}
		return -1;
	}
}
