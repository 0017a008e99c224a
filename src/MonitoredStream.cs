using System;
using System.IO;

/// <summary>
/// A stream that provides hooks into the Read and Write methods
/// </summary>
public sealed class MonitoredStream : Stream {
	#region Delegate and Event definitions
	/// <summary>
	/// Delegate notified with the number of bytes read
	/// </summary>
	public delegate void BytesReadHandler(long count);
	/// <summary>
	/// Delegate notified with the number of bytes written
	/// </summary>
	public delegate void BytesWrittenHandler(long count);
	/// <summary>
	/// Delegate notified with debug messages
	/// </summary>
	public delegate void DebugMessageHandler(string invocation);
	#endregion

	#region Private Members
	private BytesReadHandler ReadCB;
	private BytesWrittenHandler WriteCB;
	private DebugMessageHandler DebugCB;

	private Stream BaseStream;
	private bool keepOpen;

	private System.Exception asyncReadException;
	private bool isAsyncRead;

	private DateTime lastWrite;
	private DateTime lastRead;
	#endregion

	#region Constructor
	/// <summary>
	/// Construct a stream wrapper around a pre-existing Stream
	/// </summary>
	/// <param name="s">Stream to wrap</param>
	/// <param name="leaveOpen">True to leave the wrapped stream open when this stream is closed</param>
	public MonitoredStream(Stream s, bool leaveOpen) {
		this.BaseStream = s;
		this.keepOpen = leaveOpen;
		this.SetLastWrite(DateTime.Now);
		this.SetLastRead(DateTime.Now);
	}
	#endregion

	#region Callback registration methods
	/// <summary>
	/// Add a BytesReadHandler
	/// </summary>
	/// <param name="callback">The delegate that handles the Read event notification</param>
	public void AddBytesReadHandler(BytesReadHandler callback) {
		// Lock-free add: the handler is combined into a snapshot and swapped in only if the field
		// has not changed meanwhile; otherwise the loop retries with the newer value.
		BytesReadHandler rcb = this.ReadCB;
		BytesReadHandler oldValue;
		do {
			oldValue = rcb;
			BytesReadHandler newValue = (BytesReadHandler)Delegate.Combine(oldValue, callback);
			rcb = System.Threading.Interlocked.CompareExchange(ref this.ReadCB, newValue, oldValue);
		} while ((object)rcb != (object)oldValue);
	}
	/// <summary>
	/// Remove a BytesReadHandler
	/// </summary>
	/// <param name="callback">The delegate that handles the Read event notification</param>
	public void RemoveBytesReadHandler(BytesReadHandler callback) {
		// Same retry loop as the add method, but removing the handler. Removing a handler that is
		// not registered leaves the list unchanged.
		BytesReadHandler rcb = this.ReadCB;
		BytesReadHandler oldValue;
		do {
			oldValue = rcb;
			BytesReadHandler newValue = (BytesReadHandler)Delegate.Remove(oldValue, callback);
			rcb = System.Threading.Interlocked.CompareExchange(ref this.ReadCB, newValue, oldValue);
		} while ((object)rcb != (object)oldValue);
	}

	/// <summary>
	/// Add a BytesWrittenHandler
	/// </summary>
	/// <param name="callback">The delegate that handles the Write event notification</param>
	public void AddBytesWrittenHandler(BytesWrittenHandler callback) {
		// Lock-free add of a write handler, retried until no concurrent change intervenes.
		BytesWrittenHandler wcb = this.WriteCB;
		BytesWrittenHandler oldValue;
		do {
			oldValue = wcb;
			BytesWrittenHandler newValue = (BytesWrittenHandler)Delegate.Combine(oldValue, callback);
			wcb = System.Threading.Interlocked.CompareExchange(ref this.WriteCB, newValue, oldValue);
		} while ((object)wcb != (object)oldValue);
	}

	/// <summary>
	/// Remove a BytesWrittenHandler
	/// </summary>
	/// <param name="callback">The delegate that handles the Write event notification</param>
	public void RemoveBytesWrittenHandler(BytesWrittenHandler callback) {
		// Lock-free removal of a write handler, using the same retry loop.
		BytesWrittenHandler wcb = this.WriteCB;
		BytesWrittenHandler oldValue;
		do {
			oldValue = wcb;
			BytesWrittenHandler newValue = (BytesWrittenHandler)Delegate.Remove(oldValue, callback);
			wcb = System.Threading.Interlocked.CompareExchange(ref this.WriteCB, newValue, oldValue);
		} while ((object)wcb != (object)oldValue);
	}

	/// <summary>
	/// Add a DebugMessageHandler
	/// </summary>
	/// <param name="callback">The delegate that handles the debug notification</param>
	public void AddDebugHandler(DebugMessageHandler callback) {
		// Lock-free add of a debug handler.
		DebugMessageHandler scb = this.DebugCB;
		DebugMessageHandler oldValue;
		do {
			oldValue = scb;
			DebugMessageHandler newValue = (DebugMessageHandler)Delegate.Combine(oldValue, callback);
			scb = System.Threading.Interlocked.CompareExchange(ref this.DebugCB, newValue, oldValue);
		} while ((object)scb != (object)oldValue);
	}

	/// <summary>
	/// Remove a DebugMessageHandler
	/// </summary>
	/// <param name="callback">The delegate that handles the debug notification</param>
	public void RemoveDebugHandler(DebugMessageHandler callback) {
		// Lock-free removal of a debug handler.
		DebugMessageHandler scb = this.DebugCB;
		DebugMessageHandler oldValue;
		do {
			oldValue = scb;
			DebugMessageHandler newValue = (DebugMessageHandler)Delegate.Remove(oldValue, callback);
			scb = System.Threading.Interlocked.CompareExchange(ref this.DebugCB, newValue, oldValue);
		} while ((object)scb != (object)oldValue);
	}
	#endregion

	#region Stream Override Properties
	/// <summary>
	/// Gets a flag whether the BaseStream can read
	/// </summary>
	public override bool CanRead {
		get { return this.BaseStream.CanRead; }
	}

	/// <summary>
	/// Gets a flag whether the BaseStream can be written to
	/// </summary>
	public override bool CanWrite {
		get { return this.BaseStream.CanWrite; }
	}

	/// <summary>
	/// Gets a fluag whether the BaseStream can seek
	/// </summary>
	public override bool CanSeek {
		get { return this.BaseStream.CanSeek; }
	}

	/// <summary>
	/// Gets the total length of the BaseStream
	/// </summary>
	public override long Length {
		get { return this.BaseStream.Length; }
	}

	/// <summary>
	/// Gets/sets the current position of the BaseStream
	/// </summary>
	public override long Position {
		get { return this.BaseStream.Position; }
		set { this.BaseStream.Position = value; }
	}

	/// <summary>
	/// Returns the last DateTime a write occured
	/// </summary>
	/// <returns>DateTime of when the last write occured</returns>
	public DateTime GetLastWriteTime() {
		return lastWrite;
	}

	private void SetLastWrite(DateTime t) {
		lastWrite = t;
	}

	/// <summary>
	/// Returns the last DateTime a read occured
	/// </summary>
	/// <returns>DateTime of when the last read occured</returns>
	public DateTime GetLastReadTime() {
		return lastRead;
	}

	private void SetLastRead(DateTime t) {
		lastRead = t;
	}
	#endregion

	#region Stream Override Methods
	/// <summary>
	/// Forwards reading to the BaseStream
	/// </summary>
	/// <param name="buffer"><see cref="System.IO.Stream.Read"/></param>
	/// <param name="offset"><see cref="System.IO.Stream.Read"/></param>
	/// <param name="count"><see cref="System.IO.Stream.Read"/></param>
	/// <returns><see cref="System.IO.Stream.Read"/></returns>
	public override int Read(byte[] buffer, int offset, int count) {
		int result = 0;

		try {
			result = BaseStream.Read(buffer, offset, count);

			// Check to ignore zero-byte reads, which indicate EOF
			BytesReadHandler readHandler = ReadCB;
			if (readHandler != null && result > 0)
				readHandler(result);
		} catch (Exception ex) {
			// During BeginRead the base implementation runs Read on another thread. The exception
			// is therefore stored here and rethrown from EndRead instead of being lost on that
			// thread.
			if (isAsyncRead)
				asyncReadException = ex;
			else
				throw;
		}

		// A read that failed inside BeginRead leaves result at 0, so the last-read time is still
		// updated.
		if (result >= 0)
			SetLastRead(DateTime.Now);

		return result;
	}

	/// <summary>
	/// Forwards writing to the BaseStream
	/// </summary>
	/// <param name="buffer"><see cref="System.IO.Stream.Write"/></param>
	/// <param name="offset"><see cref="System.IO.Stream.Write"/></param>
	/// <param name="count"><see cref="System.IO.Stream.Write"/></param>
	public override void Write(byte[] buffer, int offset, int count) {
		// The timestamp is set before the write, so it changes even if the write throws.
		SetLastWrite(DateTime.Now);

		BaseStream.Write(buffer, offset, count);

		// Handlers only see non-empty writes, and only after the base write has succeeded.
		BytesWrittenHandler writeHandler = WriteCB;
		if (writeHandler != null && count > 0)
			writeHandler(count);
	}

	/// <summary>
	/// Forwards seeking to the BaseStream
	/// </summary>
	/// <param name="offset"><see cref="System.IO.Stream.Seek"/></param>
	/// <param name="origin"><see cref="System.IO.Stream.Seek"/></param>
	/// <returns><see cref="System.IO.Stream.Seek"/></returns>
	public override long Seek(long offset, SeekOrigin origin) {
		return BaseStream.Seek(offset, origin);
	}

	/// <summary>
	/// Forwards Flush to the BaseStream
	/// </summary>
	public override void Flush() {
		this.BaseStream.Flush();
	}

	/// <summary>
	/// Forwards Close to the BaseStream
	/// </summary>
	public override void Close() {
		// When keepOpen is true, closing this stream leaves the wrapped stream untouched.
		if (!this.keepOpen)
			this.BaseStream.Close();
	}

	/// <summary>
	/// Forwards BeginRead to the BaseStream
	/// </summary>
	/// <returns><see cref="System.IO.Stream.BeginRead"/></returns>
	public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
		// Marks the read as asynchronous so that Read stores any exception instead of throwing it.
		this.isAsyncRead = true;
		return base.BeginRead(buffer, offset, count, callback, state);
	}

	/// <summary>
	/// Forwards EndRead to the BaseStream
	/// </summary>
	/// <returns><see cref="System.IO.Stream.EndRead"/></returns>
	public override int EndRead(IAsyncResult asyncResult) {
		// The base EndRead waits for the read and frees the stream for the next BeginRead. A
		// stored exception is then cleared and rethrown, so a later read does not see it again.
		this.isAsyncRead = false;
		int result = base.EndRead(asyncResult);
		System.Exception readException = asyncReadException;
		asyncReadException = null;
		if (readException != null)
			throw readException;
		return result;
	}

	/// <summary>
	/// Pass SetLength to the BaseStream
	/// </summary>
	/// <param name="value"><see cref="System.IO.Stream.SetLength"/></param>
	public override void SetLength(long value) {
		this.BaseStream.SetLength(value);
	}
	#endregion

	#region debugging tools
	/// <summary>
	/// Calls to this method are removed entirely from non-DEBUG builds.
	/// </summary>
	[System.Diagnostics.Conditional("DEBUG")]
	private void ReportDebug(string invocation) {
		if (DebugCB != null)
			DebugCB(invocation);
	}
	#endregion
}
