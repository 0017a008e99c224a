using System.Threading;

/// <summary>
/// Counts the bytes sent to newsreaders by every connection.
/// </summary>
internal sealed class TotalStats {
	private long bytesSent;

	/// <summary>
	/// Adds bytes sent to a newsreader.
	/// </summary>
	/// <param name="count">The number of bytes sent.</param>
	public void AddBytesSent(long count) {
		Interlocked.Add(ref this.bytesSent, count);
	}

	/// <summary>
	/// Gets the number of bytes sent so far.
	/// </summary>
	/// <returns>The total of the counts added.</returns>
	public long GetBytesSent() {
		return Interlocked.Read(ref this.bytesSent);
	}
}
